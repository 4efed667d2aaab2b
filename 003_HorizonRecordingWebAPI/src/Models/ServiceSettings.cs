namespace Horizon.Recording.WebAPI.Models
{
    /// <summary>
    /// The service's own settings, kept in ServiceSettings.JSON in the working directory (the
    /// installer reads DBType from the same file as a number).
    /// </summary>
    public class ServiceSettings
    {
        /// <summary>
        /// Stored as a number; SQLite, MSSQL and PostgreSQL keep the values of
        /// ViewModels.DBConnection.connectionType. Local is the local database of a single server.
        /// </summary>
        public enum DatabaseType
        {
            SQLite = 0,
            MSSQL = 1,
            PostgreSQL = 2,
            Local = 3
        }

        public DatabaseType DBType { get; set; } = DatabaseType.SQLite;
        public string DBConnectionString { get; set; } = "Data Source=Local.db";
        public bool ConnectionStringIsEncrypted { get; set; }
        public bool ConnectionStringUsesDpapi { get; set; }
        public int DeadSessionTimeoutMinutes { get; set; } = 60;
        public int AgentPort { get; set; } = 9443;
        public bool MultiPortEnabled { get; set; }
        public int AdminPort { get; set; } = 9444;
        public int InternalPort { get; set; } = 9445;
    }
}
