using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using static Horizon.Recording.Tests.WebAPI.Admin.AdminApi;

namespace Horizon.Recording.Tests.WebAPI.Admin
{
    [Collection("WebAPI server")]
    public class MachineJobsTests(WebApiHost server)
    {
        private readonly HttpClient _client = server.Client;

        [Fact]
        public async Task MachineLifecycle()
        {
            string admin = await Token(_client, "admin", WebApiHost.AdminPassword);

            var machine = await SendJson(_client, HttpMethod.Post, "api/RegisterMachine", admin, new { Name = "vdi-01", IsTemplate = false });
            string machineRefresh = (string)machine["refreshToken"];
            Assert.False(string.IsNullOrEmpty(machineRefresh));
            var template = await SendJson(_client, HttpMethod.Post, "api/RegisterMachine", admin, new { Name = "gold-01", IsTemplate = true });
            var empty = await Send(_client, HttpMethod.Post, "api/RegisterMachine", admin, new { Name = "", IsTemplate = false });
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);

            // A clone is registered with no user token, on the template's refresh token alone. It
            // never becomes a template itself, even when IsTemplate is sent as true.
            var clone = await SendJson(_client, HttpMethod.Post, "api/RegisterClone", body: new { Name = "clone-01", IsTemplate = true, RefreshToken = (string)template["refreshToken"] });
            Assert.False((bool)clone["machineInfo"]["isTemplate"]);
            Assert.Equal((string)clone["token"]["refreshToken"], (string)clone["machineInfo"]["refreshToken"]);
            // Registering the same clone name again succeeds.
            await SendJson(_client, HttpMethod.Post, "api/RegisterClone", body: new { Name = "clone-01", IsTemplate = true, RefreshToken = (string)template["refreshToken"] });
            // The template's token does not cover the name of an existing non-clone machine.
            var notClone = await Send(_client, HttpMethod.Post, "api/RegisterClone", body: new { Name = "vdi-01", IsTemplate = true, RefreshToken = (string)template["refreshToken"] });
            Assert.Equal(HttpStatusCode.Unauthorized, notClone.StatusCode);
            var notTemplate = await Send(_client, HttpMethod.Post, "api/RegisterClone", body: new { Name = "clone-02", IsTemplate = false, RefreshToken = (string)template["refreshToken"] });
            Assert.Equal(HttpStatusCode.Unauthorized, notTemplate.StatusCode);

            var refreshed = await SendJson(_client, HttpMethod.Post, "api/RefreshMachineToken", body: new { Name = "vdi-01", RefreshToken = machineRefresh });
            string machineJwt = (string)refreshed["jwt"], newRefresh = (string)refreshed["refreshToken"];
            // Machine refresh tokens rotate on every use, unlike user refresh tokens, and the old
            // one is refused.
            Assert.NotEqual(machineRefresh, newRefresh);
            var old = await Send(_client, HttpMethod.Post, "api/RefreshMachineToken", body: new { Name = "vdi-01", RefreshToken = machineRefresh });
            Assert.Equal(HttpStatusCode.Unauthorized, old.StatusCode);

            Assert.Equal("vdi-02", (string)await SendJson(_client, HttpMethod.Post, "api/RenameMachine", machineJwt, new { Name = "vdi-01", NewName = "vdi-02", RefreshToken = newRefresh }));
            await SendJson(_client, HttpMethod.Post, "api/MachineVersion", machineJwt, new { machineName = "vdi-02", RecordingVersion = "2.1", HorizonVersion = "8.12" });
            var unknown = await Send(_client, HttpMethod.Post, "api/MachineVersion", machineJwt, new { machineName = "nobody", RecordingVersion = "2.1", HorizonVersion = "8.12" });
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            var config = await SendJson(_client, HttpMethod.Get, "api/MachineConfiguration", machineJwt);
            Assert.NotNull(config["guid"]);
            // A user token is authenticated but of the wrong kind for agent endpoints, so the
            // answer is Forbidden.
            var userRefused = await Send(_client, HttpMethod.Get, "api/MachineConfiguration", admin);
            Assert.Equal(HttpStatusCode.Forbidden, userRefused.StatusCode);

            var list = await SendJson(_client, HttpMethod.Get, "api/Machine", admin);
            var renamed = list.First(m => (string)m["name"] == "vdi-02");
            Assert.Equal("2.1", (string)renamed["version"]);
            Assert.Equal("8.12", (string)renamed["horizonVersion"]);
            Assert.Contains(list, m => (string)m["name"] == "clone-01");

            var removed = await SendJson(_client, HttpMethod.Post, "api/Machine", admin, new { taskType = "Delete", machines = new[] { (int)renamed["id"], 99999 } });
            // The unknown ID 99999 gives no result entry, so only one result comes back.
            Assert.True((bool)removed.Single()["result"]["result"]);
            list = await SendJson(_client, HttpMethod.Get, "api/Machine", admin);
            Assert.DoesNotContain(list, m => (string)m["name"] == "vdi-02");
            var gone = await Send(_client, HttpMethod.Post, "api/RefreshMachineToken", body: new { Name = "vdi-02", RefreshToken = newRefresh });
            // Deleting a machine also invalidates its refresh token.
            Assert.Equal(HttpStatusCode.Unauthorized, gone.StatusCode);
        }
    }
}
