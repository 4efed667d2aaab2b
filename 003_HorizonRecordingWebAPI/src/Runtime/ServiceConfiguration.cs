using Horizon.Recording.WebAPI.Helpers;
using Newtonsoft.Json;

namespace Horizon.Recording.WebAPI.Runtime
{
    /// <summary>
    /// Loads and saves the service settings file ServiceSettings.JSON in the working directory;
    /// DBType is written as a number, the form the installer reads.
    /// </summary>
    public static class ServiceConfiguration
    {
        public const string ConfigFileName = "ServiceSettings.JSON";
        private static readonly object ConfigLock = new object();
        private static Models.ServiceSettings _config;

        public static string ConfigFilePath => Path.Combine(Directory.GetCurrentDirectory(), ConfigFileName);

        /// <summary>
        /// Reads the file, or creates it with the SQLite defaults when it is absent.
        /// </summary>
        public static void LoadConfig()
        {
            lock (ConfigLock)
            {
                if (File.Exists(ConfigFilePath))
                {
                    _config = JsonConvert.DeserializeObject<Models.ServiceSettings>(File.ReadAllText(ConfigFilePath)) ?? new Models.ServiceSettings();
                }
                else
                {
                    NLog.LogManager.GetCurrentClassLogger().Info("No service settings at {0}, creating the SQLite defaults.", ConfigFilePath);
                    _config = new Models.ServiceSettings();
                    File.WriteAllText(ConfigFilePath, JsonConvert.SerializeObject(_config, Formatting.Indented));
                }
            }
        }

        public static Models.ServiceSettings GetConfig()
        {
            lock (ConfigLock)
            {
                if (_config == null)
                {
                    LoadConfig();
                }
                return _config;
            }
        }

        public static void SaveConfig(Models.ServiceSettings settings)
        {
            lock (ConfigLock)
            {
                File.WriteAllText(ConfigFilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
                _config = settings;
            }
        }

        /// <summary>
        /// Re-encrypts a connection string that is still plain or DPAPI-protected with the
        /// encryption keys initialised at start.
        /// </summary>
        public static void MigrateLegacyConnectionStringIfNeeded()
        {
            Models.ServiceSettings settings = GetConfig();
            if (settings.ConnectionStringIsEncrypted && !settings.ConnectionStringUsesDpapi)
            {
                return;
            }
            NLog.LogManager.GetCurrentClassLogger().Info("Re-encrypting the stored database connection string.");
            ConnectionStringProtection.SetEncryptedConnectionString(settings, ConnectionStringProtection.GetPlainConnectionString(settings));
            SaveConfig(settings);
        }
    }
}
