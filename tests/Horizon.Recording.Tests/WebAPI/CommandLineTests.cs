using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Horizon.Recording.Tests.WebAPI;

/// <summary>
/// The command-line options of Program.Main, run as the program itself in its own install folder.
/// One collection, because options that change the configuration refuse to run beside another
/// instance of the program.
/// </summary>
[Collection("Server process")]
public class CommandLineTests
{
    private static JObject Settings(ServerProcess server) => JObject.Parse(File.ReadAllText(server.SettingsFile));

    /// <summary>A first run makes the settings file; the server is then started once on a free port.</summary>
    private static ServerProcess Installed(bool started)
    {
        var server = new ServerProcess();
        server.Run("--?");
        if (started)
        {
            var settings = Settings(server);
            int port = WebApiHost.FreePort();
            settings["AgentPort"] = port;
            File.WriteAllText(server.SettingsFile, settings.ToString());
            // Starting and stopping once creates the database schema, which --TestDB needs.
            server.WhileRunning(port, _ => { }, "--console");
        }
        return server;
    }

    private static long Count(ServerProcess server, string sql)
    {
        // Pooling=False so the file is released when the connection closes; the program and
        // Dispose can then use it.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(server.Folder, "Local.db")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // SQLite returns COUNT as a 64-bit integer. A statement with no result set would return
        // null, hence the trailing "SELECT 0" at the insert.
        return (long)command.ExecuteScalar();
    }

    [Fact]
    public void HelpAndUnknownArguments()
    {
        using var server = new ServerProcess();
        var help = server.Run("--?");
        Assert.Equal(0, help.Code);
        Assert.Contains("--SetDBType PostgreSQL", help.Output);
        // A first run leaves DBType at 0.
        Assert.Equal(0, Settings(server).Value<int>("DBType"));

        var unknown = server.Run("--help");
        // An unknown argument is reported, yet the exit code is still 0.
        Assert.Equal(0, unknown.Code);
        Assert.Contains("Unsupported argument: --help", unknown.Output);
    }

    [Fact]
    public void SetDBTypeSavesTheTypeAndRefusesAnUnknownOne()
    {
        using var server = Installed(started: false);
        var bad = server.Run("--SetDBType", "Oracle");
        // A type that can't be parsed exits with 255 and leaves DBType untouched.
        Assert.Equal(255, bad.Code);
        Assert.Contains("Could not parse database type: Oracle", bad.Output);
        Assert.Equal(0, Settings(server).Value<int>("DBType"));

        var set = server.Run("--SetDBType", "PostgreSQL");
        Assert.Equal(0, set.Code);
        // PostgreSQL is stored as 2.
        Assert.Equal(2, Settings(server).Value<int>("DBType"));
    }

    [Fact]
    public void TestDBAndSetDBStringCheckTheDatabase()
    {
        using var server = Installed(started: false);
        // Nothing has created the schema yet.
        Assert.Contains("An Exception occurred while validating database configuration", server.Run("--TestDB").Output);

        // Disposed first, since configuration options refuse to run beside another instance.
        server.Dispose();
        using var started = Installed(started: true);
        Assert.Contains("Success: Connected to database", started.Run("--TestDB").Output);

        string database = Path.Combine(started.Folder, "Local.db");
        var saved = started.Run("--SetDBString", $"Data Source={database}");
        Assert.DoesNotContain("Reverting", saved.Output);
        var settings = Settings(started);
        // The saved string is encrypted, so the file path no longer shows in plain text.
        Assert.True(settings.Value<bool>("ConnectionStringIsEncrypted"));
        Assert.DoesNotContain("Local.db", settings.Value<string>("DBConnectionString"));
        // Two rows: one from --TestDB and one from --SetDBString.
        Assert.Equal(2, Count(started, "SELECT COUNT(*) FROM AuditTrail WHERE AuditType IN ('AuditCMDTestDBConnection','AuditCMDSetDBConnection')"));

        string before = File.ReadAllText(started.SettingsFile);
        // empty.db has no schema, so the check fails and the settings file is restored. Parsing
        // both sides compares content, not formatting.
        var reverted = started.Run("--SetDBString", $"Data Source={Path.Combine(started.Folder, "empty.db")}");
        Assert.Contains("Reverting Changes", reverted.Output);
        Assert.Equal(JObject.Parse(before).ToString(), Settings(started).ToString());
    }

    [Fact]
    public void ResetUsersAndOutputWorkOnTheDatabase()
    {
        using var server = Installed(started: true);
        Count(server, "INSERT INTO LocalUsers (UserName, IsAdmin, BuiltIn) VALUES ('someone', 1, 0); SELECT 0");

        var reset = server.Run("--ResetUsers");
        Assert.Contains("All users reset", reset.Output);
        // --ResetUsers removes every local user, including the one inserted above.
        Assert.Equal(0, Count(server, "SELECT COUNT(*) FROM LocalUsers"));
        Assert.Equal(1, Count(server, "SELECT COUNT(*) FROM AuditTrail WHERE AuditType = 'AuditCMDResetUsers'"));

        // The program goes on to host the server after writing the file.
        string output = server.RunUntil("Diagnostics created", "--Output");
        string file = Path.Combine(server.Folder, "HorizonRecordingDiagnostics.Json");
        Assert.Contains(file, output);
        var diagnostics = JObject.Parse(File.ReadAllText(file));
        Assert.Contains(diagnostics["AuditList"], a => (string)a["AuditType"] == "AuditCMDResetUsers");
        Assert.Equal(1, Count(server, "SELECT COUNT(*) FROM AuditTrail WHERE AuditType = 'AuditCMDDiag'"));
    }
}
