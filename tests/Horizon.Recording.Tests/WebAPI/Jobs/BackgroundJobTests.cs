using System.Security.Cryptography;
using Horizon.Recording.Common;
using Horizon.Recording.Tests.MP4Parser;
using Horizon.Recording.WebAPI.Controllers;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Scheduler;
using Xunit;

namespace Horizon.Recording.Tests.WebAPI.Jobs;

using Recording = Horizon.Recording.WebAPI.DB.Recording;

/// <summary>
/// The rules of the background jobs, on rows and files each test makes in the
/// running server's database and storage. The jobs' Execute is async void, so each test waits for
/// the effect it expects.
/// </summary>
[Collection("WebAPI server")]
public class BackgroundJobTests(WebApiHost server)
{
    /// <summary>
    /// Polls every 200 ms and fails once the deadline passes with the condition still false.
    /// </summary>
    internal static void Eventually(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting for the job's effect");
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// A fresh context for each read, so rows are not served from entities an earlier context
    /// already tracks.
    /// </summary>
    private static T Read<T>(Func<AppDBContext, T> query)
    {
        using var db = DBHelpers.GetDBContext();
        return query(db);
    }

    private static Session AddSession(AppDBContext db, string user, DateTime start, SessionState state, bool isProtected = false)
    {
        var session = new Session { UserName = user, StartTime = start, EndTime = start, ObjectState = state, IsProtected = isProtected };
        db.Sessions.Add(session);
        db.SaveChanges();
        return session;
    }

    /// <summary>
    /// A recording of one screen with its encrypted header and raw parts on disk, as the uploads
    /// leave them: an MP4 of 43 s (40 s of it idle) at 1280x720.
    /// </summary>
    private static (Recording Recording, byte[] Bytes) AddRecording(AppDBContext db, string root, Session session, RecordingState state, DateTime lastUpdate, bool withParts = true)
    {
        // A random 16-byte IV per recording; the key for the parts is looked up by this IV.
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        // Durations 1000+1000+40000+1000 = 43000 make the 43 s, with the 40000 being the 40 s
        // idle.
        byte[] header = Mp4HeaderTests.BuildHeader(3_700_000_000, new uint[] { 1000, 1000, 40000, 1000 }, new uint[] { 4, 4, 4, 4 }, 1280, 720);
        byte[] raw = Mp4HeaderTests.Atom("mdat", RandomNumberGenerator.GetBytes(16));
        // The session is tracked by db, so the SaveChanges below also stores the new count.
        session.TotalRecordings++;
        var recording = new Recording { SessionID = session.ID, ObjectState = state, StartTime = lastUpdate.AddMinutes(-1), LastUpdate = lastUpdate, IV = iv };
        db.Recordings.Add(recording);
        // The first save assigns recording.ID, which the file names are built from.
        db.SaveChanges();
        string folder = DirectoryHelpers.GetSessionFolderPath(session.UserName, session.ID);
        recording.HeaderFileName = folder + DirectoryHelpers.GetRecordingFileName(recording.ID, 0, true);
        recording.RawFileName = folder + DirectoryHelpers.GetRecordingFileName(recording.ID, 0, false);
        recording.FinalisedRecordingName = folder + DirectoryHelpers.GetFinalRecordingFileName(recording.ID, 0, true);
        recording.RecordingSummaryFileName = folder + DirectoryHelpers.GetFinalRecordingActivityFileName(recording.ID, 0);
        db.SaveChanges();
        // Without parts the row names files that do not exist on disk.
        if (withParts)
        {
            byte[] key = ControllerHelpers.GetRecordingKey(db, iv).Result;
            Directory.CreateDirectory(root + folder);
            foreach (var (name, bytes) in new[] { (recording.HeaderFileName, header), (recording.RawFileName, raw) })
            {
                // Each part is encrypted with the key for its IV.
                using var part = new SeekableCryptoStream(new FileStream(root + name, FileMode.Create), key);
                part.Write(bytes);
            }
        }
        // Returns the plain bytes, header first and then raw.
        return (recording, header.Concat(raw).ToArray());
    }

    [Fact]
    public async Task DirtyRecordingCleanupForcesStalledRecordingsAndDropsDeadOnes()
    {
        using var db = DBHelpers.GetDBContext();
        string root = await DirectoryHelpers.GetRecordingRoot(db);
        // Three hours old: the job treats these as stalled, while the one updated now is left
        // alone.
        DateTime stale = DateTime.UtcNow.AddHours(-3);
        var session = AddSession(db, "dirty", stale, SessionState.ActiveWithPartialSegments);
        var withChunks = AddRecording(db, root, session, RecordingState.ActiveWithChunks, stale).Recording;
        var locked = AddRecording(db, root, session, RecordingState.LockedToFinalise, stale).Recording;
        var lockedNoFiles = AddRecording(db, root, session, RecordingState.LockedToFinalise, stale, withParts: false).Recording;
        var active = AddRecording(db, root, session, RecordingState.Active, stale, withParts: false).Recording;
        var fresh = AddRecording(db, root, session, RecordingState.Active, DateTime.UtcNow, withParts: false).Recording;
        // A session with no recordings, which the job removes.
        var empty = AddSession(db, "dirty", stale, SessionState.Active);

        new SchedulerCore.DirtyRecordingCleanupJob().Execute();

        // Stalled recordings with both parts are finished and converted; the rest are deleted.
        Eventually(() => Read(x => x.Recordings.Count(r => (r.ID == withChunks.ID || r.ID == locked.ID) && r.ObjectState == RecordingState.Finalised)) == 2);
        var left = Read(x => x.Recordings.Where(r => r.SessionID == session.ID).Select(r => r.ID).OrderBy(id => id).ToList());
        // lockedNoFiles and the stale active one, both without files, are deleted; fresh stays.
        Assert.Equal(new[] { withChunks.ID, locked.ID, fresh.ID }, left);
        // AddRecording raised the count to 5; the job brings it down to the 3 rows left.
        Assert.Equal(3, Read(x => x.Sessions.Single(s => s.ID == session.ID).TotalRecordings));
        Assert.False(Read(x => x.Sessions.Any(s => s.ID == empty.ID)));
    }

    [Fact]
    public async Task DirtyRecordingCleanupClosesSessionsIdlePastTheTimeoutInAnyTimeZone()
    {
        using var db = DBHelpers.GetDBContext();
        string root = await DirectoryHelpers.GetRecordingRoot(db);
        var idle = AddSession(db, "closing", DateTime.UtcNow.AddHours(-3), SessionState.ActiveWithFinishedRecordings);
        AddRecording(db, root, idle, RecordingState.Finalised, DateTime.UtcNow.AddHours(-2), withParts: false);
        var recent = AddSession(db, "closing", DateTime.UtcNow, SessionState.ActiveWithFinishedRecordings);
        AddRecording(db, root, recent, RecordingState.Finalised, DateTime.UtcNow, withParts: false);

        // Times are stored in UTC, while the server's clock runs nine hours ahead of it.
        string zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        // Clears the cached local zone so the new TZ takes effect. The finally restores it, and a
        // null zone removes the variable.
        TimeZoneInfo.ClearCachedData();
        try
        {
            new SchedulerCore.DirtyRecordingCleanupJob().Execute();
            // The idle session's last recording is two hours old, so it is closed; the recent one
            // stays open.
            Eventually(() => Read(x => x.Sessions.Single(s => s.ID == idle.ID).ObjectState) == SessionState.Finished);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
        Assert.Equal(SessionState.ActiveWithFinishedRecordings, Read(x => x.Sessions.Single(s => s.ID == recent.ID).ObjectState));
    }

    [Fact]
    public void TokenManagerRemovesExpiredTokensAndStaleMachines()
    {
        using var db = DBHelpers.GetDBContext();
        DateTime now = DateTime.UtcNow;
        // The tag keeps these rows apart from any others in the shared database.
        string tag = Guid.NewGuid().ToString("N")[..8];
        // Defaults: user tokens live 60 minutes, machine tokens 30 days, machines 90 days unseen.
        db.AuthTokens.AddRange(
            new TokenObject { Name = "old-user-" + tag, LogonType = TokenType.user, Registered = now.AddMinutes(-61) },
            new TokenObject { Name = "new-user-" + tag, LogonType = TokenType.user, Registered = now.AddMinutes(-5) },
            new TokenObject { Name = "old-pc-" + tag, LogonType = TokenType.machine, Registered = now.AddDays(-31) },
            new TokenObject { Name = "GONE-" + tag, LogonType = TokenType.machine, Registered = now },
            new TokenObject { Name = "tpl-" + tag, LogonType = TokenType.Template, Registered = now.AddDays(-400) });
        // Template machines are kept whatever their age.
        db.Machines.AddRange(
            new Machine { Name = "gone-" + tag, LastSeen = now.AddDays(-91) },
            new Machine { Name = "seen-" + tag, LastSeen = now.AddDays(-1) },
            new Machine { Name = "tpl-" + tag, IsTemplate = true, LastSeen = now.AddDays(-400) });
        db.SaveChanges();

        new SchedulerCore.TokenManager().Execute();

        // Waits for the machine removal, then checks the tokens. A "GONE-" token is removed even
        // though it was registered just now.
        Eventually(() => !Read(x => x.Machines.Any(m => m.Name == "gone-" + tag)));
        Assert.Equal(new[] { "new-user-" + tag, "tpl-" + tag }, Read(x => x.AuthTokens.Where(t => t.Name.EndsWith(tag)).Select(t => t.Name).OrderBy(n => n).ToList()));
        Assert.Equal(new[] { "seen-" + tag, "tpl-" + tag }, Read(x => x.Machines.Where(m => m.Name.EndsWith(tag)).Select(m => m.Name).OrderBy(n => n).ToList()));
    }

    [Fact]
    public void AgedSessionCleanupRemovesOldUnprotectedSessions()
    {
        using var db = DBHelpers.GetDBContext();
        DateTime old = DateTime.UtcNow.AddDays(-400);
        var aged = AddSession(db, "aged", old, SessionState.Finished);
        // A protected session survives its age, and one 10 days old is too young to remove.
        var locked = AddSession(db, "aged", old, SessionState.Finished, isProtected: true);
        var recent = AddSession(db, "aged", DateTime.UtcNow.AddDays(-10), SessionState.Finished);

        new SchedulerCore.AgedSessionCleanupJob().Execute();

        Eventually(() => !Read(x => x.Sessions.Any(s => s.ID == aged.ID)));
        Assert.Equal(2, Read(x => x.Sessions.Count(s => s.ID == locked.ID || s.ID == recent.ID)));
    }

    [Fact]
    public void AuditTrailCleanupTrimsOldEvents()
    {
        using var db = DBHelpers.GetDBContext();
        // One on each side of 365 days: only the older one goes.
        var old = new AuditItem { AuditType = "AuditSearch", Time = DateTime.UtcNow.AddDays(-366) };
        var recent = new AuditItem { AuditType = "AuditSearch", Time = DateTime.UtcNow.AddDays(-364) };
        db.AuditTrail.AddRange(old, recent);
        db.SaveChanges();

        new SchedulerCore.AuditTrailCleanup().Execute();

        Eventually(() => !Read(x => x.AuditTrail.Any(a => a.ID == old.ID)));
        Assert.True(Read(x => x.AuditTrail.Any(a => a.ID == recent.ID)));
    }

    [Fact]
    public async Task StorageDirectoryCleanupRemovesFoldersOfNoSession()
    {
        using var db = DBHelpers.GetDBContext();
        string root = await DirectoryHelpers.GetRecordingRoot(db);
        var session = AddSession(db, "storage", DateTime.UtcNow, SessionState.Finished);
        string kept = root + DirectoryHelpers.GetSessionFolderPath("storage", session.ID);
        // A session folder for an ID that has no session row.
        string orphan = root + DirectoryHelpers.GetSessionFolderPath("storage", 999999);
        // A folder outside the session layout is removed as well.
        string stranger = root + "nobody-recorded" + Path.DirectorySeparatorChar;
        foreach (string folder in new[] { kept, orphan, stranger })
        {
            Directory.CreateDirectory(folder);
        }

        new SchedulerCore.StorageDirectoryCleanup().Execute();

        Eventually(() => !Directory.Exists(orphan) && !Directory.Exists(stranger));
        Assert.True(Directory.Exists(kept));
    }
}
