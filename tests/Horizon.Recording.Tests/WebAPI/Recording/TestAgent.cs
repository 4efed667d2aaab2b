using System.Net.Http.Headers;
using System.Text;
using Horizon.Recording.Common.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Xunit;

namespace Horizon.Recording.Tests.WebAPI.Recording
{
    /// <summary>
    /// A machine registered through the API as an admin, sending the agent's recording calls with
    /// its machine token.
    /// </summary>
    internal class TestAgent
    {
        // Now, so that the cleanup jobs of the shared server see fresh sessions and recordings.
        public static readonly DateTime Time = DateTime.UtcNow;
        private readonly HttpClient http;
        private readonly string token;

        private TestAgent(HttpClient http, string token)
        {
            this.http = http;
            this.token = token;
        }

        public static async Task<TestAgent> Register(HttpClient http, string adminToken)
        {
            // Eight hex digits of a new Guid give each registration its own machine name, such as
            // "AGENT-3f2a9c1b".
            string name = "AGENT-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var registered = await Send<RegisteredMachine>(http, HttpMethod.Post, "api/RegisterMachine", adminToken, Json(new RegisteredMachine { Name = name }));
            // Sent with no bearer token: the body sent back is the registration reply, and the
            // machine JWT returned here authenticates every later call.
            var machine = await Send<MachineToken>(http, HttpMethod.Post, "api/RefreshMachineToken", null, Json(registered));
            return new TestAgent(http, machine.JWT);
        }

        public static StringContent Json(object value) => new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

        /// <summary>
        /// A null token sends no Authorization header. Any non-success status fails the test with
        /// the method, path, status code and body.
        /// </summary>
        public static async Task<T> Send<T>(HttpClient http, HttpMethod method, string path, string token, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = content };
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            HttpResponseMessage response = await http.SendAsync(request);
            // The body is read before the assert so that a failure message can show it.
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {body}");
            return JsonConvert.DeserializeObject<T>(body);
        }

        public Task<UpdateResponse> Post(string path, object body) => Send<UpdateResponse>(http, HttpMethod.Post, path, token, Json(body));

        /// <summary>Session Discovered, Segment Start and one Switch: the ids of the three rows.</summary>
        public async Task<RecordingUpdate> Open(string user, string pool, string launch)
        {
            var session = await Post("api/Session", new SessionUpdate
            {
                Type = SessionNotification.Discovered,
                UpdateTime = Time,
                RawDetails = "{\"user\":\"" + user + "\"}",
                SessionDetails = new SessionDetails { UserName = user, MachineName = "VM1", FarmOrPoolName = pool, LaunchID = launch, ClientIP = "10.0.0.5", BrokerURL = "https://cs", SessionType = SessionType.Desktop },
            });
            var segment = await Post("api/Segment", new SegmentUpdate { Type = SegmentNotification.Start, SessionID = session.ItemID, UpdateTime = Time, DisplayTopology = new { screens = 1 } });
            var recording = await Post("api/Recording", new RecordingUpdate { Type = RecordingNotification.Switch, SegmentID = segment.ItemID, UpdateTime = Time });
            Assert.True(session.Result && segment.Result && recording.Result);
            // Only the three ids are set, which is all that Close and Chunk read.
            return new RecordingUpdate { ID = recording.ItemID, SessionID = session.ItemID, SegmentID = segment.ItemID };
        }

        /// <summary>Segment End and Session Finished.</summary>
        public async Task Close(RecordingUpdate ids)
        {
            // Both end times are one minute after Time, so they fall after the start and switch
            // sent at Time.
            Assert.True((await Post("api/Segment", new SegmentUpdate { Type = SegmentNotification.End, ID = ids.SegmentID, UpdateTime = Time.AddMinutes(1) })).Result);
            Assert.True((await Post("api/Session", new SessionUpdate { Type = SessionNotification.Finished, ID = ids.SessionID, UpdateTime = Time.AddMinutes(1) })).Result);
        }

        /// <summary>
        /// UpdateTime moves one second per sequence, so sequence 3 is Time plus 3 s. A null header
        /// gives HeaderDataLength 0, but raw must not be null.
        /// </summary>
        private static RecordingUpdate Chunk(RecordingUpdate ids, RecordingNotification type, int sequence, byte[] header, byte[] raw) => new RecordingUpdate
        {
            Type = type, ID = ids.ID, SessionID = ids.SessionID, SegmentID = ids.SegmentID, ChunkSequence = sequence,
            UpdateTime = Time.AddSeconds(sequence), HeaderDataLength = header?.Length ?? 0, RawDataLength = raw.Length,
        };

        /// <summary>v1: form files UpdateJson (BSON), Header (left out when null) and RawData.</summary>
        public Task<UpdateResponse> UploadV1(RecordingUpdate ids, RecordingNotification type, int sequence, byte[] header, byte[] raw)
        {
            // ToArray is called only after the writer is disposed, so the BSON document is
            // complete. ToArray still works on a closed MemoryStream.
            var bson = new MemoryStream();
            using (var writer = new BsonDataWriter(bson))
            {
                new JsonSerializer().Serialize(writer, Chunk(ids, type, sequence, header, raw));
            }
            var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(bson.ToArray()), "UpdateJson", "update.bson" },
                { new ByteArrayContent(raw), "RawData", "raw" },
            };
            if (header != null)
            {
                form.Add(new ByteArrayContent(header), "Header", "header");
            }
            return Send<UpdateResponse>(http, HttpMethod.Post, "api/UploadRecordingData", token, form);
        }

        /// <summary>v2: streamed sections application/json, HeaderFile, RawFile and UserActivity.</summary>
        public Task<UpdateResponse> UploadV2(RecordingUpdate ids, RecordingNotification type, int sequence, byte[] header, byte[] raw, string activity = "[]")
        {
            // Unlike v1, header must not be null here, because ByteArrayContent does not accept
            // null. These sections carry names but no file names.
            var form = new MultipartFormDataContent
            {
                { new StringContent(JsonConvert.SerializeObject(Chunk(ids, type, sequence, header, raw))), "application/json" },
                { new ByteArrayContent(header), "HeaderFile" },
                { new ByteArrayContent(raw), "RawFile" },
                { new StringContent(activity), "UserActivity" },
            };
            return Send<UpdateResponse>(http, HttpMethod.Post, "api/UploadRecordingDataV2", token, form);
        }
    }
}
