using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation;
using System.Text;
using System.Text.RegularExpressions;
using Horizon.Recording.Common.Types;
using Horizon.Recording.Tests.WebAPI;
using Newtonsoft.Json;
using Xunit;
using PS = System.Management.Automation.PowerShell;

namespace Horizon.Recording.Tests.Agent
{
    /// <summary>
    /// The cmdlets of 001 inside PowerShell, against the worker with the recorder stand-in. In the
    /// server's collection, as only one agent can serve the pipe at a time.
    /// </summary>
    [Collection("WebAPI server")]
    public class CmdletTests
    {
        private readonly WebApiHost server;

        public CmdletTests(WebApiHost server)
        {
            this.server = server;
        }

        /// <summary>Runs a script in PowerShell with the module imported as a user would.</summary>
        internal static (Collection<PSObject> Output, PS Shell) Run(string script)
        {
            PS shell = PS.Create();
            // The DLL is loaded by full path from the test output directory, so the cmdlets are
            // the ones built with these tests.
            shell.AddScript($"Import-Module '{Path.Combine(AppContext.BaseDirectory, "Horizon.Recording.PowerShell.dll")}'; {script}");
            // The shell is returned with the output so callers can read its Error and Warning
            // streams, where the cmdlet failures these tests check are found.
            return (shell.Invoke(), shell);
        }

        private static string Text(string script)
        {
            var (output, shell) = Run(script);
            // Any error record fails the test, and the records themselves become the failure
            // message.
            Assert.True(shell.Streams.Error.Count == 0, string.Join("\n", shell.Streams.Error));
            return string.Join("\n", output.Select(x => x?.ToString()));
        }

        /// <summary>
        /// Runs the script again on each attempt. An attempt counts only if it wrote no error and
        /// done accepts its joined output.
        /// </summary>
        private static async Task<string> Until(string script, Func<string, bool> done, StringBuilder log)
        {
            return await AgentServerTests.Until(() =>
            {
                var (output, shell) = Run(script);
                string text = string.Join("\n", output.Select(x => x?.ToString()));
                // Null tells Until that this attempt did not yet give the wanted result.
                return shell.Streams.Error.Count == 0 && done(text) ? text : null;
            }, log);
        }

        /// <summary>
        /// Each worker gets its own temporary directory with a 163840-byte test recording. Its path
        /// and the stub delay, in milliseconds and as text, reach the worker through environment
        /// variables.
        /// </summary>
        private Process StartWorker(out StringBuilder log, string delayMs = "0")
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory("hrec-play-").FullName, "session.mp4");
            File.WriteAllBytes(file, AgentServerTests.TestRecording(163840));
            return AgentProcess.StartWorker(new Dictionary<string, string> { ["SR_STUB_FILE"] = file, ["SR_STUB_DELAY_MS"] = delayMs }, out log);
        }

        [Fact]
        public void WithNoAgentListeningACmdletTimesOut()
        {
            // No worker is started here, so nothing answers on the pipe and the cmdlet ends in a
            // TimeoutException error record.
            var (_, shell) = Run("Get-HRMachineInfo");

            Assert.Contains(shell.Streams.Error, e => e.Exception is TimeoutException);
        }

        [Fact]
        public async Task SessionsAreListedAndTheirRecordingStoppedAndStartedByHand()
        {
            AgentServerTests.RegisterWith(server);
            Process worker = StartWorker(out var log, "1000");
            try
            {
                await Until("Get-HRSessions | % { \"$($_.SessionID) $($_.IsRecording) $($_.ThreadState)\" }", x => x == "1 True Recording", log);

                Text("Stop-HRSessionRecording . 1");
                // The stop is polled for, while the start below is checked at once.
                await Until("(Get-HRSessions . 1).IsRecording", x => x == "False", log);
                Text("Start-HRSessionRecording . 1");
                Assert.Equal("True", Text("(Get-HRSessions . 1).IsRecording"));
                // A second start on a session that is already recording writes exactly one error,
                // with this text.
                Assert.Contains("is already being recorded", Assert.Single(Run("Start-HRSessionRecording . 1").Shell.Streams.Error).Exception.Message);
            }
            finally
            {
                AgentProcess.Stop(worker);
            }
        }

        [Fact]
        public async Task MachineInfoStatisticsQueuesAndConnectivity()
        {
            AgentServerTests.RegisterWith(server);
            Process worker = StartWorker(out var log);
            try
            {
                // \b keeps a count such as 10 or 11 from matching 1.
                await Until("Get-HRStatistics | Out-String", x => Regex.IsMatch(x, @"ChunksUploaded\s+1\b"), log);
                Assert.Matches($@"MachineName\s+{Regex.Escape(Environment.MachineName)}", Text("Get-HRMachineInfo | Out-String"));
                Assert.Matches(@"Recording\s+0\b", Text("Get-HRQueues | Out-String"));
                // Text fails on any error record, so this asserts the connectivity check passed.
                Text("Test-HRConnectivity");
            }
            finally
            {
                AgentProcess.Stop(worker);
            }
        }

        [Fact]
        public async Task ARefusedServerCertificateIsListedAndTrustedByItsThumbprint()
        {
            AgentServerTests.RegisterWith(server);
            SystemPairingData pairing = JsonConvert.DeserializeObject<SystemPairingData>(File.ReadAllText(AgentProcess.PairingFile));
            // With the stored thumbprint cleared, the agent refuses the server's certificate and
            // lists it as untrusted.
            pairing.ThumbPrint = "";
            File.WriteAllText(AgentProcess.PairingFile, JsonConvert.SerializeObject(pairing));
            string thumbprint = AgentServerTests.Thumbprint(server);
            Process worker = StartWorker(out var log);
            try
            {
                await Until("Get-HRUnTrustedThumbPrints", x => x == thumbprint, log);
                // While the certificate is still untrusted, the connectivity check writes exactly
                // one error.
                Assert.Single(Run("Test-HRConnectivity").Shell.Streams.Error);

                var (_, shell) = Run("Add-HRTrustedThumbPrint -ThumbPrint abc");
                // A malformed thumbprint gives a warning, not an error.
                Assert.Equal("Thumbprint is not in the correct format", Assert.Single(shell.Streams.Warning).Message);
                Text($"Add-HRTrustedThumbPrint -ThumbPrint {thumbprint}");
                Text("Test-HRConnectivity");
            }
            finally
            {
                AgentProcess.Stop(worker);
            }
        }

        [Fact]
        public void AnUnpairedAgentIsPairedAndRepairedFromPowerShell()
        {
            // Without a pairing file the worker starts unpaired.
            File.Delete(AgentProcess.PairingFile);
            string url = $"https://localhost:{server.Port}";
            Process worker = StartWorker(out var log);
            try
            {
                // The credential is built inside PowerShell, because the cmdlets run from script
                // text.
                string credential = $"(New-Object PSCredential 'admin', (ConvertTo-SecureString '{WebApiHost.AdminPassword}' -AsPlainText -Force))";
                Text($"Add-HRTrustedThumbPrint -ThumbPrint {AgentServerTests.Thumbprint(server)}");
                var (_, shell) = Run($"Set-HRConnection -RemoteURL {url} -Credential {credential}");
                Assert.True(shell.Streams.Error.Count == 0, string.Join("\n", shell.Streams.Error));
                // Pairing succeeds but warns that a restart is needed.
                Assert.Contains("restarted", Assert.Single(shell.Streams.Warning).Message);

                SystemPairingData saved = JsonConvert.DeserializeObject<SystemPairingData>(File.ReadAllText(AgentProcess.PairingFile));
                Assert.Equal(url, saved.ConnectionURI);
                Assert.Equal($"{url} Local", Text("Get-HRConnection | % { \"$($_.ConnectionURI) $($_.Token.Expiry.Kind)\" }"));

                Text($"Repair-HRConnection -Credential {credential}");
                // A repair has to write a new refresh token to the pairing file.
                Assert.NotEqual(saved.MachineInfo.RefreshToken, JsonConvert.DeserializeObject<SystemPairingData>(File.ReadAllText(AgentProcess.PairingFile)).MachineInfo.RefreshToken);
            }
            finally
            {
                AgentProcess.Stop(worker);
            }
        }
    }
}
