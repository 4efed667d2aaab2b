using Xunit;
using System.Diagnostics;
using System.Text;

namespace Horizon.Recording.Tests.Agent
{
    [Collection("Agent")]
    public class RegistrationTests
    {
        [Fact]
        public void BadUrlExitsMinusOne()
        {
            var (exitCode, output) = AgentProcess.Register("-url=not a url", "-username=admin", "-password=x", "-template=false");

            // The -1 exit code is seen as 255, because a Unix exit status keeps only its low 8
            // bits.
            Assert.Equal(255, exitCode);
            Assert.Contains("not a url", output);
        }

        [Fact]
        public void InteractiveRegistrationPromptsForEachValueAndMasksThePassword()
        {
            // script gives the agent a terminal, as an operator's shell would.
            ProcessStartInfo info = new ProcessStartInfo("script") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // script runs the command under a terminal: -q quiet, -e returns the child's exit
            // code, -f flushes output at once, -c gives the command. The transcript goes to
            // /dev/null.
            foreach (string arg in new[] { "-qefc", $"dotnet {AgentProcess.WorkerDll} -register", "/dev/null" })
            {
                info.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(info);
            StringBuilder seen = new StringBuilder();
            // Reads output until the prompt has appeared, then types the reply. A read of 0 means
            // the output ended without the prompt.
            void Answer(string prompt, string reply)
            {
                char[] buffer = new char[256];
                while (!seen.ToString().Contains(prompt))
                {
                    int n = process.StandardOutput.Read(buffer, 0, buffer.Length);
                    Assert.True(n > 0, $"no prompt {prompt} in: {seen}");
                    seen.Append(buffer, 0, n);
                }
                // Each reply ends in \r, the key a terminal sends for Enter.
                process.StandardInput.Write(reply);
                process.StandardInput.Flush();
            }

            // Nothing listens on port 1, so the logon fails after the prompts.
            Answer("Recording server URL", "https://127.0.0.1:1\r");
            Answer("template", "n\r");
            Answer("User name: ", "admin\r");
            // \x7f is the erase key. "sekrit" with two erasures becomes "sekr", and "et" makes
            // "sekret", six characters and so six asterisks.
            Answer("Password: ", "sekrit\x7f\x7fet\r");
            seen.Append(process.StandardOutput.ReadToEnd());
            process.WaitForExit();

            Assert.Equal(252, process.ExitCode);
            // Only the text after the password prompt is checked, where an echoed password would
            // appear.
            string afterPrompt = seen.ToString().Split("Password: ").Last();
            Assert.DoesNotContain("sekr", afterPrompt);
            Assert.Contains("******", afterPrompt);
            Assert.Contains("The logon to the recording server failed.", afterPrompt);
        }
    }
}
