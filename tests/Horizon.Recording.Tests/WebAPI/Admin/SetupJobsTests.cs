using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;
using static Horizon.Recording.Tests.WebAPI.Admin.AdminApi;

namespace Horizon.Recording.Tests.WebAPI.Admin
{
    [Collection("WebAPI server")]
    public class SetupJobsTests(WebApiHost server)
    {
        private readonly WebApiHost _server = server;
        private readonly HttpClient _client = server.Client;

        [Fact]
        public async Task MovesStorageAndRefusesABusyPort()
        {
            CloseOpenSessions();
            string admin = await Token(_client, "admin", WebApiHost.AdminPassword);
            string oldFolder = (string)(await SendJson(_client, HttpMethod.Get, "api/Settings", admin))["recordingFolder"];
            string newFolder = Directory.CreateDirectory(Path.Combine(_server.Folder, "moved")).FullName;

            // The trailing newline is trimmed: the stored folder equals newFolder.
            var moved = await SendJson(_client, HttpMethod.Post, "api/Setup", admin, new { StorageLocation = newFolder + "\n" });
            Assert.True((bool)moved["result"], moved.ToString());
            // Moving storage alone needs no restart.
            Assert.False((bool)moved["requiresRestart"]);
            Assert.Equal(newFolder, (string)(await SendJson(_client, HttpMethod.Get, "api/Settings", admin))["recordingFolder"]);

            var missing = await SendJson(_client, HttpMethod.Post, "api/Setup", admin, new { StorageLocation = Path.Combine(_server.Folder, "absent") });
            // A folder that does not exist fails both the storage and the database action.
            Assert.False((bool)missing["storageAction"]["result"]);
            Assert.False((bool)missing["databaseAction"]["result"]);

            // Port 0 lets the OS choose a port. The open listener keeps it busy while Setup checks
            // it.
            var busy = new TcpListener(IPAddress.Any, 0);
            busy.Start();
            try
            {
                int busyPort = ((IPEndPoint)busy.LocalEndpoint).Port;
                var refused = await SendJson(_client, HttpMethod.Post, "api/Setup", admin, new
                {
                    StorageLocation = oldFolder,
                    PortSettings = new { MultiPortEnabled = false, AgentPort = busyPort, Acknowledge = true }
                });
                Assert.False((bool)refused["result"]);
                // The refusal names the busy port.
                Assert.Contains(busyPort.ToString(), (string)refused["portAction"]["errorReason"]);
                Assert.False((bool)refused["storageAction"]["result"]);
            }
            finally
            {
                busy.Stop();
            }

            // Made again so the calls below find the old folder in place.
            Directory.CreateDirectory(oldFolder);
            var unacknowledged = await SendJson(_client, HttpMethod.Post, "api/Setup", admin, new
            {
                StorageLocation = oldFolder,
                PortSettings = new { MultiPortEnabled = false, AgentPort = _server.Port + 1 }
            });
            // Without Acknowledge a port change is refused.
            Assert.False((bool)unacknowledged["portAction"]["result"]);

            // Back on the original folder, so later tests in the collection use it.
            var back = await SendJson(_client, HttpMethod.Post, "api/Setup", admin, new { StorageLocation = oldFolder });
            Assert.True((bool)back["result"], back.ToString());
        }
    
        [Fact]
        public async Task ImportRemoteConfigRefusesUnsafeAddresses()
        {
            string admin = await Token(_client, "admin", WebApiHost.AdminPassword);
            // Refused: an empty URL, plain http, the server's own localhost port and the IPv6
            // loopback.
            foreach (string url in new[] { "", "http://recording.example.org", $"https://localhost:{_server.Port}", "https://[::1]/" })
            {
                var refused = await Send(_client, HttpMethod.Post, "api/Setup/ImportRemoteConfig", admin, new { ServerUrl = url, Username = "admin", Password = WebApiHost.AdminPassword });
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            }
        }
    }
}
