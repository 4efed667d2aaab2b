using Xunit;
using System.Diagnostics;

namespace Horizon.Recording.Tests.Agent
{
    /// <summary>
    /// Starts the Linux agent (007) as its own process, the way it is run, with the recorder
    /// stand-in that its build compiles into stubs/SessionRecorder/bin.
    /// </summary>
    internal static class AgentProcess
    {
        public static string WorkerDll => Path.Combine(AppContext.BaseDirectory, "Horizon.Recording.xAgent.Worker.dll");

        public static string PairingFile => Path.Combine(AppContext.BaseDirectory, "PairingData.json");

        public static string RecorderFolder
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "HorizonRecording.sln")))
                {
                    dir = dir.Parent;
                }
                return Path.Combine(dir.FullName, "stubs", "SessionRecorder", "bin");
            }
        }

        public static ProcessStartInfo StartInfo(string workingDirectory, IDictionary<string, string> environment, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
            info.ArgumentList.Add(WorkerDll);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["LD_LIBRARY_PATH"] = RecorderFolder;
            foreach (var pair in environment ?? new Dictionary<string, string>())
            {
                info.Environment[pair.Key] = pair.Value;
            }
            return info;
        }

        /// <summary>
        /// Starts the worker in a folder of its own, with the recorder stand-in shaped by the
        /// SR_STUB_ variables; what it logs is kept in Log.
        /// </summary>
        public static Process StartWorker(IDictionary<string, string> environment, out System.Text.StringBuilder log)
        {
            string folder = Directory.CreateTempSubdirectory("hrec-agent-").FullName;
            Process process = Process.Start(StartInfo(folder, environment));
            System.Text.StringBuilder output = new System.Text.StringBuilder();
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            log = output;
            return process;
        }

        public static void Stop(Process worker)
        {
            if (!worker.HasExited)
            {
                worker.Kill(true);
                worker.WaitForExit();
            }
            Directory.Delete(worker.StartInfo.WorkingDirectory, true);
            worker.Dispose();
        }

        /// <summary>Runs registration to its end; returns the exit code and what it printed.</summary>
        public static (int ExitCode, string Output) Register(params string[] args)
        {
            using Process process = Process.Start(StartInfo(AppContext.BaseDirectory, null, args.Prepend("-register").ToArray()));
            process.StandardInput.Close();
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000), "registration did not end");
            return (process.ExitCode, output.Result);
        }
    }
}
