using System.Net.Http.Json;
using System.Text;
using Horizon.Recording.Common.Bootstrap;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Horizon.Recording.Tests.WebAPI;

/// <summary>
/// The server started against PostgreSQL (the server .ci/run starts; HREC_TEST_POSTGRES names
/// another one), with the installer's bootstrap file holding the built-in and recovery passwords.
/// </summary>
[Collection("Server process")]
public class PostgreSqlStartTests
{
    private static readonly string Server = Environment.GetEnvironmentVariable("HREC_TEST_POSTGRES")
        ?? "Host=localhost;Username=horizon;Password=horizon";

    /// <summary>Also with a recovery-only bootstrap file: the server starts with no local users.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StartMigratesSeedsAndLetsTheAdministratorLogOn(bool builtInAccounts)
    {
        // The server's PostgreSQL context sets Npgsql's timestamp switch; it must be in place
        // before this process first uses Npgsql, as the in-process server shares it.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Horizon.Recording.WebAPI.DB.PostGreSQLDBContext).TypeHandle);
        string database = "hrec_test_" + Guid.NewGuid().ToString("N")[..12];
        using var server = new ServerProcess();
        try
        {
            server.Run("--?");
            var settings = JObject.Parse(File.ReadAllText(server.SettingsFile));
            int port = WebApiHost.FreePort();
            settings["AgentPort"] = port;
            settings["DBType"] = 2;
            // A plain string, as older settings files hold it; the start encrypts it.
            settings["DBConnectionString"] = $"{Server};Database={database}";
            settings["ConnectionStringIsEncrypted"] = false;
            File.WriteAllText(server.SettingsFile, settings.ToString());

            string bootstrap = Path.Combine(server.Folder, "ProductData", "bootstrap.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(bootstrap));
            var payload = new BootstrapLocalCredentialsPayload
            {
                CreatedUtc = DateTime.UtcNow,
                AdministratorPassword = builtInAccounts ? WebApiHost.AdminPassword : null,
                ViewerPassword = builtInAccounts ? WebApiHost.ViewerPassword : null,
                RecoveryPassword = "Recovery!Pass1"
            };
            DpapiProtectedFile.Write(bootstrap, Encoding.UTF8.GetBytes(BootstrapPayloadJson.Serialize(payload)));

            server.WhileRunning(port, client =>
            {
                var logon = client.PostAsJsonAsync("/api/Logon", new { username = "admin", password = WebApiHost.AdminPassword }).Result;
                Assert.Equal(builtInAccounts, logon.IsSuccessStatusCode);
                if (builtInAccounts)
                {
                    Assert.False(string.IsNullOrEmpty((string)JObject.Parse(logon.Content.ReadAsStringAsync().Result)["token"]));
                }
            }, "--console");

            Assert.False(File.Exists(bootstrap));
            Assert.True(JObject.Parse(File.ReadAllText(server.SettingsFile)).Value<bool>("ConnectionStringIsEncrypted"));
            using var connection = new NpgsqlConnection($"{Server};Database={database}");
            connection.Open();
            using var command = new NpgsqlCommand("SELECT \"KeyRecoveryWrappedSalt\" FROM \"ServiceSettings\"", connection);
            Assert.False(string.IsNullOrEmpty(command.ExecuteScalar() as string));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            using var connection = new NpgsqlConnection($"{Server};Database=postgres");
            connection.Open();
            using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", connection);
            drop.ExecuteNonQuery();
        }
    }
}
