// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows. Compiled into Horizon.Recording.Common only when not
// building on Windows. It does the real work here: AES-GCM with a 256-bit key kept in a file that
// only its owner may read (the user's local application data folder), so a blob only opens on the
// machine and account that made it. optionalEntropy and the scope are bound to the blob as
// associated data, so both must match on Unprotect.
using System.IO;

// Compiled only when not building on Windows, so the Unix-only file mode below is always allowed.
#pragma warning disable CA1416

namespace System.Security.Cryptography
{
    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private static readonly object KeyLock = new object();
        private static byte[] _key;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            byte[] blob = new byte[NonceSize + TagSize + userData.Length];
            Span<byte> nonce = blob.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using (var gcm = new AesGcm(MachineKey(), TagSize))
            {
                gcm.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), AssociatedData(optionalEntropy, scope));
            }

            return blob;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The data is not a protected blob.");
            }

            byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var gcm = new AesGcm(MachineKey(), TagSize))
            {
                // Throws AuthenticationTagMismatchException (a CryptographicException) for a blob
                // from another key, with other entropy, or altered.
                gcm.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), plain, AssociatedData(optionalEntropy, scope));
            }

            return plain;
        }

        private static byte[] AssociatedData(byte[] optionalEntropy, DataProtectionScope scope)
        {
            byte[] data = new byte[1 + (optionalEntropy?.Length ?? 0)];
            data[0] = (byte)scope;
            optionalEntropy?.CopyTo(data, 1);
            return data;
        }

        private static byte[] MachineKey()
        {
            lock (KeyLock)
            {
                if (_key != null)
                {
                    return _key;
                }

                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "HorizonRecording");
                string path = Path.Combine(dir, "dpapi-machine.key");
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(dir);
                    byte[] key = RandomNumberGenerator.GetBytes(32);
                    try
                    {
                        // CreateNew with owner-only mode: never replaces a key another process made first.
                        using var fs = new FileStream(path, new FileStreamOptions
                        {
                            Mode = FileMode.CreateNew,
                            Access = FileAccess.Write,
                            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                        });
                        fs.Write(key);
                    }
                    catch (IOException) when (File.Exists(path))
                    {
                    }
                }

                byte[] stored = File.ReadAllBytes(path);
                if (stored.Length != 32)
                {
                    throw new CryptographicException("The machine key file '" + path + "' is damaged.");
                }

                _key = stored;
                return _key;
            }
        }
    }
}
