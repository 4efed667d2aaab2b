using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Horizon.Recording.xAgent.Common.SessionRecorderAPI.Types;
using Horizon.Recording.xAgent.Common.Types;

namespace Horizon.Recording.xAgent.Common.SessionRecorderAPI
{
    /// <summary>
    /// The native session recorder's entry points (libSessionRecorder.so, found through
    /// LD_LIBRARY_PATH or the application folder) and the host lookups that go with them.
    /// </summary>
    public static class Helper
    {
        private const string RecorderLibrary = "SessionRecorder";

        /// <summary>
        /// Called by the recorder on its own thread; the payload's buffer is only valid during the
        /// call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void StreamCallback(ref SessionRecorderDatav2 data);

        /// <summary>Registers the stream callback; 0 on success.</summary>
        [DllImport(RecorderLibrary)]
        public static extern int SR_Initialize(StreamCallback callback);

        /// <summary>Fills ids with the sessions logged on now and returns their count.</summary>
        [DllImport(RecorderLibrary)]
        public static extern int SR_GetSessions([Out] int[] ids, int max);

        /// <summary>0 when the session is known and info was filled.</summary>
        [DllImport(RecorderLibrary)]
        public static extern int SR_GetSessionInfo(int sessionId, [Out] BlastSessionInfo info);

        [DllImport(RecorderLibrary)]
        public static extern int SR_StartRecording(int sessionId);

        [DllImport(RecorderLibrary)]
        public static extern int SR_StopRecording(int sessionId);

        [DllImport(RecorderLibrary)]
        public static extern void SR_Shutdown();

        [DllImport("libc", CharSet = CharSet.Ansi)]
        private static extern IntPtr getpwnam(string name);

        [DllImport("libc", CharSet = CharSet.Ansi)]
        private static extern int getgrouplist(string user, uint group, [Out] uint[] groups, ref int ngroups);

        [DllImport("libc")]
        private static extern IntPtr getgrgid(uint gid);

        /// <summary>
        /// The names of the groups the user belongs to, from the host's user and group database
        /// (NSS, so directory users joined through SSSD or winbind are found too), lower-cased.
        /// A user unknown under its own name is looked up as user@domain. Empty when not found.
        /// </summary>
        public static List<string> GetUserGroupMemberships(string username, string domain)
        {
            List<string> groups = new List<string>();
            foreach (string name in string.IsNullOrEmpty(domain) ? new[] { username } : new[] { username, $"{username}@{domain}" })
            {
                IntPtr passwd = getpwnam(name);
                if (passwd == IntPtr.Zero)
                {
                    continue;
                }
                // struct passwd: pw_name, pw_passwd (pointers), pw_uid, pw_gid
                uint primaryGroup = (uint)Marshal.ReadInt32(passwd, 2 * IntPtr.Size + 4);
                int count = 64;
                uint[] ids = new uint[count];
                if (getgrouplist(name, primaryGroup, ids, ref count) < 0)
                {
                    ids = new uint[count];
                    getgrouplist(name, primaryGroup, ids, ref count);
                }
                for (int i = 0; i < count; i++)
                {
                    IntPtr group = getgrgid(ids[i]);
                    if (group != IntPtr.Zero)
                    {
                        groups.Add(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(group)).ToLowerInvariant());
                    }
                }
                break;
            }
            NLog.LogManager.GetCurrentClassLogger().Debug("Groups of {0}: {1}", username, string.Join(",", groups));
            return groups;
        }

        /// <summary>
        /// Converts the recorder's time (seconds since 1970, UTC) to a UTC DateTime, or to local
        /// time when toLocalTime is set.
        /// </summary>
        public static DateTime GetDateTimeFromLong(long value, bool toLocalTime)
        {
            DateTime time = DateTimeOffset.FromUnixTimeSeconds(value).UtcDateTime;
            return toLocalTime ? time.ToLocalTime() : time;
        }
    }
}
