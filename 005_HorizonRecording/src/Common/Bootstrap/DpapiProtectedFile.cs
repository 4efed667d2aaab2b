using System.IO;
using System.Security.Cryptography;

namespace Horizon.Recording.Common.Bootstrap;

/// <summary>
/// A file holding one machine-scoped DPAPI blob, with no header and no entropy: the same format
/// the server's key store writes for keys.dat, so either side can read the other's file.
/// </summary>
public static class DpapiProtectedFile
{
    public static void Write(string path, byte[] plain)
    {
        File.WriteAllBytes(path, ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine));
    }

    public static byte[] Read(string path)
    {
        return ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine);
    }
}
