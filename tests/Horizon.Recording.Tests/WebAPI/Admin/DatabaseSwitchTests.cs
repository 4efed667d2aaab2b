using System.Net;
using Horizon.Recording.WebAPI.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;
using static Horizon.Recording.Tests.WebAPI.Admin.AdminApi;

namespace Horizon.Recording.Tests.WebAPI.Admin
{
    [Collection("WebAPI server")]
    public class DatabaseSwitchTests(WebApiHost server)
    {
        private const string RecoveryPassword = "Recovery!Passw0rd";
        /// <summary>
        /// The connection string has no Database. Each test appends its own.
        /// </summary>
        private static readonly string Postgres = Environment.GetEnvironmentVariable("HREC_TEST_POSTGRES")
            ?? "Host=localhost;Username=horizon;Password=horizon";
        private readonly WebApiHost _server = server;

        /// <summary>Waits for ServiceRestartJob to stop the host, then starts it again as the service would.</summary>
        private async Task AwaitRestart()
        {
            var stopping = _server.Host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
            // The wait ends when the host starts stopping, or after 30 s at most. ContinueWith
            // swallows the cancellation, and the asserts below tell the two cases apart.
            await Task.Delay(TimeSpan.FromSeconds(30), stopping).ContinueWith(_ => { });
            Assert.True(stopping.IsCancellationRequested);
            Assert.True(SharedObjects.RestartOnExit);
            await _server.RestartAsync();
        }

        [Fact]
        public async Task SwitchesToPostgreSqlOnANewPortAndBack()
        {
            // Setup refuses the move while sessions or recordings from other tests are open.
            CloseOpenSessions();
            var client = _server.Client;
            string admin = await Token(client, "admin", WebApiHost.AdminPassword);
            string folder = (string)(await SendJson(client, HttpMethod.Get, "api/Settings", admin))["recordingFolder"];
            // The "N" format gives 32 lowercase hex digits. The name is used unquoted in DROP
            // DATABASE below.
            string database = $"hrec_{Guid.NewGuid():N}";
            string target = $"{Postgres};Database={database}";
            int oldPort = _server.Port, newPort = WebApiHost.FreePort();

            // A weak recovery password stops setup entirely: no cluster key, no database and no
            // restart.
            var weak = await SendJson(client, HttpMethod.Post, "api/Setup", admin, new { dbType = "PostgreSQL", ConnectionString = target, StorageLocation = folder, DatabaseMode = "NewDatabase", DatabaseRecoveryPassword = "weak" });
            Assert.False((bool)weak["clusterKeyAction"]["result"]);
            Assert.False((bool)weak["databaseAction"]["result"]);
            Assert.False((bool)weak["requiresRestart"]);

            var switched = await SendJson(client, HttpMethod.Post, "api/Setup", admin, new
            {
                dbType = "PostgreSQL",
                ConnectionString = target,
                StorageLocation = folder,
                DatabaseMode = "NewDatabase",
                DatabaseRecoveryPassword = RecoveryPassword,
                PortSettings = new { AgentPort = newPort, Acknowledge = true }
            });
            Assert.True((bool)switched["result"], switched.ToString());
            Assert.True((bool)switched["requiresRestart"]);
            Assert.Equal(newPort, (int)switched["redirectPort"]);
            await AwaitRestart();

            // The restarted server listens on the new port and works on the new database.
            Assert.Equal(newPort, _server.Port);
            // The old client points at the old port, so a new client and token are needed after
            // each restart.
            client = _server.Client;
            admin = await Token(client, "admin", WebApiHost.AdminPassword);
            var settings = await SendJson(client, HttpMethod.Get, "api/Settings", admin);
            Assert.Equal("PostgreSQL", (string)settings["dbConnection"]["connectionType"]);
            Assert.Equal(folder, (string)settings["recordingFolder"]);
            // The new database holds the recovery wrap of the cluster key, which a wrong password does not open.
            var wrong = await SendJson(client, HttpMethod.Post, "api/Setup", admin, new { dbType = "PostgreSQL", ConnectionString = target, StorageLocation = folder, DatabaseMode = "ExistingDatabase", DatabaseRecoveryPassword = "Wrong!Passw0rd" });
            Assert.Contains("not correct", (string)wrong["clusterKeyAction"]["errorReason"]);
            Assert.True((bool)wrong["databaseAction"]["result"]);

            // The switch back restores the local database and the old port for the other tests of
            // the shared server.
            var back = await SendJson(client, HttpMethod.Post, "api/Setup", admin, new
            {
                dbType = "Local",
                ConnectionString = "Data Source=Local.db",
                StorageLocation = folder,
                PortSettings = new { AgentPort = oldPort, Acknowledge = true }
            });
            Assert.True((bool)back["result"], back.ToString());
            await AwaitRestart();
            client = _server.Client;
            admin = await Token(client, "admin", WebApiHost.AdminPassword);
            Assert.Equal("Local", (string)(await SendJson(client, HttpMethod.Get, "api/Settings", admin))["dbConnection"]["connectionType"]);

            // Pooled connections from this process are dropped first, and WITH (FORCE) ends any
            // other sessions on the database.
            NpgsqlConnection.ClearAllPools();
            using var postgres = new NpgsqlConnection($"{Postgres};Database=postgres");
            await postgres.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {database} WITH (FORCE)", postgres).ExecuteNonQueryAsync();
        }
    }
}
