using Horizon.Recording.WebAPI.DB;

namespace Horizon.Recording.WebAPI.Helpers
{
    /// <summary>
    /// Names of the recording storage: the root from the database settings, one folder per user
    /// and session below it (root/user/session/), and the file names inside. Relative names end
    /// with a separator so callers can join them by concatenation.
    /// </summary>
    public static class DirectoryHelpers
    {
        private static readonly string Sep = Path.DirectorySeparatorChar.ToString();

        public static async Task<string> GetRecordingRoot(AppDBContext context)
        {
            var config = await new DBConfiguration(context).GetDbConfig();
            string root = config.RecordingsFolder ?? string.Empty;
            return root.EndsWith(Sep) ? root : root + Sep;
        }

        public static string GetSessionFolderPath(string userName, int sessionId)
        {
            return userName + Sep + sessionId + Sep;
        }

        public static string GetActiveRecordingDirectoryForSession(string userName, int sessionId)
        {
            return GetSessionFolderPath(userName, sessionId);
        }

        public static string GetRecordingFileName(int segmentId, int screenId, bool header)
        {
            return $"{segmentId}_{screenId}" + (header ? ".header" : ".raw");
        }

        /// <summary>
        /// The finished recording is an MP4, or a .bin when it is stored encrypted.
        /// </summary>
        public static string GetFinalRecordingFileName(int segmentId, int screenId, bool encrypted)
        {
            return $"{segmentId}_{screenId}" + (encrypted ? ".bin" : ".mp4");
        }

        public static string GetFinalRecordingActivityFileName(int segmentId, int screenId)
        {
            return $"{segmentId}_{screenId}_activity.json";
        }

        public static string GetUserActivityFileName(int segmentId)
        {
            return $"{segmentId}_useractivity.json";
        }

        /// <summary>
        /// Makes sure the file and its folder exist, leaving an existing file untouched.
        /// </summary>
        public static bool SafeCreateDataFile(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (!File.Exists(path))
                {
                    using (File.Create(path)) { }
                }
                return true;
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex, "Could not create data file {0}", path);
                return false;
            }
        }

        /// <summary>
        /// Moves the working directory to the program's folder, where the settings file lives.
        /// </summary>
        public static void SetWorkingDirectory()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }
    }
}
