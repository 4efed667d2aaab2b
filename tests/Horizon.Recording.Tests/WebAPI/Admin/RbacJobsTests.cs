using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using static Horizon.Recording.Tests.WebAPI.Admin.AdminApi;

namespace Horizon.Recording.Tests.WebAPI.Admin
{
    [Collection("WebAPI server")]
    public class RbacJobsTests(WebApiHost server)
    {
        private readonly HttpClient _client = server.Client;

        [Fact]
        public async Task CataloguesAndRoles()
        {
            string admin = await Token(_client, "admin", WebApiHost.AdminPassword);
            var privileges = await SendJson(_client, HttpMethod.Get, "api/Privileges", admin);
            Assert.Equal(10, privileges.Count());
            // Descriptions come back as readable text, never as keys that start with
            // "PrivilegeDescription".
            Assert.DoesNotContain(privileges, p => ((string)p["description"]).StartsWith("PrivilegeDescription"));
            var levels = await SendJson(_client, HttpMethod.Get, "api/AccessLevels", admin);
            Assert.Equal(new[] { "GLOBAL", "POOL", "SELF" }, levels.Select(l => (string)l["name"]).OrderBy(n => n));

            var created = await Send(_client, HttpMethod.Post, "api/Roles", admin, new
            {
                Name = "auditors",
                Description = "Read the trail",
                Privileges = new[] { "VIEW_RECORDING", "AUDIT_TRAIL" },
                Permissions = new[] { new { Entity = new { Dn = "CN=Auditors,OU=Groups,DC=example,DC=org" }, AccessLevel = "SELF", IsGroup = true } }
            });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            string roleId = (string)JToken.Parse(await created.Content.ReadAsStringAsync())["uuid"];
            // Role names are unique regardless of case, so "AUDITORS" conflicts with "auditors".
            var same = await Send(_client, HttpMethod.Post, "api/Roles", admin, new { Name = "AUDITORS", Privileges = new[] { "AUDIT_TRAIL" } });
            Assert.Equal(HttpStatusCode.Conflict, same.StatusCode);
            var badName = await Send(_client, HttpMethod.Post, "api/Roles", admin, new { Name = "two words", Privileges = new[] { "AUDIT_TRAIL" } });
            Assert.Equal(HttpStatusCode.BadRequest, badName.StatusCode);
            // A role that has LOCK_RECORDING but lacks VIEW_RECORDING is refused.
            var noView = await Send(_client, HttpMethod.Post, "api/Roles", admin, new { Name = "lockers", Privileges = new[] { "LOCK_RECORDING" } });
            Assert.Equal(HttpStatusCode.BadRequest, noView.StatusCode);

            var roles = await SendJson(_client, HttpMethod.Get, "api/Roles", admin);
            // The count is the one group permission given when the role was created.
            Assert.Equal(1, (int)roles.Single(r => (string)r["name"] == "auditors")["permissionsCount"]);
            Assert.Equal("auditors", (string)(await SendJson(_client, HttpMethod.Get, $"api/Roles/{roleId}", admin))["name"]);

            // Posting privileges replaces the role's whole set. AUDIT_TRAIL is gone afterwards,
            // and only the two posted remain.
            await SendJson(_client, HttpMethod.Post, $"api/Roles/{roleId}/privileges", admin, new[] { "VIEW_RECORDING", "DOWNLOAD_RECORDING" });
            var rolePrivileges = await SendJson(_client, HttpMethod.Get, $"api/Roles/{roleId}/privileges", admin);
            Assert.Equal(new[] { "DOWNLOAD_RECORDING", "VIEW_RECORDING" }, rolePrivileges.Select(p => (string)p["name"]).OrderBy(n => n));
            // The privileges of a built-in role cannot be changed.
            string builtIn = (string)roles.First(r => (bool)r["builtIn"])["uuid"];
            var immutable = await Send(_client, HttpMethod.Post, $"api/Roles/{builtIn}/privileges", admin, new[] { "VIEW_RECORDING" });
            Assert.Equal(HttpStatusCode.BadRequest, immutable.StatusCode);

            await SendJson(_client, HttpMethod.Post, $"api/Roles/{roleId}/permissions", admin, new[] { new { Entity = new { Dn = "CN=Jane Doe,OU=Users,DC=example,DC=org" }, AccessLevel = "GLOBAL", IsGroup = false } });
            var permissions = await SendJson(_client, HttpMethod.Get, $"api/Roles/{roleId}/permissions", admin);
            // The entity name is the CN of the posted DN.
            var jane = permissions.Single(p => (string)p["entity"]["name"] == "Jane Doe");
            var updated = await SendJson(_client, HttpMethod.Put, $"api/Roles/{roleId}/permissions/{jane["uuid"]}", admin, new { AccessLevel = "SELF" });
            Assert.Equal("SELF", (string)updated["accessLevel"]);
            // An empty permission list is refused rather than treated as "no change".
            var empty = await Send(_client, HttpMethod.Post, $"api/Roles/{roleId}/permissions", admin, Array.Empty<object>());
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);

            var tokens = await SendJson(_client, HttpMethod.Get, "api/Entities/tokens", admin);
            var janeTokens = tokens.Single(t => (string)t["entityName"] == "Jane Doe");
            // The token reflects the level as updated to SELF, not the GLOBAL it was added with.
            Assert.Equal("SELF", (string)janeTokens["roles"].Single()["accessLevels"].Single());
            var access = await SendJson(_client, HttpMethod.Get, $"api/Entities/tokens/{janeTokens["entityId"]}", admin);
            // Two privileges, VIEW_RECORDING and DOWNLOAD_RECORDING, as set above.
            Assert.Equal(2, access["roles"].Single()["privileges"].Count());
            Assert.Equal(HttpStatusCode.NotFound, (await Send(_client, HttpMethod.Get, $"api/Entities/tokens/{Guid.NewGuid()}", admin)).StatusCode);

            await SendJson(_client, HttpMethod.Post, $"api/Roles/{roleId}/permissions/delete", admin, new[] { (string)jane["uuid"] });
            // Only the Auditors group permission from creation is left.
            Assert.Single(await SendJson(_client, HttpMethod.Get, $"api/Roles/{roleId}/permissions", admin));
            // An id that is not one of this role's permissions is refused.
            var foreign = await Send(_client, HttpMethod.Post, $"api/Roles/{roleId}/permissions/delete", admin, new[] { Guid.NewGuid() });
            Assert.Equal(HttpStatusCode.BadRequest, foreign.StatusCode);

            // Built-in roles cannot be deleted either.
            var builtInDelete = await Send(_client, HttpMethod.Post, "api/Roles/delete", admin, new[] { builtIn });
            Assert.Equal(HttpStatusCode.BadRequest, builtInDelete.StatusCode);
            await SendJson(_client, HttpMethod.Post, "api/Roles/delete", admin, new[] { roleId });
            Assert.DoesNotContain(await SendJson(_client, HttpMethod.Get, "api/Roles", admin), r => (string)r["name"] == "auditors");
            // Deleting the role also drops the token of its group entity.
            Assert.DoesNotContain(await SendJson(_client, HttpMethod.Get, "api/Entities/tokens", admin), t => (string)t["entityName"] == "Auditors");
        }
    }
}
