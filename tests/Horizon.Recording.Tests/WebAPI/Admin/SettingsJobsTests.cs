using System.Net;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Horizon.Recording.Tests.WebAPI.Admin.AdminApi;

namespace Horizon.Recording.Tests.WebAPI.Admin
{
    [Collection("WebAPI server")]
    public class SettingsJobsTests(WebApiHost server)
    {
        private readonly WebApiHost _server = server;
        private readonly HttpClient _client = server.Client;

        [Fact]
        public async Task ReadAndChangeSettings()
        {
            string admin = await Token(_client, "admin", WebApiHost.AdminPassword);
            var settings = await SendJson(_client, HttpMethod.Get, "api/Settings", admin);
            var view = (JObject)settings["serviceSettings"];
            // Adding 7 makes the value differ from the stored one.
            view["chunkSizeMB"] = (int)view["chunkSizeMB"] + 7;
            view["NotifyUsers"] = false;
            await SendJson(_client, HttpMethod.Post, "api/Settings", admin, view);

            var changed = await SendJson(_client, HttpMethod.Get, "api/Settings", admin);
            Assert.Equal((int)view["chunkSizeMB"], (int)changed["serviceSettings"]["chunkSizeMB"]);
            // The view still carries its original notifyUsers beside the added "NotifyUsers", and
            // the stored value stays true.
            Assert.True((bool)changed["serviceSettings"]["notifyUsers"]);
            // Posting service settings leaves the recording folder as it was.
            Assert.Equal((string)settings["recordingFolder"], (string)changed["recordingFolder"]);

            // The page shows the LDAP password empty: an edit that leaves it so keeps the stored one.
            view["ldapConfig"]["encryptedPassword"] = "Bind-Passw0rd";
            await SendJson(_client, HttpMethod.Post, "api/Settings", admin, view);
            view["ldapConfig"]["encryptedPassword"] = "";
            view["ldapConfig"]["server"] = "ldap.example.test";
            await SendJson(_client, HttpMethod.Post, "api/Settings", admin, view);
            Assert.Equal("ldap.example.test", (string)(await SendJson(_client, HttpMethod.Get, "api/Settings", admin))["serviceSettings"]["ldapConfig"]["server"]);
            using (var db = DBHelpers.GetDBContext())
            {
                // The stored password is encrypted; decrypting it gives back the first password,
                // not the empty one.
                string stored = JsonConvert.DeserializeObject<DBServiceSettings>(db.ServiceSettings.First().ServiceConfigJson).LDAPConfig.EncryptedPassword;
                Assert.Equal("Bind-Passw0rd", Encryption.DecryptStringFromBase64String(stored));
            }

            // Settings without ldapConfig are refused.
            view.Remove("ldapConfig");
            var refused = await Send(_client, HttpMethod.Post, "api/Settings", admin, view);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        }

        [Fact]
        public async Task TestStoragePaths()
        {
            string admin = await Token(_client, "admin", WebApiHost.AdminPassword);
            // The server's folder exists, so it passes. A missing path fails and is named in the
            // reason.
            var ok = await SendJson(_client, HttpMethod.Post, "api/TestStorage", admin, new { StoragePath = _server.Folder });
            Assert.True((bool)ok["result"]);
            string missing = Path.Combine(_server.Folder, "missing");
            var bad = await SendJson(_client, HttpMethod.Post, "api/TestStorage", admin, new { StoragePath = missing });
            Assert.False((bool)bad["result"]);
            Assert.Contains(missing, (string)bad["failureReason"]);
        }

        [Fact]
        public async Task AnonymousExportNeedsAdminCredentials()
        {
            // No token is sent; admin credentials in the body are enough to export local users and
            // settings.
            var export = await SendJson(_client, HttpMethod.Post, "api/AnonServiceConfiguration", body: new { username = "admin", password = WebApiHost.AdminPassword });
            Assert.Contains(export["localUsers"], u => (string)u["userName"] == "viewer");
            Assert.NotNull(export["serviceSettings"]);
            var viewer = await Send(_client, HttpMethod.Post, "api/AnonServiceConfiguration", body: new { username = "viewer", password = WebApiHost.ViewerPassword });
            // Viewer credentials get 204 and no export.
            Assert.Equal(HttpStatusCode.NoContent, viewer.StatusCode);
        }

        [Fact]
        public async Task BackupAndAuditTrail()
        {
            string admin = await Token(_client, "admin", WebApiHost.AdminPassword);
            var backup = await SendJson(_client, HttpMethod.Get, "api/BackupDatabase", admin);
            Assert.Contains(backup["admins"], u => (string)u["userName"] == "admin");
            // The backup holds exactly one settings row.
            Assert.Single(backup["settings"]);

            var audit = await SendJson(_client, HttpMethod.Get, "api/Audit", admin);
            // Reading the trail is itself logged and comes first. Its message is text, not the
            // type name.
            var first = audit.First();
            Assert.Equal("AuditUserRequestedTrail", (string)first["auditType"]);
            Assert.NotEqual("AuditUserRequestedTrail", (string)first["message"]);
            string viewer = await Token(_client, "viewer", WebApiHost.ViewerPassword);
            // Viewers may not read the audit trail.
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(_client, HttpMethod.Get, "api/Audit", viewer)).StatusCode);
        }
    }
}
