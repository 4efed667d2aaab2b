using Horizon.Recording.Common;
using Horizon.Recording.Common.Types;
using Horizon.Recording.Common.Types.PipeMessages;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Pipes;
using System.Management.Automation;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Horizon.Recording.PowerShell
{
    /// <summary>
    /// Holds the cmdlets. Each nested class is one cmdlet that sends a single PipeRequest to the
    /// agent and turns the reply into output or an exception.
    /// </summary>
    public class HorizonSessionRecordingCmdlet
    {
        /// <summary>
        /// Sends one request to the agent on the given machine and returns its parsed reply.
        /// Connection failures surface as exceptions from here. A reply with Result false does not;
        /// callers must check it.
        /// </summary>
        private static PipeResponse SendToNamedPipe(string MachineName, PipeRequest Request, Cmdlet cmdlet)
        {
            // A null or empty name becomes ".", the local machine, so every cmdlet targets the
            // local agent when ComputerName is left out.
            if (string.IsNullOrEmpty(MachineName))
            {
                MachineName = ".";
            }
            cmdlet.WriteVerbose(string.Format("Attempting to connect to : {0}", MachineName));
            // Identification lets the agent learn who is calling but not act as that user. The
            // pipe name must match the one the agent listens on.
            using (var clientStream = new NamedPipeClientStream(MachineName, "HorizonSessionRecordingAgent", PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification))
            {
                // Gives up after 5000 ms (5 seconds) with a TimeoutException instead of waiting
                // indefinitely when the agent is not listening or the machine is unreachable.
                clientStream.Connect(5000);
                // AutoFlush sends the request as soon as WriteLine returns. Without it the text
                // could stay buffered while ReadLine waits for a reply.
                var sw = new StreamWriter(clientStream) { AutoFlush = true };
                var sr = new StreamReader(clientStream);
                // Formatting.None keeps the JSON on one line. The exchange is one line each way,
                // so indented JSON would contain newlines and break that framing.
                var ClientMessage = JsonConvert.SerializeObject(Request, Formatting.None);
                cmdlet.WriteVerbose(string.Format("Sending: {0}", Request.Action));
                sw.WriteLine(ClientMessage);
                cmdlet.WriteVerbose("Awaiting Response");
                // Blocks until the agent writes a full line or closes the pipe.
                var Response = sr.ReadLine();
                cmdlet.WriteVerbose(string.Format("Response was: {0}", Response));
                // Windows only: elsewhere it throws after the exchange has already happened.
                if (OperatingSystem.IsWindows()) clientStream.WaitForPipeDrain();
                clientStream.Dispose();
                return JsonConvert.DeserializeObject<PipeResponse>(Response);
            }
        }

        /// <summary>
        /// Turns a reply with Result false into an exception carrying the agent's ErrorReason. A
        /// successful reply passes through without effect.
        /// </summary>
        private static void HandleResponse(PipeResponse response)
        {
            if(!response.Result)
            {
                throw new Exception(response.ErrorReason);
            }
        }

        [Cmdlet(VerbsCommon.Get, "HRMachineInfo")]
        [OutputType(typeof(PipeResponse))]
        public class GetHRInfoCmdLet : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("Machine", "Computer", "Device", "Agent")]
            public string ComputerName;

            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                WriteVerbose("attempting to reach " + ComputerName);
                // Same success check as HandleResponse, written inline. Details is emitted as one
                // object.
                var Result = SendToNamedPipe(ComputerName, new PipeRequest() { Action = RequestType.GetInfo }, this);
                if (Result.Result)
                {
                    WriteObject(Result.Details);
                }
                else
                {
                    throw new Exception(Result.ErrorReason);
                }
            }
        }

        [Cmdlet(VerbsLifecycle.Start, "HRSessionRecording")]
        [OutputType(typeof(PipeResponse))]
        public class StartHRSessionRecordingCmdLet : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("MachineName", "Computer", "Device", "Agent")]
            public string ComputerName;
            [Parameter(Position = 1, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("id", "session")]
            public int SessionID { get; set; }

            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                WriteVerbose("attempting to reach " + ComputerName);
                var Result = SendToNamedPipe(ComputerName, new PipeRequest() { Action = RequestType.StartHorizonRecording, SessionID = this.SessionID }, this);
                if (!Result.Result)
                {
                    throw new Exception(Result.ErrorReason);
                }
            }
        }

        [Cmdlet(VerbsLifecycle.Stop, "HRSessionRecording")]
        [OutputType(typeof(PipeResponse))]
        public class StopHRSessionRecordingCmdLet : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("MachineName", "Computer", "Device", "Agent")]
            public string ComputerName;
            [Parameter(Position = 1, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("id", "session")]
            public int SessionID { get; set; }

            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                WriteVerbose("attempting to reach " + ComputerName);
                var Result = SendToNamedPipe(ComputerName, new PipeRequest() { Action = RequestType.StopHorizonRecording, SessionID = this.SessionID }, this);
                if (!Result.Result)
                {
                    throw new Exception(Result.ErrorReason);
                }
            }
        }

        [Cmdlet(VerbsCommon.Get, "HRSessions")]
        [OutputType(typeof(PipeResponse))]
        public class GetHRSessions : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("MachineName", "Computer", "Device", "Agent")]
            public string ComputerName;
            [Parameter(Position = 1, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("id", "session")]
            public int SessionID = -1;

            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                WriteVerbose("attempting to reach " + ComputerName);
                var Result = SendToNamedPipe(ComputerName, new PipeRequest() { Action = RequestType.GetSessions, SessionID = this.SessionID }, this);
                if (!Result.Result)
                {
                    throw new Exception(Result.ErrorReason);
                }
                // Passing true enumerates the collection, so each session goes down the pipeline
                // as its own object.
                WriteObject(Result.ActiveSessions, true);
            }
        }

        [Cmdlet(VerbsCommon.Get, "HRStatistics")]
        [OutputType(typeof(PipeResponse))]
        public class GetHRStatistics : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("MachineName", "Computer", "Device", "Agent")]
            public string ComputerName;

            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                WriteVerbose("attempting to reach " + ComputerName);
                var Result = SendToNamedPipe(ComputerName, new PipeRequest() { Action = RequestType.GetConnectorStatistics }, this);
                if (!Result.Result)
                {
                    throw new Exception(Result.ErrorReason);
                }
                // Written as a single object, not enumerated.
                WriteObject(Result.ConnectorStatistics);
            }
        }

        [Cmdlet(VerbsCommon.Get, "HRQueues")]
        [OutputType(typeof(PipeResponse))]
        public class GetHRQueues : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("MachineName", "Computer", "Device", "Agent")]
            public string ComputerName;

            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                WriteVerbose("attempting to reach " + ComputerName);
                var Result = SendToNamedPipe(ComputerName, new PipeRequest() { Action = RequestType.GetQueues }, this);
                HandleResponse(Result);
                WriteObject(Result.Queues);
            }
        }

        [Cmdlet(VerbsDiagnostic.Test, "HRConnectivity")]
        [OutputType(typeof(PipeResponse))]
        public class TestHRConnectivity : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("MachineName", "Computer", "Device", "Agent")]
            public string ComputerName;

            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                var Result = SendToNamedPipe(ComputerName, new PipeRequest() { Action = RequestType.TestEndpoints }, this);
                // Nothing is written on success. The cmdlet reports only through an exception.
                HandleResponse(Result);
            }
        }

        [Cmdlet(VerbsCommon.Add, "HRTrustedThumbPrint")]
        [OutputType(typeof(PipeResponse))]
        public class AddHRTrustedThumbPrint : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("MachineName", "Computer", "Device", "Agent")]
            public string ComputerName;
            [Parameter(Position = 1, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            public string ThumbPrint;
            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                // Only uppercase hex matches, so a lowercase thumbprint gets the warning. A
                // mismatch warns and returns without throwing: nothing is sent, and piped input
                // carries on with the next record.
                if (!Regex.IsMatch(ThumbPrint, "[0-9A-F]{40}"))
                {
                    WriteWarning("Thumbprint is not in the correct format");
                    return;
                }
                var Result = SendToNamedPipe(ComputerName, new PipeRequest() { Action = RequestType.AddThumbprint, RequestObject = ThumbPrint }, this);
                HandleResponse(Result);
            }
        }

        [Cmdlet(VerbsCommon.Get, "HRUnTrustedThumbPrints")]
        [OutputType(typeof(PipeResponse))]
        public class GetHRUnTrustedThumbPrints : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("MachineName", "Computer", "Device", "Agent")]
            public string ComputerName;

            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                var Result = SendToNamedPipe(ComputerName, new PipeRequest() { Action = RequestType.GetUntrustedPrints }, this);
                HandleResponse(Result);
                WriteObject(Result.UntrustedThumbPrints, true);
            }
        }

        [Cmdlet(VerbsCommon.Set, "HRConnection")]
        [OutputType(typeof(PipeResponse))]
        public class SetHRConnection : Cmdlet
        {
            /// <summary>
            /// This parameter has no Position, so the machine must be passed by name. The first
            /// positional argument binds to RemoteURL.
            /// </summary>
            [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("MachineName", "Computer", "Device", "Agent")]
            public string ComputerName;
            [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            public string RemoteURL;
            [Parameter(Position = 1, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            public System.Management.Automation.PSCredential Credential { get; set; }
            [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            public System.Management.Automation.SwitchParameter IsTemplate { get; set; }

            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                // GetNetworkCredential yields the password as a plain string, which is the form
                // PipePairingRequest carries it in.
                var Request = new PipeRequest() { Action = RequestType.SetPairing, RequestObject = new PipePairingRequest() { RemoteURL = RemoteURL, isTemplate = IsTemplate.IsPresent, userName = Credential.GetNetworkCredential().UserName, password = Credential.GetNetworkCredential().Password } };
                var Result = SendToNamedPipe(ComputerName, Request, this);
                // The warning only appears on success. On failure HandleResponse below throws
                // instead, so the warning never comes before an error.
                if (Result.Result)
                {
                    WriteWarning("The service will need to be restarted to reflect the new pairing data");
                }
                HandleResponse(Result);
            }
        }

        [Cmdlet(VerbsDiagnostic.Repair, "HRConnection")]
        [OutputType(typeof(PipeResponse))]
        public class RepairHRConnection : Cmdlet
        {
            [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("MachineName", "Computer", "Device", "Agent")]
            public string ComputerName;
            [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            public System.Management.Automation.PSCredential Credential { get; set; }

            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                // Only the credential is sent. RemoteURL and isTemplate are left at their defaults
                // for a repair.
                var Request = new PipeRequest() { Action = RequestType.RepairPairing, RequestObject = new PipePairingRequest() { userName = Credential.GetNetworkCredential().UserName, password = Credential.GetNetworkCredential().Password } };
                var Result = SendToNamedPipe(ComputerName, Request, this);
                if (Result.Result)
                {
                    WriteWarning("The service will need to be restarted to reflect the new pairing data");
                }
                HandleResponse(Result);
            }
        }

        [Cmdlet(VerbsCommon.Get, "HRConnection")]
        [OutputType(typeof(PipeResponse))]
        public class GetHRConnection : Cmdlet
        {
            [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
            [Alias("MachineName", "Computer", "Device", "Agent")]
            public string ComputerName;

            protected override void BeginProcessing() => base.BeginProcessing();

            protected override void ProcessRecord()
            {
                var Result = SendToNamedPipe(ComputerName, new PipeRequest() { Action = RequestType.GetConfigPath }, this);
                HandleResponse(Result);
                // The cast throws if the agent returns pairing data of any other type.
                var PairingData = (SystemPairingData)Result.PairingData;
                // Expiry is converted to the caller's local time before the data is written out.
                PairingData.Token.Expiry = PairingData.Token.Expiry.ToLocalTime();
                WriteObject(Result.PairingData, true);
            }
        }
    }
}
