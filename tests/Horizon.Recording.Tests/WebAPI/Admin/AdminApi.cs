using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Horizon.Recording.Tests.WebAPI.Admin
{
    /// <summary>
    /// Calls the recording server's HTTP API the way the admin console and the agents do.
    /// </summary>
    public static class AdminApi
    {
        public static async Task<HttpResponseMessage> Send(HttpClient client, HttpMethod method, string path, string token = null, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            return await client.SendAsync(request);
        }

        public static async Task<JToken> SendJson(HttpClient client, HttpMethod method, string path, string token = null, object body = null)
        {
            var response = await Send(client, method, path, token, body);
            string text = await response.Content.ReadAsStringAsync();
            Xunit.Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
            // A plain string comes back as text/plain, everything else as JSON.
            if (text.Length == 0)
            {
                return null;
            }
            return response.Content.Headers.ContentType?.MediaType == "application/json" ? JToken.Parse(text) : new JValue(text);
        }

        public static async Task<JToken> Logon(HttpClient client, string user, string password)
        {
            return await SendJson(client, HttpMethod.Post, "api/Logon", body: new { username = user, password });
        }

        /// <summary>
        /// Setup refuses to move the storage or the agent port while a session is not Finished or a
        /// recording not Finalised; other tests of the shared server leave theirs open, so a Setup
        /// test closes them first.
        /// </summary>
        public static void CloseOpenSessions()
        {
            using var db = Horizon.Recording.WebAPI.DB.DBHelpers.GetDBContext();
            foreach (var session in db.Sessions.Where(x => x.ObjectState != Horizon.Recording.WebAPI.DB.SessionState.Finished))
            {
                session.ObjectState = Horizon.Recording.WebAPI.DB.SessionState.Finished;
            }
            foreach (var recording in db.Recordings.Where(x => x.ObjectState != Horizon.Recording.WebAPI.DB.RecordingState.Finalised))
            {
                recording.ObjectState = Horizon.Recording.WebAPI.DB.RecordingState.Finalised;
            }
            db.SaveChanges();
        }

        public static async Task<string> Token(HttpClient client, string user, string password)
        {
            return (string)(await Logon(client, user, password))["token"];
        }
    }
}
