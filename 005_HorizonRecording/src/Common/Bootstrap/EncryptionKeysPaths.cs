using System.IO;

namespace Horizon.Recording.Common.Bootstrap;

public static class EncryptionKeysPaths
{
    /// <summary>The server's DPAPI-protected key file, beside the bootstrap file.</summary>
    public static string KeysFilePath => Path.Combine(BootstrapCredentialPaths.ProductDataDirectoryPath, "keys.dat");
}
