/*
 * Carries the choices made during setup: database type and connection string, storage location,
 * database mode, a recovery password and port settings. DatabaseMode is nullable, so a request may
 * leave it unset.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Models;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class SetupConfiguration
    {        
        public Models.ServiceSettings.DatabaseType dbType { get; set; }
        public string ConnectionString { get; set; }
        public string StorageLocation { get; set; }
        public DatabaseSetupMode? DatabaseMode { get; set; }
        public string DatabaseRecoveryPassword { get; set; }
        public PortSettingsViewModel PortSettings { get; set; }
    }
}
