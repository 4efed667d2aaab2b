/*
 * Manages filesystem locations for recordings: extending the process PATH, preparing a Recordings
 * folder, and building per-user, per-session and per-chunk paths. InitRecordingFolder sets the
 * static RecordingDirectory that GetUserRecordingDirectory builds on, so it must run first; until
 * then RecordingDirectory is null. The two chunk methods pick a name not yet on disk and create
 * the empty file before returning it.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Horizon.Recording.xAgent.Common.Helpers
{
    public class xDirectoryHelpers
    {
        /// <summary>
        /// The path is appended at the end, so existing PATH entries take precedence. The change is
        /// process-level only, and there is no duplicate check, so repeated calls append
        /// repeatedly.
        /// </summary>
        public static void AddPathToPathVariable(string path)
        {
            string tempPath = Environment.GetEnvironmentVariable("PATH");
            NLog.LogManager.GetCurrentClassLogger().Debug("Current Path: {0}", tempPath);
            Environment.SetEnvironmentVariable("PATH", $"{tempPath}{Path.PathSeparator}{path}");
            NLog.LogManager.GetCurrentClassLogger().Debug("New Path: {0}", Environment.GetEnvironmentVariable("PATH"));
        }


        /// <summary>
        /// This is static and shared by every caller, and it stays null until InitRecordingFolder
        /// assigns it.
        /// </summary>
        public static string RecordingDirectory { get; set; }
        
        public static void InitRecordingFolder()
        {
            // Clear existing recording directory if it exists
            try
            {
                // The folder follows the current working directory at call time, which can differ
                // from AppContext.BaseDirectory returned by GetWorkingDirectory.
                RecordingDirectory = $"{Directory.GetCurrentDirectory()}{Path.DirectorySeparatorChar}Recordings";

                if (Directory.Exists(RecordingDirectory))
                {
                    NLog.LogManager.GetCurrentClassLogger().Debug("Cleaning Up Existing Recording Directory");
                    // The recursive delete discards every earlier recording; a failure is only
                    // logged and setup continues.
                    Directory.Delete(RecordingDirectory, true);
                }
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Could not cleanup existing recording directory: {0}", ex.ToString());
            }

            // This runs outside the try, so a creation error propagates to the caller, and
            // creation is skipped if a failed delete left the folder in place.
            if (!Directory.Exists(RecordingDirectory))
            {
                Directory.CreateDirectory(RecordingDirectory);
            }

            NLog.LogManager.GetCurrentClassLogger().Info("RecordingDirectory: {0}", RecordingDirectory);
        }

        /// <summary>
        /// Returns a fully qualified path to the applications assemblies
        /// </summary>
        /// <returns>Fully Qualified Path to the applications binaries ending with the directory separator character</returns>
        public static string GetWorkingDirectory()
        {
            // The process's main module is the dotnet host when started as "dotnet app.dll", so
            // the application's own folder is taken instead.
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// The path is only composed; nothing checks or creates the directory.
        /// </summary>
        public static string GetUserRecordingDirectory(string UserName, int SessionID)
        {
            return $"{RecordingDirectory}{Path.DirectorySeparatorChar}{UserName}{Path.DirectorySeparatorChar}{SessionID}";
        }


        public static string GetChunkRecordingFileName(string RecordingPath, uint screenID, uint StreamID, int ChunkID)
        {
            // For example, screen 1, stream 2, chunk 3 gives Screen1-Stream2-Chunk3.raw; if that
            // exists, the loop tries -part0, -part1 and so on until a free name is found.
            string FileName = $"{RecordingPath}{Path.DirectorySeparatorChar}Screen{screenID}-Stream{StreamID}-Chunk{ChunkID}.raw";

            if (File.Exists(FileName))
            {
                int i = 0;
                while (File.Exists(FileName))
                {
                    NLog.LogManager.GetCurrentClassLogger().Debug("Existing filename caught! {0}", FileName);

                    FileName = $"{RecordingPath}{Path.DirectorySeparatorChar}Screen{screenID}-Stream{StreamID}-Chunk{ChunkID}-part{i}.raw";
                    
                    i++;
                }
            }


            // Creating and closing the empty file claims the name, so a later call for the same
            // chunk moves on to the next part suffix.
            File.Create(FileName).Close();

            return FileName;
        }

        /// <summary>
        /// This uses the same scheme with a .header extension, and its part counter is independent,
        /// so a chunk's raw and header files can get different part numbers.
        /// </summary>
        public static string GetChunkRecordingHeaderFileName(string RecordingPath, uint screenID, uint StreamID, int ChunkID)
        {
            string FileName = $"{RecordingPath}{Path.DirectorySeparatorChar}Screen{screenID}-Stream{StreamID}-Chunk{ChunkID}.header";

            if (File.Exists(FileName))
            {
                int i = 0;
                while (File.Exists(FileName))
                {
                    NLog.LogManager.GetCurrentClassLogger().Debug("Existing header filename caught! {0}", FileName);

                    FileName = $"{RecordingPath}{Path.DirectorySeparatorChar}Screen{screenID}-Stream{StreamID}-Chunk{ChunkID}-part{i}.header";
                    
                    i++;
                }
            }


            File.Create(FileName).Close();

            return FileName;
        }
    }
}
