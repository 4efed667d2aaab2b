/*
 * Runs the recording service's periodic housekeeping through FluentScheduler. MyRegistry registers
 * the job classes in its constructor, each with an immediate first run and a fixed interval. Each
 * job opens its own database context and reads its limits from DBConfiguration or
 * ServiceConfiguration. It then removes or repairs what has aged past those limits: expired tokens
 * and idle machines, stale recordings and sessions, old audit entries, and storage folders with no
 * matching session. DirtyRecordingCleanupJob also hands recording IDs to PendingConversionTable,
 * and ServiceRestartJob sets SharedObjects.RestartOnExit before stopping the host through its
 * lifetime service.
 */
using Horizon.Recording.WebAPI.Controllers;
using Horizon.Recording.WebAPI.Conversion;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.Runtime;
using Newtonsoft.Json;
using NLog;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using FluentScheduler;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

// ReSharper disable PossibleMultipleEnumeration

namespace Horizon.Recording.WebAPI.Scheduler
{
    public class SchedulerCore
    {
        public static bool ConversionThreadActive { get; set; } = false;

        /// <summary>
        /// Registration happens in the constructor, so every instance of this registry schedules
        /// the full job set as soon as it is built.
        /// </summary>
        public class MyRegistry : Registry
        {
            private IServiceScopeFactory _ServiceScopeFactory;

            public MyRegistry(IServiceScopeFactory serviceScopeFactory)
            {
                _ServiceScopeFactory = serviceScopeFactory;
                RegisterJobs();
            }

            void RegisterJobs()
            {
                Random numGen = new Random();

                // ToRunNow gives each job a first run at registration before its interval starts.
                // Token cleanup then repeats every 60 seconds, recording cleanup every 30 minutes
                // and session age cleanup every 600 minutes, which is 10 hours.
                Schedule(new TokenManager()).ToRunNow().AndEvery(60).Seconds();
                Schedule(new DirtyRecordingCleanupJob()).ToRunNow().AndEvery(30).Minutes();
                Schedule(new AgedSessionCleanupJob()).ToRunNow().AndEvery(600).Minutes();
                // Audit cleanup runs once at registration and then once a day at 23:55.
                Schedule(new AuditTrailCleanup()).ToRunNow().AndEvery(1).Days().At(23, 55);

                // The minute is drawn once when the registry is built, and it stays the same for
                // every weekly run in that process.
                int Offset = numGen.Next(10, 30);
                Logger Log = LogManager.GetCurrentClassLogger();
                Log.Debug("offsetting cleanup at: {0}", Offset);
                // Cleans up the storage directory every 7 days at 23:10-23:30.
                Schedule(new StorageDirectoryCleanup()).ToRunNow().AndEvery(7).Days().At(23, Offset);
            }
        }

        /// <summary>
        /// Deletes expired user tokens and machine tokens, then removes machines idle past their
        /// retention. Each step is a single set-based database delete.
        /// </summary>
        public class TokenManager : IJob
        {
            /// <summary>
            /// IJob.Execute returns void, so this async method hands control back to the scheduler
            /// at its first await. The try/catch keeps exceptions from the awaited calls from
            /// leaving the async void method.
            /// </summary>
            public async void Execute()
            {
                try
                {
                    using (AppDBContext context = DBHelpers.GetDBContext())
                    {
                        // Get current auth token lifespan
                        DBConfiguration DBConfig = new DBConfiguration(context);
                        // All three limits used below come from this one configuration read, so a
                        // changed setting takes effect on the next 60-second run.
                        var sessionLifeSpan = await DBConfig.GetDbConfig();

                        // JWTSecurityTokenHandler already checks if the auth token has expired, so we could probably skip cleaning it up.
                        // But we need to clean up the machine refresh tokens as we've bypased the token expiry check for them.
                        // So, gotta clean em up.
                        int LifeSpanMinutes = sessionLifeSpan.JWTTokenLifeSpanMinutes;
                        LogManager.GetCurrentClassLogger().Trace("TokenManager: removing expired user auth tokens (lifespan: {0} minutes).", LifeSpanMinutes);
                        // ExecuteDeleteAsync issues one DELETE in the database without loading or
                        // tracking the rows, so no SaveChanges is needed. Example: with a
                        // 60-minute lifespan, a token registered at 10:00 is removed by the first
                        // run at or after 11:00.
                        int authDeletes = await context.AuthTokens
                            .Where(x => (int)x.LogonType == 1 && x.Registered.AddMinutes(LifeSpanMinutes) <= DateTime.UtcNow)
                            .ExecuteDeleteAsync();
                        if (authDeletes > 0)
                            LogManager.GetCurrentClassLogger().Debug("Removed: {0} User Auth Tokens.", authDeletes);

                        int MachineLifeSpanDays = sessionLifeSpan.JWTMachineRefreshTokenLifeSpanDays;
                        LogManager.GetCurrentClassLogger().Trace("TokenManager: removing expired machine auth tokens (lifespan: {0} days).", MachineLifeSpanDays);
                        // Machine tokens, marked here by LogonType 0, use a lifespan counted in
                        // days, while the user tokens above use minutes.
                        int machineDeletes = await context.AuthTokens
                            .Where(x => x.LogonType == 0 && x.Registered.AddDays(MachineLifeSpanDays) <= DateTime.UtcNow)
                            .ExecuteDeleteAsync();
                        if (machineDeletes > 0)
                            LogManager.GetCurrentClassLogger().Debug("Removed: {0} Machine Auth Tokens.", machineDeletes);

                        // --- Inactive machine cleanup ---
                        // Machines not seen for longer than MachineLifeSpanDays are removed here, together with their
                        // machine access tokens (matched by machine name).
                        int MachineRetentionDays = sessionLifeSpan.MachineLifeSpanDays;
                        LogManager.GetCurrentClassLogger().Trace("TokenManager: removing machines that are not seen for more than {0} days.", MachineRetentionDays);
                        // Example: with 30 retention days, a non-template machine last seen 31
                        // days ago falls before the cutoff and is removed, while one last seen 29
                        // days ago stays.
                        DateTime machineCutoff = DateTime.UtcNow.AddDays(-MachineRetentionDays);

                        // These tokens are deleted before the machines because this query finds
                        // them through the Machines table. Once the machines are deleted below,
                        // the tokens could no longer be matched. Both names are lower-cased, so a
                        // difference in case still links a token to its machine.
                        int orphanMachineTokens = await context.AuthTokens
                            .Where(x => x.LogonType == 0 &&
                                context.Machines.Any(m => !m.IsTemplate && m.LastSeen <= machineCutoff &&
                                    m.Name.ToLower() == x.Name.ToLower()))
                            .ExecuteDeleteAsync();
                        if (orphanMachineTokens > 0)
                            LogManager.GetCurrentClassLogger().Debug("Removed {0} AuthTokens belonging to expired machines.", orphanMachineTokens);

                        // Template machines are kept whatever their LastSeen value, by the same
                        // IsTemplate test the token query above uses.
                        int expiredMachines = await context.Machines
                            .Where(x => !x.IsTemplate && x.LastSeen <= machineCutoff)
                            .ExecuteDeleteAsync();
                        if (expiredMachines > 0)
                            LogManager.GetCurrentClassLogger().Debug("Removed {0} expired machines.", expiredMachines);
                    }
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger().Error("TokenManager failed: {0}", e.ToString());
                }
            }
        }

        public class ServiceRestartJob : IJob
        {
            public void Execute()
            {
                var logger = LogManager.GetCurrentClassLogger();
                // The configuration is read only for the log line. A null result changes the
                // message and nothing else.
                var serviceConfig = ServiceConfiguration.GetConfig();
                if (serviceConfig != null)
                {
                    logger.Info("Initiating service restart to apply configuration. MultiPortEnabled={0}, AgentPort={1}, AdminPort={2}, InternalPort={3}.",
                        serviceConfig.MultiPortEnabled, serviceConfig.AgentPort, serviceConfig.AdminPort, serviceConfig.InternalPort);
                }
                else
                {
                    logger.Info("Initiating service restart to apply configuration (ServiceSettings not loaded).");
                }

                // The flag is set before any stop is signalled. It stays set even when the host is
                // missing and the method returns early.
                SharedObjects.RestartOnExit = true;

                var host = SharedObjects.HostingService;
                if (host == null)
                {
                    logger.Warn("ServiceRestartJob: HostingService is not set; cannot stop the host.");
                    return;
                }

                // StopApplication is preferred. If Services is null, the null-conditional yields
                // null and the StopAsync fallback below is used.
                var lifetime = host.Services?.GetService<IHostApplicationLifetime>();
                if (lifetime != null)
                {
                    logger.Debug("ServiceRestartJob: setting RestartOnExit and signaling application stop.");
                    lifetime.StopApplication();
                    return;
                }

                logger.Debug("ServiceRestartJob: IHostApplicationLifetime unavailable; falling back to HostingService.StopAsync().");
                // The task returned by StopAsync is not awaited, so Execute returns while the host
                // may still be stopping.
                host.StopAsync(CancellationToken.None);
            }
        }

        /// <summary>
        /// Repairs or removes recordings and sessions that stopped updating, and closes sessions
        /// whose recordings are all finalised. It saves once at the end, then queues recordings for
        /// conversion.
        /// </summary>
        public class DirtyRecordingCleanupJob : IJob
        {
            public async void Execute()
            {
                try
                {
                    using (AppDBContext context = DBHelpers.GetDBContext())
                    {
                // Collects recording IDs from several branches below. A Finished recording past
                // both age limits is in both AgedRecordings and finishedRecordings, so its ID is
                // added once for each list.
                var PendingConversions = new List<int>();
                // One timestamp is taken for the whole pass, so every age test below compares
                // against the same moment.
                var now = DateTime.UtcNow;
                var HasChanged = false;
                var ServiceConfig = ServiceConfiguration.GetConfig();

                #region Get all active recordings
                // The state filter runs in the database and the age test runs in memory after
                // ToListAsync. Example: with DeadSessionTimeoutMinutes of 60, a non-finalised
                // recording last updated 61 minutes ago counts as aged, while one updated 59
                // minutes ago does not.
                var AgedRecordings = (await context.Recordings.Where(x => x.ObjectState != RecordingState.Finalised).ToListAsync())
                    .Where(x => now.Subtract(x.LastUpdate).TotalMinutes > ServiceConfig.DeadSessionTimeoutMinutes).ToList();
                #endregion

                #region Get all dead sessions (sessions that have no parent recordings or those sessions have exited too early.)
                // Selects sessions that are unfinished, have zero recordings and started longer
                // ago than the same timeout.
                var InvalidSessions = (await context.Sessions.Where(
                    x => x.ObjectState != SessionState.Finished && x.TotalRecordings == 0)
                    .ToListAsync()).Where(x => now.Subtract(x.StartTime).TotalMinutes > ServiceConfig.DeadSessionTimeoutMinutes).ToList();
                #endregion

                #region Get all recordings that haven't been processed after 30 minutes
                // This limit is a fixed 30 minutes, not the configured timeout. Matching
                // recordings are only queued for conversion.
                var finishedRecordings = (await context.Recordings.Where(x =>
                    x.ObjectState == RecordingState.Finished ||
                    x.ObjectState == RecordingState.LockedToFinalise)
                    .ToListAsync()).Where(x => now.Subtract(x.LastUpdate).TotalMinutes > 30).ToList();
                #endregion

                LogManager.GetCurrentClassLogger().Debug("Object Cleanup detected {0} invalid recordings | {1} invalid sessions | {2} pending conversion", AgedRecordings.Count, InvalidSessions.Count, finishedRecordings.Count);

                #region Get the Recording Root Directory
                // The recording file names are appended to this root by plain string concatenation
                // below, with no separator inserted.
                string RecordingRootDirectory = await DirectoryHelpers.GetRecordingRoot(context);
                #endregion

                if (AgedRecordings.Count > 0)
                {
                    LogManager.GetCurrentClassLogger().Warn("The Cleanup worker found {0} invalid recordings", AgedRecordings.Count());
                    foreach (DB.Recording recording in AgedRecordings)
                    {
                        // Recordings in states not listed here are left untouched. The Finished
                        // case only re-queues the recording and leaves HasChanged alone, because
                        // nothing on the row changes.
                        switch (recording.ObjectState)
                        {
                            case RecordingState.Finished:
                                {
                                    LogManager.GetCurrentClassLogger().Warn("A pending conversion was caught in the cleanup routine and was rescheduled: {0}",
                                        JsonConvert.SerializeObject(recording, Formatting.None));
                                    PendingConversions.Add(recording.ID);
                                    break;
                                }
                            case RecordingState.ActiveWithChunks:
                                {
                                    LogManager.GetCurrentClassLogger().Warn("A pending session (with chunks) was caught in the cleanup routine and will be forced complete: {0}",
                                        JsonConvert.SerializeObject(recording, Formatting.None));
                                    // The last update becomes the end time, so the forced-complete
                                    // recording gets an end that matches its last activity.
                                    recording.EndTime = recording.LastUpdate;
                                    recording.ObjectState = RecordingState.Finished;
                                    PendingConversions.Add(recording.ID);
                                    HasChanged = true;
                                    break;
                                }
                            case RecordingState.LockedToFinalise:
                                {
                                    // A locked recording is retried only when both its raw file
                                    // and its header file still exist. Otherwise it goes to
                                    // DeleteRecordingAndParents.
                                    if (File.Exists(RecordingRootDirectory + recording.RawFileName) &&
                                        File.Exists(RecordingRootDirectory + recording.HeaderFileName))
                                    {
                                        LogManager.GetCurrentClassLogger().Warn("A pending conversion was caught in the cleanup routine and will be re-attempted: {0}",
                                            JsonConvert.SerializeObject(recording, Formatting.None));
                                        recording.ObjectState = RecordingState.Finished;
                                        PendingConversions.Add(recording.ID);
                                        HasChanged = true;
                                    }
                                    else
                                    {
                                        LogManager.GetCurrentClassLogger().Error(
                                            "A pending conversion was caught in the cleanup routine but the matching files could not be found, forcefully deleting the recording");
                                        await ControllerHelpers.DeleteRecordingAndParents(recording, context);
                                        HasChanged = true;
                                    }
                                    break;
                                }
                            case RecordingState.Active:
                                {
                                    // An Active recording that has been idle past the timeout is
                                    // passed straight to DeleteRecordingAndParents.
                                    await ControllerHelpers.DeleteRecordingAndParents(recording, context);
                                    HasChanged = true;
                                    break;
                                }
                        }
                    }
                }

                if (InvalidSessions.Count > 0)
                {
                    LogManager.GetCurrentClassLogger().Warn("The Cleanup worker found {0} invalid sessions", InvalidSessions.Count());
                    foreach (Session session in InvalidSessions)
                    {
                        // HasChanged is set so that SaveChangesAsync runs for any changes
                        // DeleteSessionChildren makes on this context.
                        HasChanged = true;
                        await ControllerHelpers.DeleteSessionChildren(context, session);
                    }
                }


                // These IDs are only queued; their rows are not modified here.
                if (finishedRecordings.Count > 0)
                {
                    foreach (DB.Recording recording in finishedRecordings)
                    {
                        PendingConversions.Add(recording.ID);
                    }
                }

                // Get all sessions (Active or Pending clean - actual sessions)
                List<Session> Sessions = await context.Sessions
                    .Where(x => x.ObjectState != SessionState.Finished && x.TotalRecordings > 0)
                    .ToListAsync();

                LogManager.GetCurrentClassLogger().Info("Object Cleanup detected {0} Active Sessions", Sessions.Count);

                // A session is closed only when every one of its recordings is finalised and none
                // of them was updated within the dead session timeout.
                foreach (Session activeSession in Sessions)
                {
                    // Get all recordings for this session.
                    List<DB.Recording> recs = await context.Recordings
                        .Where(x => x.SessionID == activeSession.ID)
                        .ToListAsync();
                    // Get the number of recordings that aren't finalised.
                    if (recs.Where(x => x.ObjectState != RecordingState.Finalised).Count() == 0)
                    {
                        // This session has no unfinished recordings. (Should be finalised and can't manually finalise a session, have to force complete.)
                        if (recs.Where(x => now.Subtract(x.LastUpdate).TotalMinutes < ServiceConfig.DeadSessionTimeoutMinutes).Count() == 0)
                        {
                            // this session has had no updates within the dead session timeout, force update.
                            DateTime endDate = recs.OrderBy(x => now.Subtract(x.LastUpdate).TotalSeconds).First().EndTime;

                            // The end date taken just above comes from the recording with the
                            // smallest age since LastUpdate, which is the most recently updated
                            // one. Example: recordings updated 90 and 120 minutes ago give the
                            // EndTime of the 90-minute one.
                            LogManager.GetCurrentClassLogger().Warn("Marking recording session {0} as finished manually. With End Date: {1}", activeSession.ID, endDate.ToString());

                            activeSession.EndTime = endDate;
                            activeSession.ObjectState = SessionState.Finished;
                            HasChanged = true;
                        }
                    }
                }

                // All tracked edits from this pass are written in one SaveChangesAsync call. When
                // HasChanged was never set, nothing is saved.
                if (HasChanged)
                {
                    int changed = await context.SaveChangesAsync();
                    LogManager.GetCurrentClassLogger().Debug("Job Cleanup touched: {0} Items", changed);
                }

                    // Conversions are queued only after the save, so the Finished states set above
                    // are already stored when the IDs are handed over. The list is passed whole,
                    // repeated IDs included.
                    if (PendingConversions.Count > 0)
                    {
                        PendingConversionTable.Add(PendingConversions);
                    }
                            return;
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("DirtyRecordingCleanupJob failed: {0}", e.ToString());
            }
        }
    }

    /// <summary>
    /// Deletes sessions older than the configured maximum age, one at a time, and skips any session
    /// marked as protected.
    /// </summary>
    public class AgedSessionCleanupJob : IJob
    {
        public async void Execute()
        {
            try
            {
                using (AppDBContext context = DBHelpers.GetDBContext())
                {
                    // Get current recording lifespan
                    DBConfiguration DBConfig = new DBConfiguration(context);
                    var sessionLifeSpan = await DBConfig.GetDbConfig();

                    // MaxSessionAge is counted in days. Example: with 90, sessions started more
                    // than 90 days before now are deleted unless IsProtected is set.
                    int sessionLifeSpanDays = sessionLifeSpan.MaxSessionAge;
                    DateTime StartDate = DateTime.UtcNow.AddDays(-sessionLifeSpanDays);
                    var AgedSessions = await context.Sessions.Where(x => x.StartTime < StartDate && !x.IsProtected).ToListAsync();
                    LogManager.GetCurrentClassLogger().Info("Found {0} Aged Recordings", AgedSessions.Count);
                    foreach (Session session in AgedSessions)
                    {
                        LogManager.GetCurrentClassLogger().Debug("Deleting Aged Recording: {0}", JsonConvert.SerializeObject(session, Formatting.Indented));
                        // A failed result is logged with its ErrorReason, and the loop carries on
                        // with the next session.
                        var delResponse = await ControllerHelpers.DeleteSession(null, context, session);
                        if (!delResponse.Result)
                        {
                            LogManager.GetCurrentClassLogger().Warn("AgedSessionCleanup: failed to delete session {0}: {1}",
                                session.ID, delResponse.ErrorReason);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("AgedSessionCleanup failed: {0}", e.ToString());
            }
        }
    }

    /// <summary>
    /// Removes audit entries older than the configured age once a day, as a single database-side
    /// delete.
    /// </summary>
    public class AuditTrailCleanup : IJob
    {
        public async void Execute()
        {
            try
            {
                using (AppDBContext context = DBHelpers.GetDBContext())
                {
                    var DBConfig = new DBConfiguration(context);
                    var settings = await DBConfig.GetDbConfig();
                    // maxAuditEventAge is counted in days. Entries whose Time is before the cutoff
                    // are removed, and the count is logged even when it is zero.
                    DateTime cutoff = DateTime.UtcNow.AddDays(-settings.maxAuditEventAge);
                    int deleted = await context.AuditTrail.Where(x => x.Time < cutoff).ExecuteDeleteAsync();
                    LogManager.GetCurrentClassLogger().Info("Deleted {0} Aged Audit Items", deleted);
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("AuditTrailCleanup failed: {0}", e.ToString());
            }
        }
    }
    public class StorageDirectoryCleanup : IJob
    {
        public async void Execute()
        {
            // These counters feed the summary log. A failed delete increments errors, and the loop
            // continues with the next folder.
            int deletes = 0;
            int errors = 0;
            LogManager.GetCurrentClassLogger().Info("Running Storage Directory cleanup routine.");
            try
            {
                using (AppDBContext context = DBHelpers.GetDBContext())
                {
                    // Get current service configuration
                    DBConfiguration DBConfig = new DBConfiguration(context);
                    var serviceConfig = await DBConfig.GetDbConfig();

                    if (Directory.Exists(serviceConfig.RecordingsFolder))
                    {
                        // Each top-level folder is matched by name to Sessions.UserName, ignoring
                        // case. A folder with no matching session loses its whole tree.
                        var Folders = Directory.GetDirectories(serviceConfig.RecordingsFolder);
                        foreach (string directory in Folders)
                        {
                            DirectoryInfo directoryDetails = new(directory);
                            int sCount = await context.Sessions.CountAsync(x => x.UserName.ToLower() == directoryDetails.Name.ToLower());
                            if (sCount <= 0)
                            {
                                LogManager.GetCurrentClassLogger().Debug("User Directory: {0} has no matching sessions. Deleting", directory);
                                try
                                {
                                    // The delete is recursive. A failure on one folder is caught
                                    // here, so the remaining folders are still processed.
                                    Directory.Delete(directory, true);
                                    deletes++;
                                }
                                catch (Exception e)
                                {
                                    LogManager.GetCurrentClassLogger().Error("Failed to clean up user directory: {0} - with error: {1}", directory, e.ToString());
                                    errors++;
                                }
                            }
                            else
                            {
                                // For a user who still has sessions, each subfolder with a numeric
                                // name is checked against the session IDs and deleted when no
                                // session has that ID. Example: folder 42 is removed once session
                                // 42 no longer exists.
                                foreach (string session in Directory.GetDirectories(directory))
                                {
                                    DirectoryInfo sessionDirectory = new(session);
                                    // A folder not named by a session ID is left as it is.
                                    if (!int.TryParse(sessionDirectory.Name, out int sessionID)) continue;
                                    int dCount = await context.Sessions.CountAsync(x => x.ID == sessionID);
                                    if (dCount <= 0)
                                    {
                                        LogManager.GetCurrentClassLogger().Warn("Session Directory: {0} has no matching sessions. Deleting", session);
                                        try
                                        {
                                            Directory.Delete(session, true);
                                            deletes++;
                                        }
                                        catch (Exception e)
                                        {
                                            LogManager.GetCurrentClassLogger().Error("Failed to clean up user directory: {0} - with error: {1}", session, e.ToString());
                                            errors++;
                                        }
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        // Reached when RecordingsFolder does not exist. The summary below then
                        // reports zero deletes and zero errors.
                        LogManager.GetCurrentClassLogger().Error("Failed to open the logging directory during storage cleanup routine.");
                    }

                    LogManager.GetCurrentClassLogger().Info("Completed Storage Directory cleanup routine. Deletes: {0} - Errors: {1}", deletes, errors);
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("StorageDirectoryCleanup failed: {0}", e.ToString());
            }
        }
    }
}
}
