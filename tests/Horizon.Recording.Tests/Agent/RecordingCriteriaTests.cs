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

        /// <summary>
        /// The configuration is process-wide state, so these tests share the "Agent" collection and
        /// never run alongside its other tests.
        /// </summary>
        private static bool Decide(bool isExternal, List<string> groups)
        {
            RuntimeObjects.SetMachineConfiguration(new MachineConfiguration() { recordingGroupNames = groups, recordLocalSessions = true, recordRemoteSessions = true });
            return SessionRecordingCriteria.ShouldLinuxSessionBeRecorded(isExternal, 1, User, "", false);
        }

        private static string PrimaryGroup()
        {
            // "id -gn" prints the current user's primary group name, so this needs the id tool on
            // the host.
            ProcessStartInfo info = new ProcessStartInfo("id", "-gn") { RedirectStandardOutput = true };
            using Process process = Process.Start(info);
            return process.StandardOutput.ReadToEnd().Trim();
        }

        [Fact]
        public void UserInAConfiguredGroupIsRecordedWhateverTheCase()
        {
            // The group is upper-cased to show that matching ignores case. The unknown group first
            // shows that one non-matching entry does not prevent a match.
            Assert.True(Decide(false, new List<string> { "no-such-group", PrimaryGroup().ToUpperInvariant() }));
        }

        [Fact]
        public void UserInNoneOfTheConfiguredGroupsIsNotRecorded()
        {
            Assert.False(Decide(false, new List<string> { "no-such-group" }));
        }
    }
}
