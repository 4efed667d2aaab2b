using System.Collections.ObjectModel;
using System.Management.Automation;
using PS = System.Management.Automation.PowerShell;
using Xunit;

namespace Horizon.Recording.Tests.Agent
{
    [Collection("Agent")]
    public class CmdletTests
    {
        /// <summary>Runs a script in PowerShell with the module imported as a user would.</summary>
        private static (Collection<PSObject> Output, PS Shell) Run(string script)
        {
            PS shell = PS.Create();
            shell.AddScript($"Import-Module '{Path.Combine(AppContext.BaseDirectory, "Horizon.Recording.PowerShell.dll")}'; {script}");
            return (shell.Invoke(), shell);
        }

        [Fact]
        public void WithNoAgentListeningACmdletTimesOut()
        {
            var (_, shell) = Run("Get-HRMachineInfo");

            Assert.Contains(shell.Streams.Error, e => e.Exception is TimeoutException);
        }
    }
}
