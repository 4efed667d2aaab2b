using System.Diagnostics.Tracing;
using System.Net;
using System.Security.Cryptography;
using Horizon.Recording.Common;
using Horizon.Recording.Common.Types;
using Horizon.Recording.Tests.MP4Parser;
using Horizon.Recording.Tests.WebAPI.Jobs;
using Horizon.Recording.WebAPI.Conversion;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Runtime;
using Horizon.Recording.WebAPI.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;
using ActivityStatus = Horizon.Recording.MP4Parser.mp4Header.ActivityStatus;
using Session = Horizon.Recording.WebAPI.ViewModels.Session;
using SessionDetail = Horizon.Recording.WebAPI.ViewModels.SessionDetail;

namespace Horizon.Recording.Tests.WebAPI.Recording
{
    /// <summary>
    /// An agent's recording calls, the conversion, the viewing and the session management jobs,
    /// through the started server over HTTPS.
    /// </summary>
    [Collection(WebApiServerCollection.Name)]
    public class RecordingJobsTests
    {
        private readonly HttpClient client;
        private readonly string root;
        // One admin logon and one converted recording serve all the tests.
        private static string adminToken;
        /// <summary>
        /// The Task is cached, so every test awaits the same recording. If the recording fails, the
        /// faulted task stays cached and each later test rethrows its error.
        /// </summary>
        private static Task<(RecordingUpdate ids, byte[] mp4, string user)> recorded;

        public RecordingJobsTests(WebApiHost server)
        {
            client = server.Client;
            using (var db = DBHelpers.GetDBContext())
            {
                root = DirectoryHelpers.GetRecordingRoot(db).Result;
            }
            adminToken ??= TestAgent.Send<JObject>(client, HttpMethod.Post, "api/Logon", null, TestAgent.Json(new { username = "admin", password = WebApiHost.AdminPassword })).Result.Value<string>("token");
        }

        /// <summary>
        /// A new user per test gives each test its own recording folder and search results.
        /// </summary>
        private static string NewUser() => "u" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>An MP4 as the agent uploads it: the header (ftyp, moov) and the raw part (mdat).
        /// Frames at 0, 1, 2 and 42 s: an idle gap of 40 s.</summary>
        private static (byte[] header, byte[] raw) Mp4()
        {
            // Durations 1000, 1000, 40000 and 1000 ms put frames at 0, 1, 2 and 42 s. Sizes 500 +
            // 20 + 30 + 40 add up to 590, the length of the mdat payload.
            byte[] header = Mp4HeaderTests.BuildHeader(3_700_000_000, new uint[] { 1000, 1000, 40000, 1000 }, new uint[] { 500, 20, 30, 40 }, 1920, 1080);
            return (header, Mp4HeaderTests.Atom("mdat", RandomNumberGenerator.GetBytes(590)));
        }

        private Task<T> Get<T>(string path) => TestAgent.Send<T>(client, HttpMethod.Get, path, adminToken);

        private async Task<HttpResponseMessage> Raw(HttpMethod method, string path, string range = null)
        {
            var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", adminToken);
            if (range != null)
            {
                request.Headers.Range = System.Net.Http.Headers.RangeHeaderValue.Parse(range);
            }
            return await client.SendAsync(request);
        }

        private Task<(RecordingUpdate, byte[], string)> Recorded() => recorded ??= Record();

        private async Task<(RecordingUpdate, byte[], string)> Record()
        {
            var agent = await TestAgent.Register(client, adminToken);
            string user = NewUser();
            var ids = await agent.Open(user, "PoolA-" + user, "DeskA");
            var (header, raw) = Mp4();
            // 590 bytes split into two chunks, 300 under sequence 0 and 290 under sequence 1.
            Assert.True((await agent.UploadV1(ids, RecordingNotification.RecordingInProgress, 0, header, raw[..300])).Result);
            Assert.True((await agent.UploadV1(ids, RecordingNotification.RecordingComplete, 1, header, raw[300..])).Result);
            await agent.Close(ids);

            var deadline = DateTime.UtcNow.AddSeconds(60);
            // The server converts in the background; this polls every 500 ms for up to 60 s.
            while ((await Get<SessionDetail>("api/Sessions/" + ids.SessionID)).Recordings[0].State != RecordingState.Finalised)
            {
                Assert.True(DateTime.UtcNow < deadline, "the recording was not converted");
                await Task.Delay(500);
            }
            // The finished recording must equal the header followed by the mdat atom, and Play and
            // Download are checked against it.
            return (ids, header.Concat(raw).ToArray(), user);
        }

        [Fact]
        public async Task AgentRecordsSession_ThroughBothUploads_AndRefusesBadChunks()
        {
            var agent = await TestAgent.Register(client, adminToken);
            string user = NewUser();
            var ids = await agent.Open(user, "PoolB", "DeskB");
            string folder = Path.Combine(root, user, ids.SessionID.ToString());
            Assert.True(File.Exists(Path.Combine(folder, "SessionDetails.json")));
            var (header, raw) = Mp4();

            // v1: a repeated first chunk, a chunk without its header and a skipped sequence are
            // refused, the last chunk completes, a later one is refused.
            Assert.True((await agent.UploadV1(ids, RecordingNotification.RecordingInProgress, 0, header, raw[..100])).Result);
            var repeated = await agent.UploadV1(ids, RecordingNotification.RecordingInProgress, 0, header, raw[..100]);
            Assert.Equal((false, FailureResolution.None), (repeated.Result, repeated.FailureResolution));
            var headless = await agent.UploadV1(ids, RecordingNotification.RecordingInProgress, 1, null, raw[100..]);
            Assert.Equal((false, FailureResolution.None), (headless.Result, headless.FailureResolution));
            var skipped = await agent.UploadV1(ids, RecordingNotification.RecordingInProgress, 2, header, raw[100..]);
            Assert.Equal((false, FailureResolution.None), (skipped.Result, skipped.FailureResolution));
            // Sequence 1 is still accepted: the refused chunks did not move the expected sequence.
            Assert.True((await agent.UploadV1(ids, RecordingNotification.RecordingComplete, 1, header, raw[100..])).Result);
            var late = await agent.UploadV1(ids, RecordingNotification.RecordingInProgress, 2, header, raw);
            // After completion the refusal carries Complete, unlike the refusals above that carry
            // None.
            Assert.Equal((false, FailureResolution.Complete), (late.Result, late.FailureResolution));

            // v2 on a second screen, with user activity; a chunk refused for unreadable activity is
            // sent again and stored once.
            var second = await agent.Post("api/Recording", new RecordingUpdate { Type = RecordingNotification.Switch, SegmentID = ids.SegmentID, ScreenID = 1, UpdateTime = TestAgent.Time });
            var ids2 = new RecordingUpdate { ID = second.ItemID, SessionID = ids.SessionID, SegmentID = ids.SegmentID };
            // The chunk is refused for its activity, and the same sequence 0 is then accepted.
            Assert.False((await agent.UploadV2(ids2, RecordingNotification.NewData, 0, header, raw[..100], "not json")).Result);
            Assert.True((await agent.UploadV2(ids2, RecordingNotification.NewData, 0, header, raw[..100], "[{\"action\":\"click\"}]")).Result);
            Assert.True((await agent.UploadV2(ids2, RecordingNotification.End, 1, header, raw[100..])).Result);
            var lateV2 = await agent.UploadV2(ids2, RecordingNotification.NewData, 2, header, raw);
            Assert.Equal((false, FailureResolution.error_recordingFinished), (lateV2.Result, lateV2.FailureResolution));
            // A single line shows the refused attempt stored no activity.
            Assert.Single(File.ReadAllLines(Path.Combine(folder, ids.SegmentID + "_useractivity.json")));

            await agent.Close(ids);
            var detail = await Get<SessionDetail>("api/Sessions/" + ids.SessionID);
            Assert.False(detail.isActive);
            // Both screens hold 100 + 490 = 590 bytes, so none of the refused chunks were stored.
            Assert.Equal(new long[] { raw.Length, raw.Length }, detail.Recordings.Select(r => r.Size));
            Assert.Equal(new long[] { raw.Length, raw.Length }, new[] { "_0.raw", "_1.raw" }.Select(f => new FileInfo(Path.Combine(folder, ids.SegmentID + f)).Length));
        }

        [Fact]
        public async Task Conversion_FinalisesTheUploadedRecording()
        {
            var (ids, mp4, user) = await Recorded();
            var recording = (await Get<SessionDetail>("api/Sessions/" + ids.SessionID)).Recordings.Single();
            Assert.Equal("1920x1080", recording.Resolution);
            Assert.Equal(new[] { ActivityStatus.Active, ActivityStatus.Idle, ActivityStatus.Active }, recording.Activity.Select(a => a.Status));
            string folder = Path.Combine(root, user, ids.SessionID.ToString());
            Assert.True(File.Exists(Path.Combine(folder, ids.SegmentID + "_0_activity.json")));
            // Recordings are encrypted by default: the final file holds the bytes under the recording's
            // key, which its row does not hold: its IV alone does not decrypt them.
            byte[] stored = File.ReadAllBytes(Path.Combine(folder, ids.SegmentID + "_0.bin"));
            // The stored file has the same length as the MP4, yet different bytes.
            Assert.Equal(mp4.Length, stored.Length);
            Assert.NotEqual(mp4, stored);
            byte[] decrypted = new byte[stored.Length];
            using (var db = DBHelpers.GetDBContext())
            {
                new SeekableCryptoStream(new MemoryStream(stored), db.Recordings.Single(x => x.ID == ids.ID).IV).ReadExactly(decrypted);
            }
            // The IV alone yields bytes that still differ from the MP4.
            Assert.NotEqual(mp4, decrypted);
        }

        [Fact]
        public async Task Viewing_FindsPlaysAndDownloadsTheRecording()
        {
            var (ids, mp4, user) = await Recorded();
            var dashboard = await Get<Dashboardview>("api/Dashboard");
            Assert.True(dashboard.StorageAccessible && dashboard.FinishedRecordings >= 1 && dashboard.TotalUsers >= 1);
            Assert.Contains(await Get<List<Session>>("api/Sessions"), s => s.ID == ids.SessionID);

            // The user is given in upper case and the pool in lower case, so these filters must
            // match regardless of case.
            var query = new SearchQuery { StartTime = TestAgent.Time.AddDays(-1), EndTime = TestAgent.Time, Internal = true, External = true, Filter = new List<SearchFilter>
            {
                new SearchFilter { FilterType = SearchFilterType.User, Value = user.ToUpper() },
                new SearchFilter { FilterType = SearchFilterType.Pool, Value = "poola-" + user },
                new SearchFilter { FilterType = SearchFilterType.Launch, Value = "DeskA" },
            } };
            Assert.Equal(ids.SessionID, (await TestAgent.Send<List<Session>>(client, HttpMethod.Post, "api/Search", adminToken, TestAgent.Json(query))).Single().ID);
            query.Internal = false;
            // With Internal off the session is no longer found, so it counts as an internal
            // session.
            Assert.Empty(await TestAgent.Send<List<Session>>(client, HttpMethod.Post, "api/Search", adminToken, TestAgent.Json(query)));
            // A session without pool or launch resource in the range is skipped by those filters.
            await (await TestAgent.Register(client, adminToken)).Open(NewUser(), null, null);
            query.Internal = true;
            // Skip(1) drops the user filter, so the pool and launch filters are each tried alone.
            foreach (var filter in query.Filter.Skip(1).ToList())
            {
                query.Filter = new List<SearchFilter> { filter };
                Assert.Contains(await TestAgent.Send<List<Session>>(client, HttpMethod.Post, "api/Search", adminToken, TestAgent.Json(query)), s => s.ID == ids.SessionID);
            }
            Assert.Contains("PoolA-" + user, (await Get<SearchParameters>("api/SearchParameter")).HostingParent);
            Assert.Contains("PoolA-" + user, await Get<List<string>>("api/PoolList"));
            Assert.Contains("DeskA", await Get<List<string>>("api/ResourceList"));

            var play = await Raw(HttpMethod.Get, "api/Play/" + ids.ID);
            Assert.Equal(HttpStatusCode.OK, play.StatusCode);
            Assert.Equal(mp4, await play.Content.ReadAsByteArrayAsync());
            // The range is inclusive, 0 to 99, which is 100 bytes, so it is compared with
            // mp4[..100].
            var part = await Raw(HttpMethod.Get, "api/Play/" + ids.ID, "bytes=0-99");
            Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
            Assert.Equal(mp4[..100], await part.Content.ReadAsByteArrayAsync());
            Assert.Equal(mp4, await (await Raw(HttpMethod.Get, "api/Download/" + ids.ID)).Content.ReadAsByteArrayAsync());
            // The download leaves no handle open on the recording's file.
            string final = Path.Combine(root, user, ids.SessionID.ToString(), ids.SegmentID + "_0.bin");
            // /proc/self/fd lists this process's open files, so this check only works on Linux.
            BackgroundJobTests.Eventually(() => !new DirectoryInfo("/proc/self/fd").GetFileSystemInfos().Any(f => f.LinkTarget == final), 2);
            string vtt = await (await Raw(HttpMethod.Get, "api/DownloadVTT/" + ids.ID)).Content.ReadAsStringAsync();
            // The 40 s idle gap between the frames at 2 s and 42 s becomes a caption.
            Assert.Contains("00:00:02.000 --> 00:00:42.000", vtt);
        }

        [Fact]
        public async Task Play_RefusesARecordingNotYetFinalised()
        {
            var agent = await TestAgent.Register(client, adminToken);
            var ids = await agent.Open(NewUser(), "PoolC", "DeskC");
            // A recording that is still open and not finalised gets 422.
            Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Raw(HttpMethod.Get, "api/Play/" + ids.ID)).StatusCode);
        }

        [Fact]
        public async Task SessionManagement_LockedIsKeptUnlockedIsDeleted()
        {
            var agent = await TestAgent.Register(client, adminToken);
            string user = NewUser();
            var ids = await agent.Open(user, "PoolD", "DeskD");
            string folder = Path.Combine(root, user, ids.SessionID.ToString());
            string body = "[" + ids.SessionID + "]";
            Task<List<SessionTaskResponse>> Task(string action) => TestAgent.Send<List<SessionTaskResponse>>(client, HttpMethod.Post, "api/Sessions/" + action, adminToken, new StringContent(body, System.Text.Encoding.UTF8, "application/json"));

            // Lock is refused while the session is still active.
            Assert.False((await Task("lock")).Single().result.Result);   // still active
            await agent.Close(ids);
            Assert.True((await Task("lock")).Single().result.Result);
            // A locked session is not deleted.
            Assert.False((await Task("delete")).Single().result.Result);
            Assert.True((await Task("unlock")).Single().result.Result);
            // Once the session is unlocked, the delete succeeds.
            Assert.True((await TestAgent.Send<ActionResponse>(client, HttpMethod.Delete, "api/Sessions/" + ids.SessionID, adminToken)).Result);
            Assert.False(Directory.Exists(folder));
            using (var db = DBHelpers.GetDBContext())
            {
                // The delete removes the session's rows along with its folder.
                Assert.False(db.Sessions.Any(x => x.ID == ids.SessionID) || db.Segments.Any(x => x.SessionID == ids.SessionID) || db.Recordings.Any(x => x.SessionID == ids.SessionID));
            }
        }

        [Fact]
        public async Task EventCounters_ReadTheConversionQueueAndThreads()
        {
            using var listener = new CounterListener();
            var deadline = DateTime.UtcNow.AddSeconds(20);
            // All three counters must arrive; they are written once a second, and the wait is at
            // most 20 s.
            while (listener.Values.Count < 3)
            {
                Assert.True(DateTime.UtcNow < deadline, "no counters were written");
                await System.Threading.Tasks.Task.Delay(200);
            }
            // Busy and free threads together equal the configured thread count.
            Assert.Equal(SharedObjects.ConversionThreadCount, listener.Values["ConversionThreadCount"] + listener.Values["FreeConversionThreadCount"]);
            Assert.Equal(PendingConversionTable.GetCount(), listener.Values["ConversionQueueDepth"]);
        }

        private class CounterListener : EventListener
        {
            public readonly System.Collections.Concurrent.ConcurrentDictionary<string, double> Values = new();

            protected override void OnEventSourceCreated(EventSource source)
            {
                if (source.Name == "Renvivan.HorizonRecording")
                {
                    // Counters are only published once an interval is passed, here one second.
                    EnableEvents(source, EventLevel.Verbose, EventKeywords.All, new Dictionary<string, string> { ["EventCounterIntervalSec"] = "1" });
                }
            }

            protected override void OnEventWritten(EventWrittenEventArgs e)
            {
                // Only counters that carry a Mean are read; incrementing counters report Increment
                // instead.
                if (e.EventName == "EventCounters" && e.Payload[0] is IDictionary<string, object> counter && counter.TryGetValue("Mean", out object mean)
                    && new[] { "ConversionQueueDepth", "ConversionThreadCount", "FreeConversionThreadCount" }.Contains((string)counter["Name"]))
                {
                    Values[(string)counter["Name"]] = Convert.ToDouble(mean);
                }
            }
        }
    }
}
