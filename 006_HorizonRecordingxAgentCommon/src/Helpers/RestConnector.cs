using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Horizon.Recording.Common.Types;
using Horizon.Recording.xAgent.Common.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;

namespace Horizon.Recording.xAgent.Common.Helpers
{
    /// <summary>
    /// The agent's calls to the recording server. Each returns null (or false) when the server
    /// refuses; transport failures throw, except for Logon, whose failures all mean "not logged on".
    /// </summary>
    public class RestConnector
    {
        private readonly HttpClient client;

        /// <summary>The machine token sent as bearer with the machine calls.</summary>
        public string MachineToken { get; set; }

        /// <summary>Status of the last answered call, so that callers can tell a refused token.</summary>
        public HttpStatusCode LastStatusCode { get; private set; }

        public RestConnector(string url)
        {
            client = new HttpClient(HTTPHelpers.Handler, false) { BaseAddress = new Uri(url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(2) };
        }

        private string Send(HttpMethod method, string path, HttpContent content, string token)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, path) { Content = content })
            {
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                using (HttpResponseMessage response = client.Send(request))
                {
                    LastStatusCode = response.StatusCode;
                    string body = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
                    if (!response.IsSuccessStatusCode)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Warn("{0} {1} answered {2}: {3}", method, path, (int)response.StatusCode, body);
                        return null;
                    }
                    return body;
                }
            }
        }

        private T Post<T>(string path, object value, string token)
        {
            string body = Send(HttpMethod.Post, path, new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json"), token);
            return body == null ? default : JsonConvert.DeserializeObject<T>(body);
        }

        /// <summary>
        /// Logs a user on; returns the user's token, or null when the logon failed for any reason
        /// (refused credentials, an untrusted certificate, no server).
        /// </summary>
        public string Logon(LoginViewModel login)
        {
            try
            {
                return Post<JObject>("api/Logon", login, null)?.Value<string>("token");
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Logon failed: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Registers this host under its name with the user's token; the reply carries the
        /// machine's refresh token.
        /// </summary>
        public RegisteredMachine RegisterMachineWithServer(bool isTemplate, string userToken)
        {
            return Post<RegisteredMachine>("api/RegisterMachine", new RegisteredMachine() { Name = Environment.MachineName, IsTemplate = isTemplate }, userToken);
        }

        public MachineToken RefreshMachineToken(RegisteredMachine machine)
        {
            return Post<MachineToken>("api/RefreshMachineToken", machine, null);
        }

        /// <summary>Registers this host as a clone of the template whose refresh token it holds.</summary>
        public SystemPairingData RegisterClone(RegisteredMachine template)
        {
            return Post<SystemPairingData>("api/RegisterClone", new RegisteredMachine() { Name = Environment.MachineName, IsTemplate = true, RefreshToken = template.RefreshToken }, null);
        }

        /// <summary>Returns the new name, or null when the server refused.</summary>
        public string RenameMachine(RenameMachine rename)
        {
            // The server answers the name as plain text.
            string body = Send(HttpMethod.Post, "api/RenameMachine", new StringContent(JsonConvert.SerializeObject(rename), Encoding.UTF8, "application/json"), MachineToken);
            return body != null && body.StartsWith('"') ? JsonConvert.DeserializeObject<string>(body) : body;
        }

        public bool UpdateMachineVersion(MachineVersion version)
        {
            return Send(HttpMethod.Post, "api/MachineVersion", new StringContent(JsonConvert.SerializeObject(version), Encoding.UTF8, "application/json"), MachineToken) != null;
        }

        public MachineConfiguration GetMachineConfiguration()
        {
            string body = Send(HttpMethod.Get, "api/MachineConfiguration", null, MachineToken);
            return body == null ? null : JsonConvert.DeserializeObject<MachineConfiguration>(body);
        }

        /// <summary>Whether the server answers at all (api/CheckOnline).</summary>
        public bool CheckOnline()
        {
            return Send(HttpMethod.Get, "api/CheckOnline", null, null) != null;
        }

        public UpdateResponse UpdateSession(SessionUpdate update)
        {
            return Post<UpdateResponse>("api/Session", update, MachineToken);
        }

        public UpdateResponse UpdateSegment(SegmentUpdate update)
        {
            return Post<UpdateResponse>("api/Segment", update, MachineToken);
        }

        public UpdateResponse UpdateRecording(RecordingUpdate update)
        {
            return Post<UpdateResponse>("api/Recording", update, MachineToken);
        }

        /// <summary>
        /// Sends one chunk: the update as BSON, the recording's whole header so far and the chunk's
        /// media data.
        /// </summary>
        public UpdateResponse UploadRecordingData(RecordingUpdate update, byte[] header, byte[] rawData)
        {
            MemoryStream bson = new MemoryStream();
            using (BsonDataWriter writer = new BsonDataWriter(bson))
            {
                new JsonSerializer().Serialize(writer, update);
            }
            MultipartFormDataContent content = new MultipartFormDataContent
            {
                { new ByteArrayContent(bson.ToArray()), "UpdateJson", "UpdateJson" },
                { new ByteArrayContent(header), "Header", "Header" },
                { new ByteArrayContent(rawData), "RawData", "RawData" }
            };
            string body = Send(HttpMethod.Post, "api/UploadRecordingData", content, MachineToken);
            return body == null ? null : JsonConvert.DeserializeObject<UpdateResponse>(body);
        }
    }
}
