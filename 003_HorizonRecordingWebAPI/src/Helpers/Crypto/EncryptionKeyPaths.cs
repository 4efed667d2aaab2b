/*
 * Resolves the DPAPI keys file location from the shared bootstrap paths.
 */
namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    internal static class EncryptionKeyPaths
    {
        internal static string WindowsProtectedKeysFilePath => Common.Bootstrap.EncryptionKeysPaths.KeysFilePath;
    }
}
