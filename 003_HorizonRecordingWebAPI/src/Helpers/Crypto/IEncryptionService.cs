/*
 * Contract for Base64 string encryption and decryption, HMAC hashing, password checks and legacy
 * key material. A null key leaves key choice to the implementation.
 */
using System.Security.Cryptography;

namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
	public interface IEncryptionService
	{
		string EncryptStringToBase64String(string plainText, byte[] key = null);

		string DecryptStringFromBase64String(string cipherText, byte[] key = null);

		byte[] GetLegacyKeyMaterial();

		string GetHmacHash(string plainText, byte[] hmacKey);

		bool VerifyPassword(string plainText, string storedHash);
	}
}
