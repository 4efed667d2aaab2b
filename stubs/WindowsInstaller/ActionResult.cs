// Stand-in for Microsoft.Deployment.WindowsInstaller.ActionResult (Windows Installer), holding only
// the values the custom actions return.
namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }
}
