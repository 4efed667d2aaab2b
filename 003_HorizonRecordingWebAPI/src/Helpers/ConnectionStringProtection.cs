using System.Security.Cryptography;
using System.Text;

namespace Horizon.Recording.WebAPI.Helpers
{
    /// <summary>
    /// The database connection string is kept encrypted in the service settings file. Older files
    /// hold it plain (ConnectionStringIsEncrypted false) or DPAPI-protected
    /// (ConnectionStringUsesDpapi); both are still read.
    /// </summary>
    public static class ConnectionStringProtection
    {
        public static string GetPlainConnectionString(Models.ServiceSettings settings)
        {
            string stored = settings.DBConnectionString ?? string.Empty;
            if (!settings.ConnectionStringIsEncrypted || stored.Length == 0)
            {
                return stored;
            }
            if (settings.ConnectionStringUsesDpapi)
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plain);
            }
            return Encryption.DecryptStringFromBase64String(stored);
        }

        public static void SetEncryptedConnectionString(Models.ServiceSettings settings, string plainConnectionString)
        {
            settings.DBConnectionString = Encryption.EncryptStringToBase64String(plainConnectionString ?? string.Empty);
            settings.ConnectionStringIsEncrypted = true;
            settings.ConnectionStringUsesDpapi = false;
        }
    }
}
