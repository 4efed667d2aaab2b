using System.Diagnostics;
using Horizon.Recording.Common.Types;
using Horizon.Recording.xAgent.Common.Helpers;
using Horizon.Recording.xAgent.Common.Runtime;
using Xunit;

namespace Horizon.Recording.Tests.Agent
{
    [Collection("Agent")]
    public class RecordingCriteriaTests
    {
        private static readonly string User = Environment.UserName;

        private static bool Decide(bool isExternal, List<string> groups, bool local = true, bool remote = true)
        {
            RuntimeObjects.SetMachineConfiguration(new MachineConfiguration() { recordingGroupNames = groups, recordLocalSessions = local, recordRemoteSessions = remote });
            return SessionRecordingCriteria.ShouldLinuxSessionBeRecorded(isExternal, 1, User, "", false);
        }

        private static string PrimaryGroup()
        {
            ProcessStartInfo info = new ProcessStartInfo("id", "-gn") { RedirectStandardOutput = true };
            using Process process = Process.Start(info);
            return process.StandardOutput.ReadToEnd().Trim();
        }

        [Fact]
        public void UserInAConfiguredGroupIsRecordedWhateverTheCase()
        {
            Assert.True(Decide(false, new List<string> { "no-such-group", PrimaryGroup().ToUpperInvariant() }));
        }

        [Fact]
        public void UserInNoneOfTheConfiguredGroupsIsNotRecorded()
        {
            Assert.False(Decide(false, new List<string> { "no-such-group" }));
        }

        [Fact]
        public void RemoteSessionIsNotRecordedWhenRemoteRecordingIsOff()
        {
            Assert.False(Decide(true, null, local: true, remote: false));
            Assert.True(Decide(false, null, local: true, remote: false));
        }
    }
}
