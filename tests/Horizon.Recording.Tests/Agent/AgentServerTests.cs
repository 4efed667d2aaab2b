using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using Horizon.Recording.Common.Types;
using Horizon.Recording.Tests.WebAPI;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Horizon.Recording.Tests.Agent
{
    /// <summary>
    /// The agent against the recording server of the test run, on loopback with its self-signed
    /// certificate.
    /// </summary>
    [Collection("WebAPI server")]
    public class AgentServerTests
    {
        private readonly WebApiHost server;

        public AgentServerTests(WebApiHost server)
        {
            this.server = server;
        }

        [Fact]
        public void RefusedLogonExitsMinusFourAndPrintsTheRefusedThumbprint()
        {
            var (exitCode, output) = AgentProcess.Register($"-url={Url}", "-username=admin", $"-password={WebApiHost.AdminPassword}", "-template=false");

            // An exit status of -4 keeps only its low byte: 256 - 4 = 252. No -thumbprint is
            // given, so the server's self-signed certificate is refused, and the output must name
            // its thumbprint.
            Assert.Equal(252, exitCode);
            Assert.Contains(Thumbprint(server), output);
        }

        [Fact]
        public void RegistrationSavesThePairing()
        {
            // Deleted first so that a pairing left by an earlier test cannot pass.
            File.Delete(AgentProcess.PairingFile);

            RegisterWith(server);

            SystemPairingData pairing = JsonConvert.DeserializeObject<SystemPairingData>(File.ReadAllText(AgentProcess.PairingFile));
            Assert.Equal(Url, pairing.ConnectionURI);
            Assert.Equal(Environment.MachineName, pairing.MachineInfo.Name);
            // The refresh token in the pairing must be the one the server stored under the
            // machine's name.
            Assert.Equal(Db(db => db.AuthTokens.Single(x => x.Name == Environment.MachineName).RefreshToken), pairing.MachineInfo.RefreshToken);
        }

        [Fact]
        public async Task WorkerRecordsASessionUntilTheServerFinalisesIt()
        {
            RegisterWith(server);
            // 1 MB chunks: each screen's 2.8 MB goes up in three chunks.
            using var settings = Settings(x => x.chunkSizeMB = 1);
            // Four frames of 700,000 bytes give 2,800,000 bytes of media. The same file plays for
            // every screen.
            byte[] recording = TestRecording(700000);
            string file = Path.Combine(Directory.CreateTempSubdirectory("hrec-play-").FullName, "session.mp4");
            File.WriteAllBytes(file, recording);
            // A fresh user name picks out this test's session among those of other tests on the
            // shared server.
            string user = "e2e" + Guid.NewGuid().ToString("N")[..8];

            // Two screens, so the probe waits for two finalised recordings.
            var worker = AgentProcess.StartWorker(new Dictionary<string, string> { ["SR_STUB_FILE"] = file, ["SR_STUB_SCREENS"] = "2", ["SR_STUB_USER"] = user }, out var log);
            try
            {
                List<int> recordings = await Until(() => Db(db =>
                {
                    // The end time tells that the session was finished: the conversion may set the
                    // state of a session it has just read back to an active one (a race on the server).
                    Session session = db.Sessions.FirstOrDefault(x => x.UserName == user && x.EndTime > x.StartTime);
                    var done = db.Recordings.Where(x => session != null && x.SessionID == session.ID && x.ObjectState == RecordingState.Finalised).Select(x => x.ID).ToList();
                    return done.Count == 2 && db.Segments.Any(x => x.SessionID == session.ID && x.ObjectState == SegmentState.Finished) ? done : null;
                }), log);

                using HttpClient client = server.NewClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await AdminToken(client));
                foreach (int id in recordings)
                {
                    Assert.Equal(2, Db(db => db.Recordings.Single(x => x.ID == id).ChunkSequence));
                    // Each download must give back the played file byte for byte.
                    Assert.Equal(recording, await client.GetByteArrayAsync($"/api/Download/{id}"));
                }
            }
            finally
            {
                AgentProcess.Stop(worker);
            }
        }

        [Fact]
        public async Task ARemoteSessionIsNotReportedWhenRemoteRecordingIsOff()
        {
            RegisterWith(server);
            using var settings = Settings(x => x.recordRemoteSessions = false);
            string user = "remote" + Guid.NewGuid().ToString("N")[..8];

            var worker = AgentProcess.StartWorker(new Dictionary<string, string> { ["SR_STUB_USER"] = user, ["SR_STUB_LOCATION"] = "External" }, out var log);
            try
            {
                // The worker has decided once its pipe shows the session, and a recorded one
                // would be reported within the loop's next rounds.
                await Until(() => CmdletTests.Run("Get-HRSessions | % { \"$($_.UserName) $($_.IsRecording)\" }").Output.Any(x => x.ToString() == $"{user} False") ? log : null, log);
                // Two more seconds give a reported session time to reach the database before the
                // check.
                await Task.Delay(2000);
                Assert.False(Db(db => db.Sessions.Any(x => x.UserName == user)));
            }
            finally
            {
                AgentProcess.Stop(worker);
            }
        }

        /// <summary>
        /// Changes the server's settings until disposed; the machine configuration the server
        /// caches for agents is dropped so that they see the change.
        /// </summary>
        private IDisposable Settings(Action<DBServiceSettings> change)
        {
            // Read once so that it can be restored on dispose.
            DBServiceSettings saved = Db(db => new DBConfiguration(db).GetDbConfigSync());
            void Save(DBServiceSettings value)
            {
                Db(db => new DBConfiguration(db).SaveDbConfig(value).Result);
                server.Host.Services.GetRequiredService<IMemoryCache>().Remove("MachineSettings");
            }
            // A JSON round trip makes a separate copy, so the change leaves saved as it was.
            DBServiceSettings changed = JsonConvert.DeserializeObject<DBServiceSettings>(JsonConvert.SerializeObject(saved));
            change(changed);
            Save(changed);
            return new Restore(() => Save(saved));
        }

        private sealed class Restore(Action undo) : IDisposable
        {
            public void Dispose() => undo();
        }

        /// <summary>Registers this machine with the test run's server, trusting its certificate.</summary>
        internal static void RegisterWith(WebApiHost server, bool template = false)
        {
            // -thumbprint makes registration trust the server's self-signed certificate.
            var (exitCode, output) = AgentProcess.Register($"-url=https://localhost:{server.Port}", "-username=admin", $"-password={WebApiHost.AdminPassword}", $"-template={template}", $"-thumbprint={Thumbprint(server)}");
            Assert.True(exitCode == 0, output);
        }

        [Fact]
        public async Task ACloneOfATemplateRegistersItselfUnderItsOwnName()
        {
            RegisterWith(server, template: true);
            // The pairing now names the template. The worker must register the clone under the
            // host name, with a token of its own.
            EditPairing(p => p.MachineInfo.Name = "golden-image");

            SystemPairingData pairing = await WithWorker(p => !p.MachineInfo.IsTemplate && p.Token != null ? p : null);

            Assert.Equal(Environment.MachineName, pairing.MachineInfo.Name);
            Assert.Equal(pairing.MachineInfo.RefreshToken, Db(db => db.AuthTokens.Single(x => x.Name == Environment.MachineName).RefreshToken));
        }

        [Fact]
        public async Task ARenamedHostRenamesItsMachine()
        {
            RegisterWith(server);
            // Machine, tokens and pairing are all renamed to old-name, as if the host had been
            // renamed since registration.
            Db(db =>
            {
                foreach (Machine machine in db.Machines.Where(x => x.Name == Environment.MachineName && !x.IsTemplate))
                {
                    machine.Name = "old-name";
                }
                foreach (TokenObject token in db.AuthTokens.Where(x => x.Name == Environment.MachineName))
                {
                    token.Name = "old-name";
                }
                return db.SaveChanges();
            });
            EditPairing(p => p.MachineInfo.Name = "old-name");

            await WithWorker(p => p.MachineInfo.Name == Environment.MachineName ? p : null);

            // No machine may keep the old name.
            Assert.False(Db(db => db.Machines.Any(x => x.Name == "old-name")));
        }

        private static void EditPairing(Action<SystemPairingData> edit)
        {
            SystemPairingData pairing = JsonConvert.DeserializeObject<SystemPairingData>(File.ReadAllText(AgentProcess.PairingFile));
            edit(pairing);
            File.WriteAllText(AgentProcess.PairingFile, JsonConvert.SerializeObject(pairing));
        }

        /// <summary>Runs the worker until the pairing it saves passes the probe.</summary>
        private static async Task<SystemPairingData> WithWorker(Func<SystemPairingData, SystemPairingData> probe)
        {
            var worker = AgentProcess.StartWorker(null, out var log);
            try
            {
                // Re-reads the pairing file each round, since the worker rewrites it.
                return await Until(() => probe(JsonConvert.DeserializeObject<SystemPairingData>(File.ReadAllText(AgentProcess.PairingFile))), log);
            }
            finally
            {
                AgentProcess.Stop(worker);
            }
        }

        private string Url => $"https://localhost:{server.Port}";

        private T Db<T>(Func<AppDBContext, T> query)
        {
            using var scope = server.Host.Services.CreateScope();
            return query(scope.ServiceProvider.GetRequiredService<AppDBContext>());
        }

        internal static async Task<T> Until<T>(Func<T> probe, StringBuilder log) where T : class
        {
            // 120 rounds 500 ms apart give about a minute, plus probe time, before timing out.
            for (int i = 0; i < 120; i++)
            {
                T result = probe();
                if (result != null)
                {
                    return result;
                }
                await Task.Delay(500);
            }
            // The log is locked because the worker's output handlers may still append to it.
            lock (log) throw new TimeoutException("The agent did not get there:\n" + log);
        }

        internal static async Task<string> AdminToken(HttpClient client)
        {
            var logon = await client.PostAsJsonAsync("/api/Logon", new { username = "admin", password = WebApiHost.AdminPassword });
            // Reads the token field of the logon reply, which is null when the field is missing.
            return JObject.Parse(await logon.Content.ReadAsStringAsync()).Value<string>("token");
        }

        /// <summary>The thumbprint of the certificate the server presents.</summary>
        internal static string Thumbprint(WebApiHost server)
        {
            string thumbprint = null;
            using HttpClient client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => { thumbprint = cert.Thumbprint; return true; } });
            // Wait blocks until the handshake has run the callback.
            client.GetAsync($"https://localhost:{server.Port}/api/CheckOnline").Wait();
            return thumbprint;
        }

        private static byte[] Box(string type, params byte[][] parts)
        {
            // The size field counts the 8-byte header, so a box with one 4-byte part is 12 bytes.
            // type must be 4 ASCII characters.
            byte[] box = new byte[8 + parts.Sum(p => p.Length)];
            BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
            int offset = 8;
            foreach (byte[] part in parts)
            {
                part.CopyTo(box, offset);
                offset += part.Length;
            }
            return box;
        }

        /// <summary>
        /// Big-endian 32-bit values: 1000 gives 00 00 03 E8.
        /// </summary>
        private static byte[] U32(params uint[] values) => values.SelectMany(v => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }).ToArray();

        /// <summary>An MP4 of four one-second frames: ftyp and moov, then mdat.</summary>
        internal static byte[] TestRecording(uint frameSize = 50000)
        {
            // Four equal frames, so mdat holds 4 x frameSize bytes (200,000 by default).
            uint[] sizes = { frameSize, frameSize, frameSize, frameSize };
            // The 78-byte visual sample entry holds width 1280 at offset 24 and height 720 at
            // offset 26.
            byte[] visual = new byte[78];
            BinaryPrimitives.WriteUInt16BigEndian(visual.AsSpan(24), 1280);
            BinaryPrimitives.WriteUInt16BigEndian(visual.AsSpan(26), 720);
            // stts has one entry of 4 samples of 1000 ticks each. stsz has sample size 0, so the 4
            // sizes follow it.
            byte[] stbl = Box("stbl", Box("stsd", new byte[4], U32(1), Box("avc1", visual)),
                Box("stts", new byte[4], U32(1, 4, 1000)),
                Box("stsz", new byte[4], U32(0, 4), U32(sizes)));
            // mvhd has timescale 1000 and duration 4000, i.e. 4 seconds, matching the four frames.
            byte[] moov = Box("moov", Box("mvhd", new byte[4], U32(3_800_000_000, 3_800_000_000, 1000, 4000), new byte[80]), Box("trak", Box("mdia", Box("minf", stbl))));
            byte[] media = new byte[sizes.Sum(x => x)];
            // A fixed seed gives the same media bytes every run.
            new Random(7).NextBytes(media);
            return Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[] { 0, 0, 2, 0 }, Encoding.ASCII.GetBytes("isom")).Concat(moov).Concat(Box("mdat", media)).ToArray();
        }
    }
}
