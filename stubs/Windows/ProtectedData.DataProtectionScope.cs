// Stand-in for System.Security.Cryptography.DataProtectionScope of Windows DPAPI; see ProtectedData.cs.
namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }
}
