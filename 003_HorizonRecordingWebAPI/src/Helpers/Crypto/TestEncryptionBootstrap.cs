/*
 * Builds an EncryptionService from the two given keys and installs it as the Encryption service,
 * returning the same instance.
 */
namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    /// <summary>Registers explicit test keys with the encryption service.</summary>
    public static class TestEncryptionBootstrap
    {
        public static EncryptionService RegisterKeys(byte[] legacyDataKey, byte[] aesKeyV1)
        {
            EncryptionService service = new(legacyDataKey, aesKeyV1);
            Encryption.SetService(service);
            return service;
        }
    }
}
