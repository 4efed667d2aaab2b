using System.Diagnostics;
using System.Text;
using Horizon.Recording.Common.Bootstrap;
using Horizon.Recording.WebAPI.InstallCustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Horizon.Recording.Tests.InstallCustomActions
{
    // Each custom action runs as the installer runs it: a Session holding the properties it reads.
    [Collection("ProductDataDirectory")]
    public class CustomActionsTests : IDisposable
    {
        private readonly string _originalDir = BootstrapCredentialPaths.ProductDataDirectoryPath;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "hr-installer-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Properties carry over between Run calls within one test. Each test starts empty, because
        /// xUnit makes a new instance per test.
        /// </summary>
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        public CustomActionsTests()
        {
            BootstrapCredentialPaths.ProductDataDirectoryPath = _dir;
        }

        public void Dispose()
        {
            BootstrapCredentialPaths.ProductDataDirectoryPath = _originalDir;
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }

        /// <summary>
        /// Each entry is split at its first '=', so a value may itself hold '='-separated pairs, as
        /// CustomActionData does. An entry with no '=' makes Substring throw.
        /// </summary>
        private ActionResult Run(string action, params string[] nameValues)
        {
            foreach (string nameValue in nameValues)
            {
                int eq = nameValue.IndexOf('=');
                _properties[nameValue.Substring(0, eq)] = nameValue.Substring(eq + 1);
            }

            // Actions are looked up by name and called statically. Outputs they set on the Session
            // are read back from _properties afterwards.
            var method = typeof(CustomActions).GetMethod(action);
            // TextWriter.Null discards the action's log.
            return (ActionResult)method.Invoke(null, new object[] { new Session(_properties, TextWriter.Null) });
        }

        [Theory]
        [InlineData("{ \"DBType\": 2, \"Port\": 9443 }", "2")]
        [InlineData(null, "0")]
        public void ReadDatabaseType_ReadsDbTypeFromServiceSettings(string settings, string expected)
        {
            Directory.CreateDirectory(_dir);
            if (settings != null)
            {
                File.WriteAllText(Path.Combine(_dir, "ServiceSettings.JSON"), settings);
            }

            Assert.Equal(ActionResult.Success, Run("ReadDatabaseType", "INSTALLFOLDER=" + _dir));
            Assert.Equal(expected, _properties["HREC_DBTYPE"]);
        }

        [Theory]
        [InlineData("{\"ClusterSalt\":\"c2FsdA==\"}", true, "0")]
        [InlineData("{\"ClusterSalt\":null}", true, "1")]
        [InlineData("{\"ClusterSalt\":\"c2FsdA==\"}", false, "1")]
        public void IsProvisioningRequired_ReadsKeysFileThroughDpapi(string keysJson, bool protect, string expected)
        {
            Directory.CreateDirectory(_dir);
            byte[] plain = Encoding.UTF8.GetBytes(keysJson);
            if (protect)
            {
                DpapiProtectedFile.Write(EncryptionKeysPaths.KeysFilePath, plain);
            }
            else
            {
                // Not a DPAPI blob: unreadable keys count as not provisioned.
                File.WriteAllBytes(EncryptionKeysPaths.KeysFilePath, plain);
            }

            Assert.Equal(ActionResult.Success, Run("IsProvisioningRequired"));
            Assert.Equal(expected, _properties["HREC_DRP_REQUIRED"]);
        }

        /// <summary>
        /// Codes as set per action: 0 valid, 1 confirmation missing or empty. For the administrator
        /// and recovery passwords, 2 is a mismatch and 4 a policy failure. For the viewer password,
        /// 3 is a mismatch, 5 a policy failure, and 6 a password equal to the administrator's.
        /// </summary>
        [Theory]
        [InlineData("ValidateAdministratorPassword", "0", "HREC_ADMIN_PASSWORD_UI=Admin1pass", "HREC_ADMIN_PASSWORD_CONFIRM=Admin1pass")]
        [InlineData("ValidateAdministratorPassword", "1", "HREC_ADMIN_PASSWORD_UI=Admin1pass")]
        [InlineData("ValidateAdministratorPassword", "2", "HREC_ADMIN_PASSWORD_UI=Admin1pass", "HREC_ADMIN_PASSWORD_CONFIRM=Admin2pass")]
        [InlineData("ValidateAdministratorPassword", "4", "HREC_ADMIN_PASSWORD_UI=admin pass1", "HREC_ADMIN_PASSWORD_CONFIRM=admin pass1")]
        [InlineData("ValidateRecoveryPassword", "0", "HREC_RECOVERY_PASSWORD_UI=Recover1pass", "HREC_RECOVERY_PASSWORD_CONFIRM=Recover1pass")]
        [InlineData("ValidateRecoveryPassword", "2", "HREC_RECOVERY_PASSWORD_UI=Recover1pass", "HREC_RECOVERY_PASSWORD_CONFIRM=Recover2pass")]
        [InlineData("ValidateRecoveryPassword", "4", "HREC_RECOVERY_PASSWORD_UI=recoverpass", "HREC_RECOVERY_PASSWORD_CONFIRM=recoverpass")]
        [InlineData("ValidateViewerPassword", "0", "HREC_ADMIN_PASSWORD_UI=Admin1pass", "HREC_VIEWER_PASSWORD_UI=Viewer1pass", "HREC_VIEWER_PASSWORD_CONFIRM=Viewer1pass")]
        [InlineData("ValidateViewerPassword", "1", "HREC_VIEWER_PASSWORD_UI=Viewer1pass", "HREC_VIEWER_PASSWORD_CONFIRM=")]
        [InlineData("ValidateViewerPassword", "3", "HREC_VIEWER_PASSWORD_UI=Viewer1pass", "HREC_VIEWER_PASSWORD_CONFIRM=Viewer2pass")]
        [InlineData("ValidateViewerPassword", "5", "HREC_VIEWER_PASSWORD_UI=Viewer1", "HREC_VIEWER_PASSWORD_CONFIRM=Viewer1")]
        [InlineData("ValidateViewerPassword", "6", "HREC_ADMIN_PASSWORD_UI=Admin1pass", "HREC_VIEWER_PASSWORD_UI=Admin1pass", "HREC_VIEWER_PASSWORD_CONFIRM=Admin1pass")]
        public void ValidatePassword_SetsValidationCode(string action, string expectedCode, params string[] properties)
        {
            Assert.Equal(ActionResult.Success, Run(action, properties));
            Assert.Equal(expectedCode, _properties["HREC_PASSWORD_VALIDATION_CODE"]);
        }

        [Fact]
        public void WriteAdminBootstrap_WritesFileReadableByCredentialStore()
        {
            // Deferred data arrives as semicolon-separated name=value pairs inside
            // CustomActionData.
            Assert.Equal(ActionResult.Success, Run("WriteAdminBootstrap",
                "CustomActionData=HREC_ADMIN_PASSWORD_UI=Admin1pass;HREC_VIEWER_PASSWORD_UI=Viewer1pass;HREC_RECOVERY_PASSWORD_UI=Recover1pass"));

            Assert.True(BootstrapCredentialStore.TryReadBootstrapCredentials(out string admin, out string viewer, out string recovery, out string error), error);
            Assert.Equal(("Admin1pass", "Viewer1pass", "Recover1pass"), (admin, viewer, recovery));
        }

        [Fact]
        public void WriteRecoveryBootstrap_WritesRecoveryOnlyFile()
        {
            Assert.Equal(ActionResult.Success, Run("WriteRecoveryBootstrap",
                "CustomActionData=HREC_RECOVERY_PASSWORD_UI=Recover1pass;HREC_RECOVERY_PASSWORD_CONFIRM=Recover1pass"));

            Assert.True(BootstrapCredentialStore.TryReadBootstrapCredentials(out string admin, out string viewer, out string recovery, out string error), error);
            // A recovery-only file reads back with null administrator and viewer passwords.
            Assert.Equal((null, null, "Recover1pass"), (admin, viewer, recovery));
        }

        [Theory]
        [InlineData("WriteAdminBootstrap", "")]
        [InlineData("WriteAdminBootstrap", "HREC_ADMIN_PASSWORD_UI=Admin1pass")]
        [InlineData("WriteAdminBootstrap", "HREC_ADMIN_PASSWORD_UI=Admin1pass;HREC_VIEWER_PASSWORD_UI=Admin1pass")]
        [InlineData("WriteAdminBootstrap", "HREC_ADMIN_PASSWORD_UI=adminpass;HREC_VIEWER_PASSWORD_UI=Viewer1pass")]
        [InlineData("WriteRecoveryBootstrap", "HREC_RECOVERY_PASSWORD_CONFIRM=Recover1pass")]
        [InlineData("WriteRecoveryBootstrap", "HREC_RECOVERY_PASSWORD_UI=Recover1pass;HREC_RECOVERY_PASSWORD_CONFIRM=Recover2pass")]
        public void WriteBootstrap_MissingOrInvalidData_FailsWithoutWriting(string action, string data)
        {
            Assert.Equal(ActionResult.Failure, Run(action, "CustomActionData=" + data));
            // A failing action must not leave even a partial file behind.
            Assert.False(File.Exists(BootstrapCredentialPaths.BootstrapFilePath));
        }

        [Fact]
        public void GrantServiceAccountServerSecrets_GivesDataDirectoryToNamedAccount()
        {
            // The nobody account must exist on the test host. stat -c %U prints the owner's name.
            Assert.Equal(ActionResult.Success, Run("GrantServiceAccountServerSecrets", "CustomActionData=HREC_SERVICE_ACCOUNT=nobody"));

            using var stat = Process.Start(new ProcessStartInfo("stat", new[] { "-c", "%U", _dir }) { RedirectStandardOutput = true });
            Assert.Equal("nobody", stat.StandardOutput.ReadToEnd().Trim());
        }

        [Theory]
        [InlineData("", ActionResult.Success)]
        [InlineData("HREC_SERVICE_ACCOUNT=no-such-account-hr", ActionResult.Failure)]
        public void GrantServiceAccountServerSecrets_NoAccountSkips_UnknownAccountFails(string data, ActionResult expected)
        {
            Assert.Equal(expected, Run("GrantServiceAccountServerSecrets", "CustomActionData=" + data));
            if (expected == ActionResult.Success)
            {
                // With no account named, the action does nothing, not even create the directory.
                Assert.False(Directory.Exists(_dir));
            }
        }
    }
}
