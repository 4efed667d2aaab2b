using System.IO.Pipes;
using Horizon.Recording.Common.Types;
using Horizon.Recording.Common.Types.PipeMessages;
using Horizon.Recording.xAgent.Common.Helpers;
using Horizon.Recording.xAgent.Common.Runtime;
using Horizon.Recording.xAgent.Common.SessionRecorderAPI;
using Horizon.Recording.xAgent.Common.Tables;
using Horizon.Recording.xAgent.Common.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Horizon.Recording.xAgent.Worker
{
    /// <summary>
    /// The agent's control pipe, which the PowerShell cmdlets use: one JSON PipeRequest line in,
    /// one PipeResponse line out per connection, answered from the worker's own state.
    /// </summary>
    public partial class Worker
    {
        /// <summary>
        /// The cmdlets connect by this name.
        /// </summary>
        public const string PipeName = "HorizonSessionRecordingAgent";

        private async Task ServePipe(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The next instance listens before the connected one is closed, so that a client
                // arriving in between is not refused.
                NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    // Cancellation ends here with OperationCanceledException, which is not logged.
                    await pipe.WaitForConnectionAsync(stoppingToken);
                    // Not awaited, so the next listener is created at once; Serve disposes the
                    // pipe itself.
                    _ = Serve(pipe, stoppingToken);
                }
                catch (Exception ex)
                {
                    // Disposed here only on failure; after a connection Serve owns the pipe.
                    pipe.Dispose();
                    if (!(ex is OperationCanceledException))
                    {
                        Log.Warn("Pipe failed: {0}", ex.Message);
                    }
                }
            }
        }

        private async Task Serve(NamedPipeServerStream pipe, CancellationToken stoppingToken)
        {
            using (pipe)
            {
                try
                {
                    StreamReader reader = new StreamReader(pipe);
                    // AutoFlush sends the reply without closing the stream.
                    StreamWriter writer = new StreamWriter(pipe) { AutoFlush = true };
                    string line = await reader.ReadLineAsync(stoppingToken);
                    PipeResponse response;
                    try
                    {
                        // A bad line or an exception while answering becomes a failure response
                        // instead of a dropped connection.
                        PipeRequest request = JsonConvert.DeserializeObject<PipeRequest>(line);
                        Log.Info("Pipe request: {0} {1}", request.Action, request.SessionID);
                        // Run on the thread pool because Answer blocks on the lock and on network
                        // calls.
                        response = await Task.Run(() => Answer(request));
                    }
                    catch (Exception ex)
                    {
                        response = Failure(ex.Message);
                    }
                    await writer.WriteLineAsync(JsonConvert.SerializeObject(response, Formatting.None));
                }
                catch (Exception ex)
                {
                    Log.Warn("Pipe connection failed: {0}", ex.Message);
                }
            }
        }

        private static PipeResponse Failure(string reason)
        {
            return new PipeResponse() { Result = false, ErrorReason = reason };
        }

        private PipeResponse Answer(PipeRequest request)
        {
            // This is the service loop's lock: a long pass delays the answer, and network calls
            // made here hold up the loop.
            lock (state)
            {
                RecordedSession session;
                switch (request.Action)
                {
                    case RequestType.GetInfo:
                        return new PipeResponse()
                        {
                            Result = true,
                            Details = new Dictionary<string, object>
                            {
                                ["MachineName"] = Environment.MachineName,
                                ["RegisteredName"] = pairing?.MachineInfo?.Name,
                                ["IsTemplate"] = pairing?.MachineInfo?.IsTemplate ?? false,
                                ["ServerURL"] = pairing?.ConnectionURI,
                                ["Connected"] = token != null,
                                ["AgentVersion"] = typeof(Worker).Assembly.GetName().Version.ToString(),
                                ["RecordingDirectory"] = xDirectoryHelpers.RecordingDirectory,
                                ["Sessions"] = sessions.Count,
                                ["RecordingSessions"] = sessions.Values.Count(x => x.Recorded)
                            }
                        };
                    case RequestType.StartHorizonRecording:
                        if (!sessions.TryGetValue(request.SessionID, out session))
                        {
                            return Failure($"No session with id {request.SessionID}");
                        }
                        if (session.Recorded)
                        {
                            return Failure($"Session {request.SessionID} is already being recorded");
                        }
                        if (!SessionRecordingCriteria.ShouldLinuxSessionBeRecorded(session.Info.Broker_GatewayLocation == "External", session.ID, session.Info.Broker_UserName, session.Info.Broker_DomainName, true)
                            || !StartRecording(session))
                        {
                            return Failure($"The recorder did not start recording session {request.SessionID}");
                        }
                        return new PipeResponse() { Result = true };
                    case RequestType.StopHorizonRecording:
                        if (!sessions.TryGetValue(request.SessionID, out session) || !session.Recorded)
                        {
                            return Failure($"Session {request.SessionID} is not being recorded");
                        }
                        session.StopRequested = true;
                        // The segment is ended later by FinishSessions, once the screens' streams
                        // have ended.
                        Helper.SR_StopRecording(session.ID);
                        return new PipeResponse() { Result = true };
                    case RequestType.GetSessions:
                        // -1 selects every session.
                        List<ActiveSessionDetails> list = sessions.Values.Where(x => request.SessionID == -1 || x.ID == request.SessionID)
                            .Select(x => x.Recorded
                                ? TypeConversion.ConvertRecordingSessionDetails(x.ID, x.Details, x.State, x.Info.BlastExtreme_PrimarySession_StartTime)
                                : TypeConversion.ConvertSessionDetails(x.ID, x.Info)).ToList();
                        if (request.SessionID != -1 && list.Count == 0)
                        {
                            return Failure($"No session with id {request.SessionID}");
                        }
                        return new PipeResponse() { Result = true, ActiveSessions = list };
                    case RequestType.GetConnectorStatistics:
                        return new PipeResponse()
                        {
                            Result = true,
                            ConnectorStatistics = new Dictionary<string, object>
                            {
                                ["CallbacksReceived"] = Interlocked.Read(ref callbackCount),
                                ["UpdatesSent"] = updatesSent,
                                ["UpdatesRefused"] = updatesRefused,
                                ["UpdatesFailed"] = updatesFailed,
                                ["ChunksUploaded"] = chunksUploaded,
                                ["BytesUploaded"] = bytesUploaded
                            }
                        };
                    case RequestType.GetQueues:
                        return new PipeResponse()
                        {
                            Result = true,
                            Queues = Enum.GetValues<PendingUpdateType>().ToDictionary(x => x.ToString(), x => (object)sessions.Values.Sum(s => s.Queue.Count(u => u.Type == x)))
                        };
                    case RequestType.TestEndpoints:
                        if (rc == null)
                        {
                            return Failure("This machine is not paired with a recording server");
                        }
                        // CheckOnline runs while the lock is held.
                        return rc.CheckOnline() ? new PipeResponse() { Result = true } : Failure($"The recording server {pairing.ConnectionURI} did not answer");
                    case RequestType.AddThumbprint:
                        // Applied at once, and saved only when a pairing exists.
                        HTTPHelpers.TrustedThumbPrint = (string)request.RequestObject;
                        if (pairing != null)
                        {
                            pairing.ThumbPrint = HTTPHelpers.TrustedThumbPrint;
                            RuntimeObjects.UpdatePairingData(pairing);
                        }
                        return new PipeResponse() { Result = true };
                    case RequestType.GetUntrustedPrints:
                        lock (HTTPHelpers.UnTrustedThumbPrints)
                        {
                            return new PipeResponse() { Result = true, UntrustedThumbPrints = HTTPHelpers.UnTrustedThumbPrints.ToList() };
                        }
                    case RequestType.SetPairing:
                    case RequestType.RepairPairing:
                        // Newtonsoft leaves an object-typed member as a JObject, so it is
                        // converted here.
                        PipePairingRequest pairingRequest = ((JObject)request.RequestObject).ToObject<PipePairingRequest>();
                        if (request.Action == RequestType.RepairPairing)
                        {
                            if (pairing == null)
                            {
                                return Failure("This machine has no pairing to repair");
                            }
                            // A repair keeps the saved server and template flag; only the
                            // credentials come from the request.
                            pairingRequest.RemoteURL = pairing.ConnectionURI;
                            pairingRequest.isTemplate = pairing.MachineInfo.IsTemplate;
                        }
                        return Pair(pairingRequest);
                    case RequestType.GetConfigPath:
                        SystemPairingData saved = RuntimeObjects.GetPairingData();
                        if (saved == null)
                        {
                            return Failure($"No pairing is saved in {RuntimeObjects.PairingDataPath}");
                        }
                        saved.SecureData();
                        return new PipeResponse() { Result = true, PairingData = saved };
                    default:
                        return Failure($"Unknown request {request.Action}");
                }
            }
        }

        /// <summary>
        /// The registration steps of Registration: log on, register this machine and save the
        /// pairing, which the worker then uses.
        /// </summary>
        private PipeResponse Pair(PipePairingRequest request)
        {
            RestConnector connector = new RestConnector(request.RemoteURL);
            string userToken = connector.Logon(new LoginViewModel() { username = request.userName, password = request.password });
            if (userToken == null)
            {
                lock (HTTPHelpers.UnTrustedThumbPrints)
                {
                    // Untrusted thumbprints point to the server's certificate rather than to the
                    // credentials.
                    return Failure(HTTPHelpers.UnTrustedThumbPrints.Count > 0
                        ? string.Format(localize.Strings.ErrUntrusted, string.Join(",", HTTPHelpers.UnTrustedThumbPrints))
                        : localize.Strings.ErrAuthFailed);
                }
            }
            RegisteredMachine machine = connector.RegisterMachineWithServer(request.isTemplate, userToken);
            if (machine == null)
            {
                return Failure(localize.Strings.ErrRegFailure);
            }
            SystemPairingData pairingData = new SystemPairingData() { ConnectionURI = request.RemoteURL, MachineInfo = machine, ThumbPrint = HTTPHelpers.TrustedThumbPrint };
            // Saved before UsePairing clears the token for the new pairing.
            RuntimeObjects.UpdatePairingData(pairingData);
            UsePairing(pairingData);
            // Connecting now saves the pairing with its machine token.
            Connect();
            // Connect's result is ignored: a failed connect is retried by the service loop. An
            // exception from it reaches Serve as a failure, with the registration already saved.
            return new PipeResponse() { Result = true };
        }
    }
}
