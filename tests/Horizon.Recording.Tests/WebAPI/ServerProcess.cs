using System.Diagnostics;

namespace Horizon.Recording.Tests.WebAPI;

/// <summary>
/// The recording server as a program of its own: a temp install folder that links the built
/// server files, with a copy of its launcher so that the program's folder (where it keeps its
/// settings file, database and keys) is that temp folder.
/// </summary>
public sealed class ServerProcess : IDisposable
{
    private const string Launcher = "Horizon.Recording.WebAPI";
    // The launcher runs under a name of this install's own, so that the options that refuse to
    // run beside another instance of the program do not see a server that runs elsewhere on this
    // machine.
    private string TestLauncher => "hrec-" + Path.GetFileName(Folder).Split('-')[^1];

    public string Folder { get; } = Directory.CreateTempSubdirectory("hrec-install-").FullName;

    public ServerProcess()
    {
        foreach (string path in Directory.EnumerateFileSystemEntries(AppContext.BaseDirectory))
        {
            string name = Path.GetFileName(path);
            string target = Path.Combine(Folder, name);
            // The host takes the program's folder from the real path of the launcher and the dll,
            // so those two are copied; what a run writes there is left out.
            if (name == Launcher)
            {
                File.Copy(path, Path.Combine(Folder, TestLauncher));
            }
            else if (name == Launcher + ".dll")
            {
                File.Copy(path, target);
            }
            else if (!name.EndsWith(".JSON") && !name.EndsWith(".db") && name != "logs" && name != "ProductData")
            {
                File.CreateSymbolicLink(target, path);
            }
        }
    }

    public string SettingsFile => Path.Combine(Folder, "ServiceSettings.JSON");

    public Process Start(params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(Folder, TestLauncher))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Folder
        };
        info.Environment["TMPDIR"] = Folder + "/";
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        return Process.Start(info);
    }

    /// <summary>Runs the program to its end and returns its exit code and console output.</summary>
    public (int Code, string Output) Run(params string[] args)
    {
        using Process process = Start(args);
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>
    /// For an option after which the program goes on to host the server: reads its output up to
    /// the given text, then stops it.
    /// </summary>
    public string RunUntil(string text, params string[] args)
    {
        using Process process = Start(args);
        var output = new System.Text.StringBuilder();
        try
        {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                output.AppendLine(line);
                if (line.Contains(text))
                {
                    break;
                }
            }
            return output.ToString();
        }
        finally
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Starts the server, waits until it answers on HTTPS, hands a client for it to the action,
    /// then stops it.
    /// </summary>
    public void WhileRunning(int port, Action<HttpClient> action, params string[] args)
    {
        using Process process = Start(args);
        var output = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        {
            BaseAddress = new Uri($"https://localhost:{port}")
        };
        try
        {
            for (int i = 0; !IsOnline(client); i++)
            {
                if (process.HasExited || i == 120)
                {
                    lock (output) throw new InvalidOperationException("The server did not start:\n" + output);
                }
                Thread.Sleep(500);
            }
            action(client);
        }
        finally
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }
        }
    }

    private static bool IsOnline(HttpClient client)
    {
        try
        {
            return client.GetStringAsync("/api/CheckOnline").Result == Environment.MachineName;
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
