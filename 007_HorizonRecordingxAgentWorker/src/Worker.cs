using System.Collections.Concurrent;
using Horizon.Recording.Common.Types;
using Horizon.Recording.xAgent.Common.Helpers;
using Horizon.Recording.xAgent.Common.Runtime;
using Horizon.Recording.xAgent.Common.SessionRecorderAPI;
using Horizon.Recording.xAgent.Common.SessionRecorderAPI.Types;
using Horizon.Recording.xAgent.Common.Tables;
using Horizon.Recording.xAgent.Common.Types;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace Horizon.Recording.xAgent.Worker
{
    /// <summary>
    /// The agent's service: connects with the saved pairing, takes each session the recorder
    /// reports that the recording criteria select, writes its streams to chunk files and sends
    /// sessions, segments, recordings and chunks to the server through per-session queues.
    /// The recorder's callbacks only queue their data; the service loop and the pipe's requests
    /// take turns on the state under one lock.
    /// </summary>
    public partial class Worker : BackgroundService
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The configuration is fetched again once it is older than 10 minutes, even while a copy
        /// is cached.
        /// </summary>
        private static readonly TimeSpan ConfigurationLifetime = TimeSpan.FromMinutes(10);
        /// <summary>
        /// The same 5 second pause applies after a failed connect and before a queued update is
        /// retried.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The recorder's thread fills this without taking the lock, and only the service loop
        /// drains it, under the lock.
        /// </summary>
        private readonly ConcurrentQueue<RecordingCallBackObject> received = new ConcurrentQueue<RecordingCallBackObject>();
        private readonly Dictionary<int, RecordedSession> sessions = new Dictionary<int, RecordedSession>();
        // Held here so that the delegate the recorder calls is not collected.
        private Helper.StreamCallback callback;
        /// <summary>
        /// The recorder's thread increments this with Interlocked, and the pipe reads it with
        /// Interlocked.Read.
        /// </summary>
        private long callbackCount;
        private SystemPairingData pairing;
        private RestConnector rc;
        private MachineToken token;
        /// <summary>
        /// The default value counts as long expired, so the first connect always fetches a
        /// configuration.
        /// </summary>
        private DateTime configurationFetched;
        /// <summary>
        /// The default value lets the first connect attempt run at once.
        /// </summary>
        private DateTime nextConnectAttempt;
        /// <summary>
        /// Guards every field here except the received queue and callbackCount.
        /// </summary>
        private readonly object state = new object();
        private long updatesSent, updatesRefused, updatesFailed, chunksUploaded, bytesUploaded;

        private class PendingUpdate
        {
            public PendingUpdateType Type;
            public string Description;
            public Func<UpdateResponse> Send;
            public Action<UpdateResponse> OnSuccess;
            /// <summary>
            /// The default value makes a new update due at once.
            /// </summary>
            public DateTime NextAttempt;
        }

        private class RecordedScreen
        {
            public uint ScreenID;
            public uint StreamID;
            public SessionRecordingScreenState.State State = SessionRecordingScreenState.State.Pending;
            /// <summary>
            /// Stays -1 until the server answers the Switch update. Queued chunk uploads read it
            /// only when they are sent, after that Switch.
            /// </summary>
            public int RecordingID = -1;
            /// <summary>
            /// Both counters start at 0, and CutChunk advances each by one per chunk.
            /// </summary>
            public int ChunkID;
            public int ChunkSequence;
            /// <summary>
            /// Null until the recorder sends a header. A later header replaces it, and each chunk
            /// keeps the header as it was when the chunk was cut.
            /// </summary>
            public byte[] Header;
            public string RawFile;
            public long RawLength;
            public DateTime ChunkStart;
        }

        private class RecordedSession
        {
            public int ID;
            public BlastSessionInfo Info;
            public SessionDetails Details;
            // Recorded: a segment is open; Reported: the server knows the session.
            public bool Recorded;
            public bool Reported;
            public bool StopRequested;
            public bool FinishQueued;
            public bool LoggedOff;
            public SessionRecordingThreadState.State State = SessionRecordingThreadState.State.Pending;
            /// <summary>
            /// ServerID and SegmentID stay -1 until the server answers. Queued updates read them
            /// when they are sent, so queue order matters.
            /// </summary>
            public int ServerID = -1;
            public int SegmentID = -1;
            public string Directory;
            public Dictionary<uint, RecordedScreen> Screens = new Dictionary<uint, RecordedScreen>();
            /// <summary>
            /// Sent strictly in order: nothing behind the head goes out until the head is sent or
            /// dropped.
            /// </summary>
            public List<PendingUpdate> Queue = new List<PendingUpdate>();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            xDirectoryHelpers.InitRecordingFolder();
            HTTPHelpers.InvalidCertificateHandler();
            SystemPairingData saved = RuntimeObjects.GetPairingData();
            // Without a pairing the loop still runs, but no session is polled or sent until a
            // pairing arrives through the pipe.
            if (saved == null)
            {
                Log.Error("This machine is not registered: run the agent with -register or Set-HRConnection ({0} is missing)", RuntimeObjects.PairingDataPath);
            }
            else
            {
                UsePairing(saved);
            }

            // Runs on the recorder's thread. It only builds and queues an item, without the lock,
            // so the recorder never waits for the service loop.
            callback = (ref SessionRecorderDatav2 data) =>
            {
                RecordingCallBackObject item = new RecordingCallBackObject(data) { ID = Interlocked.Increment(ref callbackCount) };
                received.Enqueue(item);
            };
            // The delegate is stored in the field before it is handed to the recorder, so it stays
            // referenced.
            Helper.SR_Initialize(callback);
            Task pipe = ServePipe(stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Polling runs before draining, so data for new sessions finds them. Draining
                    // runs before chunk cutting and finishing, so the last data lands in a chunk.
                    // Sending runs last, so updates queued in this pass go out at once.
                    lock (state)
                    {
                        // A failed connect only skips polling; data already queued is still
                        // written to chunks.
                        if (pairing != null && TryConnect())
                        {
                            PollSessions();
                        }
                        DrainCallbacks();
                        CutChunksByTime();
                        FinishSessions();
                        // After a 401 the token is null, and queued updates wait until a new token
                        // is obtained.
                        if (token != null)
                        {
                            SendPending();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing step is logged and tried again on the next pass; the service keeps
                    // running.
                    Log.Error("Service loop failed: {0}", ex.ToString());
                }
                try
                {
                    // Passes run every 500 ms; cancellation ends the wait early.
                    await Task.Delay(500, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
            Helper.SR_Shutdown();
            // ServePipe ends its loop once cancellation is requested.
            await pipe;
        }

        private void UsePairing(SystemPairingData saved)
        {
            pairing = saved;
            // Set before the connector is created, so its requests check the server against this
            // thumbprint.
            HTTPHelpers.TrustedThumbPrint = saved.ThumbPrint;
            rc = new RestConnector(saved.ConnectionURI);
            // Cleared so that the next pass obtains a token under the new pairing.
            token = null;
        }

        /// <summary>
        /// Connect, retried after a pause when the server cannot be reached or refuses.
        /// </summary>
        private bool TryConnect()
        {
            if (DateTime.UtcNow < nextConnectAttempt)
            {
                // During the pause the agent counts as connected only while it holds both a token
                // and a configuration, so polling goes on with them.
                return token != null && RuntimeObjects.GetMachineConfiguration() != null;
            }
            try
            {
                if (Connect())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Could not connect to {0}: {1}", pairing.ConnectionURI, ex.Message);
            }
            // Reached both on a false result and on an exception.
            nextConnectAttempt = DateTime.UtcNow + RetryDelay;
            return false;
        }

        /// <summary>
        /// Makes sure there is a valid machine token and a recent machine configuration: a clone of
        /// a template registers itself, a renamed host renames its machine entry, and the agent's
        /// version is reported with each new token.
        /// </summary>
        private bool Connect()
        {
            // Renewed one minute before expiry; Expiry is converted to UTC for the comparison.
            // Example: an expiry of 12:00 UTC is renewed from 11:59 on.
            if (token == null || DateTime.UtcNow > token.Expiry.ToUniversalTime().AddMinutes(-1))
            {
                string host = Environment.MachineName;
                RegisteredMachine machine = pairing.MachineInfo;
                MachineToken newToken;
                // Only a template pairing on a host with another name registers a clone; the name
                // comparison ignores case.
                if (machine.IsTemplate && !string.Equals(machine.Name, host, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Info("Host {0} is a clone of template {1}: registering it", host, machine.Name);
                    SystemPairingData clone = rc.RegisterClone(machine);
                    if (clone == null)
                    {
                        return false;
                    }
                    pairing.MachineInfo = clone.MachineInfo;
                    newToken = clone.Token;
                }
                else
                {
                    newToken = rc.RefreshMachineToken(machine);
                    if (newToken == null)
                    {
                        return false;
                    }
                    // The refresh token just received is the one used for the next renewal.
                    machine.RefreshToken = newToken.RefreshToken;
                }
                // Saved at once: the server has already replaced the refresh token it accepted.
                pairing.Token = newToken;
                RuntimeObjects.UpdatePairingData(pairing);
                rc.MachineToken = newToken.JWT;
                if (!pairing.MachineInfo.IsTemplate && !string.Equals(pairing.MachineInfo.Name, host, StringComparison.OrdinalIgnoreCase))
                {
                    string newName = rc.RenameMachine(new Horizon.Recording.Common.Types.RenameMachine() { Name = machine.Name, NewName = host, RefreshToken = newToken.RefreshToken });
                    Log.Info("Renaming machine {0} to {1}: {2}", machine.Name, host, newName != null);
                    // On failure the token field stays as it was, so the next attempt renews again
                    // with the refresh token just saved.
                    if (newName == null)
                    {
                        return false;
                    }
                    pairing.MachineInfo.Name = newName;
                    RuntimeObjects.UpdatePairingData(pairing);
                }
                // The token is set only after any rename has succeeded.
                token = newToken;
                // Reported once per new token; the result is not checked.
                rc.UpdateMachineVersion(new MachineVersion()
                {
                    machineName = pairing.MachineInfo.Name,
                    RecordingVersion = typeof(Worker).Assembly.GetName().Version.ToString()
                });
            }
            if (RuntimeObjects.GetMachineConfiguration() == null || DateTime.UtcNow - configurationFetched > ConfigurationLifetime)
            {
                MachineConfiguration configuration = rc.GetMachineConfiguration();
                if (configuration == null)
                {
                    // A 401 drops the token so the next pass renews it. An older cached
                    // configuration keeps the agent working meanwhile.
                    TokenRefused();
                    return RuntimeObjects.GetMachineConfiguration() != null;
                }
                RuntimeObjects.SetMachineConfiguration(configuration);
                configurationFetched = DateTime.UtcNow;
            }
            return true;
        }

        private void TokenRefused()
        {
            // Only 401 clears the token; other failures keep it.
            if (rc.LastStatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                token = null;
            }
        }

        /// <summary>
        /// Takes in sessions the recorder reports for the first time, and marks the ones it no
        /// longer reports as logged off.
        /// </summary>
        private void PollSessions()
        {
            // Room for at most 64 session ids per poll.
            int[] ids = new int[64];
            int count = Helper.SR_GetSessions(ids, ids.Length);
            // A negative count is read as no sessions.
            HashSet<int> current = new HashSet<int>(ids.Take(Math.Max(count, 0)));
            foreach (RecordedSession session in sessions.Values.Where(x => !current.Contains(x.ID)))
            {
                session.LoggedOff = true;
            }
            foreach (int id in current.Where(x => !sessions.ContainsKey(x)))
            {
                BlastSessionInfo info = new BlastSessionInfo();
                // A session whose info cannot be read is not added, so it is tried again on the
                // next poll.
                if (Helper.SR_GetSessionInfo(id, info) != 0)
                {
                    continue;
                }
                RecordedSession session = new RecordedSession() { ID = id, Info = info };
                // Added before the criteria check, so sessions that are not selected are still
                // listed and can be started through the pipe.
                sessions[id] = session;
                // Compared exactly, including case.
                bool isExternal = info.Broker_GatewayLocation == "External";
                // The last argument is false here and true for a start asked through the pipe.
                if (SessionRecordingCriteria.ShouldLinuxSessionBeRecorded(isExternal, id, info.Broker_UserName, info.Broker_DomainName, false))
                {
                    StartRecording(session);
                }
            }
        }

        /// <summary>
        /// Reports the session and its first segment, and has the recorder start streaming it.
        /// </summary>
        private bool StartRecording(RecordedSession session)
        {
            // A session is reported once. A restart after a stop only opens a new segment; after
            // an Abort, Reported is false and the session is reported again.
            if (!session.Reported)
            {
                session.Details = TypeConversion.ConvertActiveSessionDetails(session.Info);
                // Any launch type other than "DESKTOP" counts as an application.
                session.Details.SessionType = session.Info.Launch_SessionType == "DESKTOP" ? SessionType.Desktop : SessionType.Application;
                session.Directory = xDirectoryHelpers.GetUserRecordingDirectory(session.Info.Broker_UserName, session.ID);
                Directory.CreateDirectory(session.Directory);
                string rawDetails = JsonConvert.SerializeObject(session.Info);
                Enqueue(session, PendingUpdateType.Session, "Session Discovered",
                    () => rc.UpdateSession(new SessionUpdate() { Type = SessionNotification.Discovered, UpdateTime = session.Details.StartTime, SessionDetails = session.Details, RawDetails = rawDetails }),
                    r => session.ServerID = r.ItemID);
                session.Reported = true;
            }
            // Each start opens a new segment whose screens get new recordings.
            session.Recorded = true;
            // Screens of the previous segment stay referenced by their queued uploads.
            session.Screens.Clear();
            session.State = SessionRecordingThreadState.State.PendingRecording;
            // The segment's start time is taken now. Most other updates take theirs when they are
            // sent.
            DateTime segmentStart = DateTime.UtcNow;
            Enqueue(session, PendingUpdateType.Segment, "Segment Start",
                () => rc.UpdateSegment(new SegmentUpdate() { Type = SegmentNotification.Start, SessionID = session.ServerID, UpdateTime = segmentStart }),
                r => session.SegmentID = r.ItemID);
            if (Helper.SR_StartRecording(session.ID) != 0)
            {
                Log.Error("SessionID: {0} - The recorder did not start recording", session.ID);
                // Failed makes DrainCallbacks drop any data for this session.
                session.State = SessionRecordingThreadState.State.Failed;
                session.Recorded = false;
                return false;
            }
            return true;
        }

        private void Enqueue(RecordedSession session, PendingUpdateType type, string description, Func<UpdateResponse> send, Action<UpdateResponse> onSuccess = null)
        {
            session.Queue.Add(new PendingUpdate() { Type = type, Description = description, Send = send, OnSuccess = onSuccess });
        }

        /// <summary>
        /// Writes the data the recorder delivered to the current chunk of its screen; a stream end
        /// completes the screen's recording once its header is known.
        /// </summary>
        private void DrainCallbacks()
        {
            while (received.TryDequeue(out RecordingCallBackObject item))
            {
                // Data for unknown, unrecorded or failed sessions is dropped.
                if (!sessions.TryGetValue(item.v1.sessionId, out RecordedSession session) || !session.Recorded
                    || session.State == SessionRecordingThreadState.State.Failed)
                {
                    continue;
                }
                if (!session.Screens.TryGetValue(item.v1.screenId, out RecordedScreen screen))
                {
                    // The stream id is taken from the screen's first item only.
                    screen = new RecordedScreen() { ScreenID = item.v1.screenId, StreamID = item.v1.streamId };
                    session.Screens[screen.ScreenID] = screen;
                    Enqueue(session, PendingUpdateType.Recording, $"Recording Switch screen {screen.ScreenID}",
                        () => rc.UpdateRecording(new RecordingUpdate() { Type = RecordingNotification.Switch, SessionID = session.ServerID, SegmentID = session.SegmentID, ScreenID = (int)screen.ScreenID, UpdateTime = DateTime.UtcNow }),
                        r => screen.RecordingID = r.ItemID);
                    NewChunk(session, screen);
                }
                // Data for an ended screen is ignored until a new segment clears Screens.
                if (screen.State == SessionRecordingScreenState.State.Finished || screen.State == SessionRecordingScreenState.State.Failed)
                {
                    continue;
                }
                if (item.v1.op_code == SessionRecorderOpCode.SR_STREAM_DATA)
                {
                    // The header never goes into the raw file; it is written next to each chunk
                    // when the chunk is cut.
                    if (item.v1.dataType == SessionRecorderDataType.SR_DATA_HEADER)
                    {
                        screen.Header = item.Data;
                        // A stream that ended before its header arrived is completed now.
                        if (screen.State == SessionRecordingScreenState.State.AwaitingHeader)
                        {
                            CutChunk(session, screen, true);
                        }
                        continue;
                    }
                    // Append creates the chunk file on the first write.
                    using (FileStream raw = new FileStream(screen.RawFile, FileMode.Append))
                    {
                        raw.Write(item.Data, 0, item.Data.Length);
                    }
                    screen.RawLength += item.Data.Length;
                    // Only data, not a header alone, puts the screen and the session into
                    // Recording.
                    screen.State = SessionRecordingScreenState.State.Recording;
                    session.State = SessionRecordingThreadState.State.Recording;
                    // Example: chunkSizeMB 5 gives 5,242,880 bytes. A missing configuration or 0
                    // turns off cutting by size. The cut follows the write that crosses the limit,
                    // so a chunk can exceed the size by up to one item.
                    long chunkSize = (long)(RuntimeObjects.GetMachineConfiguration()?.chunkSizeMB ?? 0) * 1024 * 1024;
                    if (chunkSize > 0 && screen.RawLength >= chunkSize)
                    {
                        CutChunk(session, screen, false);
                    }
                }
                else
                {
                    // Any op code other than stream data ends the screen.
                    Log.Info("SessionID: {0} - Stream of screen {1} ended with code {2}", session.ID, screen.ScreenID, item.v2.streamEndCode);
                    EndScreen(session, screen);
                }
            }
        }

        private void EndScreen(RecordedSession session, RecordedScreen screen)
        {
            if (screen.Header == null)
            {
                // Completion is deferred until the header arrives.
                screen.State = SessionRecordingScreenState.State.AwaitingHeader;
                return;
            }
            CutChunk(session, screen, true);
        }

        private void NewChunk(RecordedSession session, RecordedScreen screen)
        {
            // The name comes from ChunkID, so each chunk gets its own file. The time limit counts
            // from ChunkStart.
            screen.RawFile = xDirectoryHelpers.GetChunkRecordingFileName(session.Directory, screen.ScreenID, screen.StreamID, screen.ChunkID);
            screen.RawLength = 0;
            screen.ChunkStart = DateTime.UtcNow;
        }

        /// <summary>
        /// Closes the screen's current chunk and queues its upload with the header as it is now;
        /// the last chunk completes the recording.
        /// </summary>
        private void CutChunk(RecordedSession session, RecordedScreen screen, bool last)
        {
            string headerFile = xDirectoryHelpers.GetChunkRecordingHeaderFileName(session.Directory, screen.ScreenID, screen.StreamID, screen.ChunkID);
            // Saving the header now keeps later header changes out of this chunk. A screen without
            // a header gets an empty header file.
            File.WriteAllBytes(headerFile, screen.Header ?? Array.Empty<byte>());
            string rawFile = screen.RawFile;
            // The sequence is fixed now. RecordingID, ServerID and SegmentID are read when the
            // upload is sent.
            int sequence = screen.ChunkSequence++;
            RecordingNotification type = last ? RecordingNotification.RecordingComplete : RecordingNotification.RecordingInProgress;
            Enqueue(session, PendingUpdateType.Recording, $"{type} screen {screen.ScreenID} chunk {sequence}", () =>
            {
                // The files are read on every attempt, so a retry resends the same bytes. They are
                // deleted only after success.
                byte[] header = File.ReadAllBytes(headerFile);
                byte[] rawData = File.ReadAllBytes(rawFile);
                return rc.UploadRecordingData(new RecordingUpdate()
                {
                    Type = type,
                    ID = screen.RecordingID,
                    SessionID = session.ServerID,
                    SegmentID = session.SegmentID,
                    ScreenID = (int)screen.ScreenID,
                    ChunkSequence = sequence,
                    UpdateTime = DateTime.UtcNow,
                    HeaderDataLength = header.Length,
                    RawDataLength = rawData.Length
                }, header, rawData);
            }, r =>
            {
                chunksUploaded++;
                bytesUploaded += new FileInfo(rawFile).Length;
                // Without this setting the files stay in the session's directory.
                if (RuntimeObjects.GetMachineConfiguration()?.deleteFinishedRecordingParts == true)
                {
                    File.Delete(headerFile);
                    File.Delete(rawFile);
                }
            });
            // Advanced before NewChunk, so the next chunk gets new file names.
            screen.ChunkID++;
            if (last)
            {
                screen.State = SessionRecordingScreenState.State.Finished;
            }
            else
            {
                NewChunk(session, screen);
            }
        }

        private void CutChunksByTime()
        {
            // Missing or 0 turns off cutting by time. Example: with 5, a chunk open for 5 minutes
            // is cut on the next pass.
            int minutes = RuntimeObjects.GetMachineConfiguration()?.uploadIntervalMinutes ?? 0;
            foreach (RecordedSession session in sessions.Values.Where(x => x.State == SessionRecordingThreadState.State.Recording))
            {
                // Empty chunks are never cut by time.
                foreach (RecordedScreen screen in session.Screens.Values.Where(x => x.State == SessionRecordingScreenState.State.Recording && x.RawLength > 0))
                {
                    if (minutes > 0 && DateTime.UtcNow - screen.ChunkStart >= TimeSpan.FromMinutes(minutes))
                    {
                        CutChunk(session, screen, false);
                    }
                }
            }
        }

        /// <summary>
        /// A recording that was stopped, or whose session logged off, ends its segment once all its
        /// screens have ended; a logged off session is then finished, and forgotten when its queue
        /// is empty.
        /// </summary>
        private void FinishSessions()
        {
            // Copied to a list because sessions.Remove runs inside the loop.
            foreach (RecordedSession session in sessions.Values.Where(x => x.LoggedOff || x.StopRequested).ToList())
            {
                if (session.Recorded)
                {
                    List<RecordedScreen> open = session.Screens.Values.Where(x => x.State != SessionRecordingScreenState.State.Finished && x.State != SessionRecordingScreenState.State.Failed).ToList();
                    if (session.LoggedOff)
                    {
                        // No header will come after the logoff: what there is gets completed.
                        open.ForEach(x => CutChunk(session, x, true));
                    }
                    // A stopped session that has not logged off waits here until every screen's
                    // stream has ended.
                    if (open.Any(x => x.State != SessionRecordingScreenState.State.Finished))
                    {
                        continue;
                    }
                    // Queued after the final chunk uploads, so the server receives them first.
                    Enqueue(session, PendingUpdateType.Segment, "Segment End",
                        () => rc.UpdateSegment(new SegmentUpdate() { Type = SegmentNotification.End, ID = session.SegmentID, SessionID = session.ServerID, UpdateTime = DateTime.UtcNow }));
                    session.Recorded = false;
                    session.StopRequested = false;
                    session.State = session.LoggedOff ? SessionRecordingThreadState.State.PendingFinished : SessionRecordingThreadState.State.Finished;
                }
                if (!session.LoggedOff)
                {
                    continue;
                }
                // Finished is sent only for a reported session, and only once.
                if (session.Reported && !session.FinishQueued)
                {
                    Enqueue(session, PendingUpdateType.Session, "Session Finished",
                        () => rc.UpdateSession(new SessionUpdate() { Type = SessionNotification.Finished, ID = session.ServerID, UpdateTime = DateTime.UtcNow }));
                    session.FinishQueued = true;
                }
                // Removed only once the queue is empty, so pending updates still go out. An Abort
                // clears the queue and allows removal at once.
                if (session.Queue.Count == 0)
                {
                    Log.Info("SessionID: {0} - Finished", session.ID);
                    sessions.Remove(session.ID);
                }
            }
        }

        /// <summary>
        /// Sends each session's queued updates in order. A refused update is retried later, skipped
        /// or ends the session's recording, as its FailureResolution says.
        /// </summary>
        private void SendPending()
        {
            foreach (RecordedSession session in sessions.Values)
            {
                // Only the head is tried. Stopping at a failure keeps the order Discovered,
                // Segment Start, Switch, chunks.
                while (session.Queue.Count > 0 && session.Queue[0].NextAttempt <= DateTime.UtcNow)
                {
                    PendingUpdate update = session.Queue[0];
                    UpdateResponse response;
                    try
                    {
                        response = update.Send();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions count as failures and are retried after 5 seconds.
                        updatesFailed++;
                        Log.Warn("SessionID: {0} - {1} not sent: {2}", session.ID, update.Description, ex.Message);
                        update.NextAttempt = DateTime.UtcNow + RetryDelay;
                        break;
                    }
                    if (response == null)
                    {
                        updatesFailed++;
                        TokenRefused();
                        update.NextAttempt = DateTime.UtcNow + RetryDelay;
                        break;
                    }
                    if (response.Result)
                    {
                        updatesSent++;
                        // OnSuccess runs before the next item is sent, so the ids it sets are in
                        // place for later updates.
                        update.OnSuccess?.Invoke(response);
                        session.Queue.RemoveAt(0);
                        continue;
                    }
                    updatesRefused++;
                    Log.Warn("SessionID: {0} - {1} ({2} update) refused: {3}", session.ID, update.Description, update.Type, response.FailureResolution);
                    if (response.FailureResolution == FailureResolution.None)
                    {
                        // None retries this same update later.
                        update.NextAttempt = DateTime.UtcNow + RetryDelay;
                        break;
                    }
                    if (response.FailureResolution == FailureResolution.Abort || response.FailureResolution == FailureResolution.DrainQueue)
                    {
                        session.Queue.Clear();
                        session.State = SessionRecordingThreadState.State.Failed;
                        session.Recorded = false;
                        // Reported is cleared so that a later start reports the session again.
                        session.Reported = false;
                        Helper.SR_StopRecording(session.ID);
                        break;
                    }
                    // Continue, Complete, InvalidData: the update is given up and the rest goes on.
                    session.Queue.RemoveAt(0);
                }
            }
        }
    }
}
