using Horizon.Recording.WebAPI.Helpers.Crypto;

namespace Horizon.Recording.WebAPI.Helpers
{
    /// <summary>
    /// Process-wide facade over the active encryption service; EncryptionInitializer sets it at
    /// start and whenever the keys change.
    /// </summary>
    public static class Encryption
    {
        public static IEncryptionService CryptoService { get; private set; }

        public static void SetService(IEncryptionService service)
        {
            // Every later call uses the new service. Calls already running keep the service they
            // read.
            CryptoService = service;
        }

        /// <summary>
        /// A call before SetService fails with this message instead of a NullReferenceException.
        /// </summary>
        private static IEncryptionService Service =>
            CryptoService ?? throw new InvalidOperationException("Encryption has not been initialised.");

        /// <summary>
        /// A null key leaves the choice of key to the service.
        /// </summary>
        public static string EncryptStringToBase64String(string plainText, byte[] key = null)
            => Service.EncryptStringToBase64String(plainText, key);

        public static string DecryptStringFromBase64String(string cipherText, byte[] key = null)
            => Service.DecryptStringFromBase64String(cipherText, key);

        public static bool VerifyPassword(string plainText, string storedHash)
            => Service.VerifyPassword(plainText, storedHash);
    }
}
