using System.Security.Cryptography;
using System.Text;
using Horizon.Recording.Common.Bootstrap;
using Xunit;

namespace Horizon.Recording.Tests.Common
{
    // Tests that move BootstrapCredentialPaths.ProductDataDirectoryPath share this collection so they never run at once.
    [Collection("WebAPI server")]
    public class BootstrapCredentialStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own directory and
        /// restores the previous path afterwards.
        /// </summary>
        private readonly string _originalDir = BootstrapCredentialPaths.ProductDataDirectoryPath;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "hr-bootstrap-" + Guid.NewGuid().ToString("N"));

        public BootstrapCredentialStoreTests()
        {
            // The path is static, which is why every test that moves it has to share one
            // collection.
            BootstrapCredentialPaths.ProductDataDirectoryPath = _dir;
        }

        public void Dispose()
        {
            BootstrapCredentialPaths.ProductDataDirectoryPath = _originalDir;
            if (Directory.Exists(_dir))
            {
                // The directory may never have been created, hence the check before the recursive
                // delete.
                Directory.Delete(_dir, true);
            }
        }

        [Fact]
        public void InstallerWritesCredentials_ServerReadsThemAndDeletesTheFile()
        {
            BootstrapCredentialStore.WriteBootstrapCredentials("Admin1pass", "Viewer1pass", "Recover1pass");

            string path = BootstrapCredentialPaths.BootstrapFilePath;
            Assert.Equal(_dir, Path.GetDirectoryName(path));
            // The password must not appear in the file as plain UTF-8.
            Assert.DoesNotContain("Admin1pass", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
            // The file is readable and writable by its owner only.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));

            Assert.True(BootstrapCredentialStore.TryReadBootstrapCredentials(out string admin, out string viewer, out string recovery, out string error), error);
            Assert.Equal(("Admin1pass", "Viewer1pass", "Recover1pass"), (admin, viewer, recovery));

            // True means a file was there and has been removed.
            Assert.True(BootstrapCredentialStore.TryDeleteBootstrapFileIfPresent(includeRecoveryOnly: true));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void RecoveryOnlyFile_IsKeptByDefaultDelete_AndRemovedWhenAsked()
        {
            BootstrapCredentialStore.WriteRecoveryBootstrapCredentials("Recover1pass");

            // By default a recovery-only file is left in place and false is returned.
            Assert.False(BootstrapCredentialStore.TryDeleteBootstrapFileIfPresent());
            Assert.True(File.Exists(BootstrapCredentialPaths.BootstrapFilePath));
            Assert.True(BootstrapCredentialStore.TryDeleteBootstrapFileIfPresent(includeRecoveryOnly: true));
            Assert.False(File.Exists(BootstrapCredentialPaths.BootstrapFilePath));
        }

        [Fact]
        public void MissingInvalidOrForeignFile_FailsWithAReason()
        {
            // Nothing has been written yet, so the directory and file do not exist.
            Assert.False(BootstrapCredentialStore.TryReadBootstrapCredentials(out _, out _, out string error));
            Assert.Contains("not found", error);

            Directory.CreateDirectory(_dir);
            string path = BootstrapCredentialPaths.BootstrapFilePath;
            // A properly protected file that has no viewer password is rejected, and the error
            // names the missing field.
            DpapiProtectedFile.Write(path, Encoding.UTF8.GetBytes("{\"SchemaVersion\":1,\"AdministratorPassword\":\"Admin1pass\"}"));
            Assert.False(BootstrapCredentialStore.TryReadBootstrapCredentials(out _, out _, out error));
            Assert.Contains("Viewer", error);

            // A blob protected with other entropy does not open as this machine's file.
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes("{}"), new byte[] { 1 }, DataProtectionScope.LocalMachine));
            Assert.False(BootstrapCredentialStore.TryReadBootstrapCredentials(out _, out _, out error));
            // Only a non-empty reason is required here, not any particular wording.
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
