// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController),
// whose calls throw off Windows. Compiled into Horizon.Recording.Common only when not building on
// Windows. Only what the server calls: the service is this program itself, so Start runs it once
// more with the arguments it was started with (the server's restart on exit).
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public void Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            var startInfo = new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = false };
            // Under the dotnet host the first argument is the program's dll, which must be passed on.
            bool hosted = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet";
            for (int i = hosted ? 0 : 1; i < args.Length; i++)
            {
                startInfo.ArgumentList.Add(args[i]);
            }
            Process.Start(startInfo)?.Dispose();
        }

        public void Dispose()
        {
        }
    }
}
