// Stand-in for Microsoft.Deployment.WindowsInstaller.CustomActionAttribute (Windows Installer): marks
// a static method that the installer may call by name.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }
}
