using Horizon.Recording.MP4Parser;
using Horizon.Recording.WebAPI.Controllers;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Runtime;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Conversion
{
    /// <summary>
    /// Takes recording ids from PendingConversionTable and converts them with up to
    /// SharedObjects.ConversionThreadCount workers until the service stops. A conversion joins the
    /// header and raw parts into the final file, writes the activity summary and finalises the
    /// recording.
    /// </summary>
    public static class ConversionThreadManager
    {
        private static readonly List<Task> TaskList = new();

        public static void Run()
        {
            LogManager.GetCurrentClassLogger().Info("Conversion thread manager started with {0} workers.", SharedObjects.ConversionThreadCount);
            while (!SharedObjects.ServiceStopping)
            {
                int recordingId = -1;
                lock (TaskList)
                {
                    TaskList.RemoveAll(x => x.IsCompleted);
                    if (TaskList.Count < SharedObjects.ConversionThreadCount)
                    {
                        recordingId = PendingConversionTable.Get();
                        int id = recordingId;
                        if (id != -1)
                        {
                            TaskList.Add(Task.Run(() => ConvertRecording(id)));
                        }
                    }
                }
                // The queue lives in memory, so an idle poll is cheap; a busy manager goes straight
                // on to the next id.
                if (recordingId == -1)
                {
                    Thread.Sleep(1000);
                }
            }

            // Conversions in flight are let finish; Program waits for this task a limited time.
            Task[] running;
            lock (TaskList)
            {
                running = TaskList.ToArray();
            }
            Task.WaitAll(running);
            LogManager.GetCurrentClassLogger().Info("Conversion thread manager stopped.");
        }

        public static int GetTaskListCount()
        {
            lock (TaskList)
            {
                return TaskList.Count(x => !x.IsCompleted);
            }
        }

        public static int GetFreeTaskListCount()
        {
            return Math.Max(0, SharedObjects.ConversionThreadCount - GetTaskListCount());
        }

        /// <summary>
        /// Only a Finished recording is converted; it is LockedToFinalise while it works. A failure
        /// leaves it LockedToFinalise, which DirtyRecordingCleanupJob re-queues while both parts
        /// exist.
        /// </summary>
        private static async Task ConvertRecording(int recordingId)
        {
            try
            {
                using (AppDBContext context = DBHelpers.GetDBContext())
                {
                    var recording = await context.Recordings.FirstOrDefaultAsync(x => x.ID == recordingId);
                    if (recording == null || recording.ObjectState != RecordingState.Finished)
                    {
                        LogManager.GetCurrentClassLogger().Debug("Recording {0} is gone or not Finished; skipping its conversion.", recordingId);
                        return;
                    }
                    recording.ObjectState = RecordingState.LockedToFinalise;
                    await context.SaveChangesAsync();

                    var settings = await new DBConfiguration(context).GetDbConfig();
                    string root = await DirectoryHelpers.GetRecordingRoot(context);
                    string finalPath = root + recording.FinalisedRecordingName;
                    int bufferSize = Math.Max(1, settings.conversionChunkSizeMB) * 1024 * 1024;

                    // The parts and the final file are all read and written through the
                    // recording's key when it has one, so the final file stays encrypted.
                    byte[] key = await ControllerHelpers.GetRecordingKey(context, recording.IV);
                    using (Stream output = await ControllerHelpers.GetFileStreamLock(finalPath, FileAccess.Write, FileMode.Create, key))
                    {
                        foreach (string part in new[] { recording.HeaderFileName, recording.RawFileName })
                        {
                            using (Stream input = await ControllerHelpers.GetFileStreamLock(root + part, FileAccess.Read, FileMode.Open, key))
                            {
                                await ControllerHelpers.CopyStreamToStream(input, output, bufferSize);
                            }
                        }
                    }

                    var header = new mp4Header(finalPath, key);
                    File.WriteAllText(root + recording.RecordingSummaryFileName, JsonConvert.SerializeObject(header.Activity, Formatting.Indented));
                    recording.ScreenActivityTicks = header.Activity.Where(x => x.Status == mp4Header.ActivityStatus.Active).Sum(x => x.Duration.Ticks);
                    recording.ScreenIdleTicks = header.Activity.Where(x => x.Status == mp4Header.ActivityStatus.Idle).Sum(x => x.Duration.Ticks);
                    recording.Resolution = string.Format("{0}x{1}", header.Summary.HorizontalResolution, header.Summary.VerticalResolution);
                    recording.EndTime = recording.StartTime.AddSeconds(header.Summary.DurationSeconds);
                    recording.ObjectState = RecordingState.Finalised;
                    await context.SaveChangesAsync();

                    await ControllerHelpers.UpdateSessionStatus(recording.SessionID, context);
                    LogManager.GetCurrentClassLogger().Info("Recording {0} finalised: {1}", recordingId, finalPath);
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Conversion of recording {0} failed: {1}", recordingId, e.ToString());
            }
        }
    }
}
