using Horizon.Recording.WebAPI.DB;
using Newtonsoft.Json.Linq;
using Xunit;
using static Horizon.Recording.Tests.WebAPI.Admin.AdminApi;

namespace Horizon.Recording.Tests.WebAPI.Admin
{
    /// <summary>
    /// A role's permission decides which sessions its members see; the member is a directory
    /// user (the test directory .ci/run starts), since only directory logons carry role access.
    /// </summary>
    [Collection("WebAPI server")]
    public class RoleScopeTests(WebApiHost server)
    {
        private readonly HttpClient _client = server.Client;

        /// <summary>
        /// Reads the settings and posts the whole object back, so every other setting keeps its
        /// value. The directory port is 3389 unless HORIZON_TEST_LDAP_PORT is set.
        /// </summary>
        private async Task SaveDirectoryLogon(string admin, bool enabled)
        {
            var settings = (JObject)(await SendJson(_client, HttpMethod.Get, "api/Settings", admin))["serviceSettings"];
            settings["enableLDAP"] = enabled;
            settings["ldapConfig"] = JObject.FromObject(new
            {
                server = "127.0.0.1",
                port = int.Parse(Environment.GetEnvironmentVariable("HORIZON_TEST_LDAP_PORT") ?? "3389"),
                baseDN = "DC=horizon,DC=test",
                bindUser = "CN=svc-recording,OU=Service,DC=horizon,DC=test",
                encryptedPassword = "BindPass1!"
            });
            await SendJson(_client, HttpMethod.Post, "api/Settings", admin, settings);
        }

        /// <summary>
        /// The session list and the search must give the same names. Bob logs on again at each
        /// call.
        /// </summary>
        private async Task<string[]> SessionsBobSees(string pool)
        {
            string bob = await Token(_client, "bob@horizon.test", "BobPass1!");
            var listed = await SendJson(_client, HttpMethod.Get, "api/Sessions", bob);
            var found = await SendJson(_client, HttpMethod.Post, "api/Search", bob, new { StartTime = DateTime.UtcNow.AddDays(-2), EndTime = DateTime.UtcNow.AddDays(1), Filter = new object[0], Internal = true, External = true });
            // Pool names are a letter followed by the random suffix, so only the three sessions
            // made here match.
            string[] names = listed.Where(s => ((string)s["farmOrPoolName"]).EndsWith(pool)).Select(s => (string)s["userName"]).OrderBy(n => n).ToArray();
            Assert.Equal(names, found.Where(s => ((string)s["farmOrPoolName"]).EndsWith(pool)).Select(s => (string)s["userName"]).OrderBy(n => n).ToArray());
            return names;
        }

        [Fact]
        public async Task RolePermissionLimitsSessionsAndSearch()
        {
            string admin = await Token(_client, "admin", WebApiHost.AdminPassword);
            // Eight hex characters keep pool and role names apart from those of other runs.
            string pool = Guid.NewGuid().ToString("N")[..8];
            var sessions = new[] { ("bob", "A" + pool), ("carol", "B" + pool), ("dave", "C" + pool) }
                .Select(s => new Session { UserName = s.Item1, FarmOrPoolName = s.Item2, StartTime = DateTime.UtcNow.AddHours(-1), EndTime = DateTime.UtcNow, ObjectState = SessionState.Finished })
                .ToList();
            using (var db = DBHelpers.GetDBContext())
            {
                db.Sessions.AddRange(sessions);
                db.SaveChanges();
            }
            string roleId = null;
            try
            {
                await SaveDirectoryLogon(admin, true);
                var role = await Send(_client, HttpMethod.Post, "api/Roles", admin, new
                {
                    Name = "pool-b-" + pool,
                    Privileges = new[] { "VIEW_RECORDING" },
                    Permissions = new[] { new { Entity = new { Dn = "CN=Auditors,OU=Groups,DC=horizon,DC=test" }, AccessLevel = "POOL", IsGroup = true, Pools = new[] { "B" + pool } } }
                });
                roleId = (string)JToken.Parse(await role.Content.ReadAsStringAsync())["uuid"];
                // With POOL on pool "B" + suffix, bob sees only carol's session and not his own.
                Assert.Equal(new[] { "carol" }, await SessionsBobSees(pool));

                string permission = (string)(await SendJson(_client, HttpMethod.Get, $"api/Roles/{roleId}/permissions", admin)).Single()["uuid"];
                await SendJson(_client, HttpMethod.Put, $"api/Roles/{roleId}/permissions/{permission}", admin, new { AccessLevel = "SELF" });
                // Changing to SELF narrows the view to bob's own session.
                Assert.Equal(new[] { "bob" }, await SessionsBobSees(pool));
            }
            finally
            {
                // roleId is null if creation never got that far. Directory logon is still switched
                // off and the sessions removed, so later tests in the collection start clean.
                if (roleId != null)
                {
                    await SendJson(_client, HttpMethod.Post, "api/Roles/delete", admin, new[] { roleId });
                }
                await SaveDirectoryLogon(admin, false);
                using var db = DBHelpers.GetDBContext();
                db.Sessions.RemoveRange(sessions);
                db.SaveChanges();
            }
        }
    }
}
