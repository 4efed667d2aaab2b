using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using static Horizon.Recording.Tests.WebAPI.Admin.AdminApi;

namespace Horizon.Recording.Tests.WebAPI.Admin
{
    [Collection("WebAPI server")]
    public class IdentityJobsTests(WebApiHost server)
    {
        private readonly HttpClient _client = server.Client;

        [Fact]
        public async Task LogonRefreshCookieAndLogOut()
        {
            // The upper-case name still logs on, so name matching ignores case.
            var logon = await Logon(_client, "ADMIN", WebApiHost.AdminPassword);
            string token = (string)logon["token"], refresh = (string)logon["refreshToken"];

            var refreshed = await SendJson(_client, HttpMethod.Post, "api/RefreshToken", body: new { refreshToken = refresh });
            // A refresh issues a new access token but keeps the same refresh token.
            Assert.Equal(refresh, (string)refreshed["refreshToken"]);
            string newToken = (string)refreshed["token"];

            var cookie = new HttpRequestMessage(HttpMethod.Get, "api/GetDownloadCookie");
            cookie.Headers.Authorization = new("Bearer", newToken);
            cookie.Headers.Add("baseapp", "WebUI");
            var cookieResponse = await _client.SendAsync(cookie);
            Assert.Equal("true", await cookieResponse.Content.ReadAsStringAsync());
            Assert.Contains(cookieResponse.Headers, h => h.Key == "Set-Cookie");
            // The same token without the baseapp header gets false back.
            Assert.False((bool)await SendJson(_client, HttpMethod.Get, "api/GetDownloadCookie", newToken));

            // Logging out revokes the refresh token, so the refresh after it is refused and
            // flagged by a header.
            await SendJson(_client, HttpMethod.Post, "api/LogOut", newToken, new { refreshToken = refresh });
            var afterLogOut = await Send(_client, HttpMethod.Post, "api/RefreshToken", body: new { refreshToken = refresh });
            Assert.Equal(HttpStatusCode.Unauthorized, afterLogOut.StatusCode);
            Assert.True(afterLogOut.Headers.Contains("unableToRefreshToken"));

            var wrong = await Send(_client, HttpMethod.Post, "api/Logon", body: new { username = "admin", password = "wrong" });
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
            // An empty user name is refused even with a correct password.
            var empty = await Send(_client, HttpMethod.Post, "api/Logon", body: new { username = "", password = WebApiHost.AdminPassword });
            Assert.Equal(HttpStatusCode.Unauthorized, empty.StatusCode);
        }

        [Fact]
        public async Task AdminChangesViewerPassword()
        {
            string admin = await Token(_client, "admin", WebApiHost.AdminPassword);
            var settings = await SendJson(_client, HttpMethod.Get, "api/Settings", admin);
            int viewerId = (int)settings["localUsers"].First(u => (string)u["userName"] == "viewer")["id"];

            await SendJson(_client, HttpMethod.Post, "api/AdminChangePassword", admin, new { AccountID = viewerId, NewPassword = "Changed-Passw0rd!" });
            await Logon(_client, "viewer", "Changed-Passw0rd!");
            var old = await Send(_client, HttpMethod.Post, "api/Logon", body: new { username = "viewer", password = WebApiHost.ViewerPassword });
            Assert.Equal(HttpStatusCode.Unauthorized, old.StatusCode);
            // The viewer password is restored for the other tests that log on as viewer.
            await SendJson(_client, HttpMethod.Post, "api/AdminChangePassword", admin, new { AccountID = viewerId, NewPassword = WebApiHost.ViewerPassword });

            var unknown = await Send(_client, HttpMethod.Post, "api/AdminChangePassword", admin, new { AccountID = 9999, NewPassword = "x" });
            // An unknown account ID is a bad request, not a silent no-op.
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        }

        [Fact]
        public async Task ViewerReachesRecordingsButNotSettings()
        {
            string viewer = await Token(_client, "viewer", WebApiHost.ViewerPassword);
            await SendJson(_client, HttpMethod.Get, "api/Sessions", viewer);
            var refused = await Send(_client, HttpMethod.Get, "api/Settings", viewer);
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

            string admin = await Token(_client, "admin", WebApiHost.AdminPassword);
            var audit = await SendJson(_client, HttpMethod.Get, "api/Audit", admin);
            // The refused request is audited with the user name and the path.
            var row = audit.First(a => (string)a["auditType"] == "UnauthorizedRequest");
            Assert.Equal("viewer", (string)row["userName"]);
            Assert.Equal("/api/Settings", (string)row["affectedObject"]);
        }
    }
}
