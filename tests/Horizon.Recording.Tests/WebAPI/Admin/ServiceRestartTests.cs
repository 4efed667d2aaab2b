using System.Diagnostics;
using System.Text;
using Horizon.Recording.Common.Bootstrap;
using Newtonsoft.Json.Linq;
using Xunit;
using static Horizon.Recording.Tests.WebAPI.Admin.AdminApi;

namespace Horizon.Recording.Tests.WebAPI.Admin
{
    /// <summary>
    /// The restart that Setup schedules, with the server as its own program: ServiceRestartJob
    /// stops it and, on exit, the service-control stand-in starts it again on the saved settings.
    /// </summary>
    [Collection("Server process")]
    public class ServiceRestartTests
    {
        /// <summary>
        /// MainModule throws for a process that has exited or can't be read; such a process counts
        /// as outside. The trailing "/" keeps a sibling folder with the same prefix from matching.
        /// </summary>
        private static bool InFolder(Process process, string folder)
        {
            try
            {
                return process.MainModule?.FileName.StartsWith(folder + "/") == true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }

        [Fact]
        public void PortChangeRestartsTheServerOnTheNewPort()
        {
            using var server = new ServerProcess();
            // A first run writes the settings file that is edited next.
            server.Run("--?");
            var settings = JObject.Parse(File.ReadAllText(server.SettingsFile));
            int port = WebApiHost.FreePort(), newPort = WebApiHost.FreePort();
            settings["AgentPort"] = port;
            File.WriteAllText(server.SettingsFile, settings.ToString());
            string bootstrap = Path.Combine(server.Folder, "ProductData", "bootstrap.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(bootstrap));
            // The bootstrap file holds the local passwords, so the "admin" logon below works.
            var payload = new BootstrapLocalCredentialsPayload { CreatedUtc = DateTime.UtcNow, AdministratorPassword = WebApiHost.AdminPassword, ViewerPassword = WebApiHost.ViewerPassword };
            DpapiProtectedFile.Write(bootstrap, Encoding.UTF8.GetBytes(BootstrapPayloadJson.Serialize(payload)));

            try
            {
                server.WhileRunning(port, client =>
                {
                    string admin = Token(client, "admin", WebApiHost.AdminPassword).Result;
                    string folder = (string)SendJson(client, HttpMethod.Get, "api/Settings", admin).Result["recordingFolder"];
                    var setup = SendJson(client, HttpMethod.Post, "api/Setup", admin, new { StorageLocation = folder, PortSettings = new { AgentPort = newPort, Acknowledge = true } }).Result;
                    // A port change has to report that a restart is needed.
                    Assert.True((bool)setup["requiresRestart"], setup.ToString());

                    // Accepts any server certificate on the new port.
                    using var moved = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { BaseAddress = new Uri($"https://localhost:{newPort}") };
                    // Polls up to 121 times at 500 ms, about a minute. After i reaches 120 the
                    // error propagates. A wrong machine name is not an AggregateException, so it
                    // fails at once.
                    for (int i = 0; ; i++)
                    {
                        try
                        {
                            Assert.Equal(Environment.MachineName, moved.GetStringAsync("api/CheckOnline").Result);
                            break;
                        }
                        catch (AggregateException) when (i < 120)
                        {
                            Thread.Sleep(500);
                        }
                    }
                }, "--console");
            }
            finally
            {
                // The restarted server is a process of its own, started by the one the test started.
                foreach (var process in Process.GetProcesses().Where(p => InFolder(p, server.Folder)))
                {
                    // Kill(true) takes the whole process tree down.
                    process.Kill(true);
                    process.WaitForExit();
                }
            }
        }
    }
}
