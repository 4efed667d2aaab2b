using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Horizon.Recording.Tests.WebAPI;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Horizon.Recording.Tests.Ldap;

/// <summary>
/// The server's directory jobs over HTTP against the test directory (slapd on loopback, see
/// start-slapd.sh and directory.ldif), which the fixture starts when it is not running yet.
/// </summary>
[Collection("WebAPI server")]
public class DirectoryTests(WebApiHost server) : IAsyncLifetime
{
    private const string BindPassword = "BindPass1!";
    private const string RecordedUsersSid = "S-1-5-21-1004336348-1177238915-682003330-1201";
    /// <summary>
    /// The reachability probe and the settings posted to the server both use this port, so the
    /// directory has to listen on it.
    /// </summary>
    private static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("HORIZON_TEST_LDAP_PORT") ?? "3389");
    private string _admin;

    public async Task InitializeAsync()
    {
        // This runs before each test, so a directory that stops mid-run is started again before
        // the next test logs on.
        StartDirectory();
        _admin = (await Logon("admin", WebApiHost.AdminPassword)).Token;
    }

    // Directory logon off again, for the other tests of the run.
    public Task DisposeAsync() => SaveSettings(enableLdap: false, BindPassword);

    /// <summary>
    /// CallerFilePath gives this source file's path at compile time, so the script is found beside
    /// it whatever the working directory is. A successful connect means something already listens
    /// on the port, and nothing is started.
    /// </summary>
    private static void StartDirectory([CallerFilePath] string source = "")
    {
        using (var probe = new TcpClient())
        {
            try
            {
                probe.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException)
            {
            }
        }
        string script = Path.Combine(Path.GetDirectoryName(source), "start-slapd.sh");
        using var start = Process.Start("bash", script);
        // The script's exit code is the only check here. A non-zero code fails the test before any
        // logon is tried.
        start.WaitForExit();
        Assert.Equal(0, start.ExitCode);
    }

    private Task<HttpResponseMessage> Send(HttpMethod method, string path, string token, object body = null)
        => Horizon.Recording.Tests.WebAPI.Admin.AdminApi.Send(server.Client, method, path, token, body);

    private async Task<(HttpStatusCode Status, string Token)> Logon(string user, string password)
    {
        var response = await Send(HttpMethod.Post, "/api/Logon", null, new { username = user, password });
        // Token is null for any failed logon, so callers can compare Status alone.
        return (response.StatusCode, response.IsSuccessStatusCode ? (string)JObject.Parse(await response.Content.ReadAsStringAsync())["token"] : null);
    }

    private async Task<JToken> Json(HttpResponseMessage response)
    {
        // The response body is the assertion message, so a failure shows the server's reason.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>The stored settings as the settings page posts them back, with the test directory.</summary>
    private async Task SaveSettings(bool enableLdap, string bindPassword)
    {
        // The stored settings are read back and only two fields are replaced, so everything else
        // is posted unchanged.
        var settings = (JObject)(await Json(await Send(HttpMethod.Get, "/api/Settings", _admin)))["serviceSettings"];
        settings["enableLDAP"] = enableLdap;
        // encryptedPassword is given the plain password. The first test shows that the server
        // stores it encrypted.
        settings["ldapConfig"] = JObject.FromObject(DirectorySettings(bindPassword));
        (await Send(HttpMethod.Post, "/api/Settings", _admin, settings)).EnsureSuccessStatusCode();
    }

    private static object DirectorySettings(string bindPassword) => new
    {
        server = "127.0.0.1",
        port = Port,
        baseDN = "DC=horizon,DC=test",
        bindUser = "CN=svc-recording,OU=Service,DC=horizon,DC=test",
        encryptedPassword = bindPassword
    };

    [Fact]
    public async Task DirectoryLogonTakesAccessFromTheRolesOfTheUsersGroups()
    {
        // Directory logon has to be on before the role is created and the directory users log on.
        await SaveSettings(enableLdap: true, BindPassword);
        using (var db = DBHelpers.GetDBContext())
        {
            // Stored encrypted, used decrypted by the logons below.
            string stored = JsonConvert.DeserializeObject<DBServiceSettings>(db.ServiceSettings.First().ServiceConfigJson).LDAPConfig.EncryptedPassword;
            Assert.NotEqual(BindPassword, stored);
            Assert.Equal(BindPassword, Encryption.DecryptStringFromBase64String(stored));
        }
        // The random suffix keeps role names apart across runs against the same database. The
        // permission gives the group's DN GLOBAL access.
        var role = new
        {
            name = "DirectoryViewers" + Guid.NewGuid().ToString("N")[..6],
            description = "Members of Recorded Users",
            privileges = new[] { "VIEW_RECORDING", "VIEW_DASHBOARD" },
            permissions = new[] { new { entity = new { dn = "CN=Recorded Users,OU=Groups,DC=horizon,DC=test", name = "Recorded Users", uuid = "" }, accessLevel = "GLOBAL", isGroup = true, pools = new string[0] } }
        };
        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, "/api/Roles", _admin, role)).StatusCode);

        var alice = await Logon("alice@horizon.test", "AlicePass1!");
        Assert.Equal(HttpStatusCode.OK, alice.Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, "/api/Sessions", alice.Token)).StatusCode);
        // Bob's group has no role: he logs on but may not view recordings.
        var bob = await Logon("bob@horizon.test", "BobPass1!");
        Assert.Equal(HttpStatusCode.OK, bob.Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "/api/Sessions", bob.Token)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Logon("alice@horizon.test", "wrong")).Status);
        // An empty password has to be refused as well. An LDAP simple bind with a name and no
        // password is an unauthenticated bind, which a directory may accept.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Logon("alice@horizon.test", "")).Status);

        // With directory logon off the name is a local account, and there is none.
        await SaveSettings(enableLdap: false, BindPassword);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Logon("alice@horizon.test", "AlicePass1!")).Status);
    }

    [Fact]
    public async Task VerificationReportsAGoodAndABadConfiguration()
    {
        // Verification is given the settings directly and does not need them saved first.
        var good = await Json(await Send(HttpMethod.Post, "/api/LDAPVerification", _admin, DirectorySettings(BindPassword)));
        Assert.True((bool)good["result"]);

        var bad = await Json(await Send(HttpMethod.Post, "/api/LDAPVerification", _admin, DirectorySettings("not-the-password")));
        Assert.False((bool)bad["result"]);
        Assert.Contains("credential", (string)bad["errorReason"], StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task RecordingGroupsAreLookedUpAndNamedForAgents()
    {
        await SaveSettings(enableLdap: true, BindPassword);
        var found = await Json(await Send(HttpMethod.Get, "/api/Group/recorded", _admin));
        var group = Assert.Single(found);
        Assert.Equal(("RecordedUsers", RecordedUsersSid), ((string)group["sAMAccountName"], (string)group["sid"]));
        Assert.Equal("Auditors", (string)Assert.Single(await Json(await Send(HttpMethod.Get, "/api/Roles/groups/aud", _admin)))["sAMAccountName"]);

        // Adding the same group a second time is refused, so duplicates are never stored.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/api/Group", _admin, group)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/api/Group", _admin, group)).StatusCode);
        // The finally removes the stored group even if the agent part fails. Otherwise the first
        // add would be refused on the next run.
        try
        {
            // An agent sees the names of the stored group SIDs.
            string name = "LDAPAGENT" + Guid.NewGuid().ToString("N")[..6];
            var registered = await Json(await Send(HttpMethod.Post, "/api/RegisterMachine", _admin, new { name, isTemplate = false, refreshToken = "" }));
            var token = await Json(await Send(HttpMethod.Post, "/api/RefreshMachineToken", null, new { name, refreshToken = (string)registered["refreshToken"], isTemplate = false }));
            var cache = server.Host.Services.GetRequiredService<IMemoryCache>();
            // Values cached by earlier requests would hide the group stored just above.
            cache.Remove("GroupNames");
            cache.Remove("MachineSettings");

            var names = await Json(await Send(HttpMethod.Get, "/api/GetGroupNames", (string)token["jwt"]));
            Assert.Equal("RecordedUsers", (string)Assert.Single(names)["sAMAccountName"]);
            var configuration = await Json(await Send(HttpMethod.Get, "/api/MachineConfiguration", (string)token["jwt"]));
            Assert.Equal(new[] { "RecordedUsers" }, configuration["recordingGroupNames"].ToObject<string[]>());
        }
        finally
        {
            // Delete returns the number of groups removed, here exactly one.
            Assert.Equal(1, (int)await Json(await Send(HttpMethod.Delete, "/api/Group/" + RecordedUsersSid, _admin)));
        }
        // Removing a group must leave an audit entry.
        Assert.Contains(await Json(await Send(HttpMethod.Get, "/api/Audit", _admin)), a => (string)a["auditType"] == "AuditADGroupRemoval");
    }
}
