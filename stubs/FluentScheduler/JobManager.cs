// Stand-in for the FluentScheduler package (not served by the NuGet feed): starts the schedules
// of a registry, or a single job, on real timers. Only the members the recording server calls.
using System;
using System.Collections.Generic;

namespace FluentScheduler
{
    public static class JobManager
    {
        private static readonly object SyncRoot = new object();
        // Holds every running schedule so their timers are not collected.
        private static readonly List<Schedule> Running = new List<Schedule>();

        public static void Initialize(Registry registry)
        {
            lock (SyncRoot)
            {
                // A new registry replaces the jobs of the previous one.
                foreach (var schedule in Running)
                {
                    schedule.Stop();
                }
                Running.Clear();
                foreach (var schedule in registry.Schedules)
                {
                    Start(schedule);
                }
            }
        }

        public static void AddJob(IJob job, Action<Schedule> schedule)
        {
            var registry = new Registry();
            schedule(registry.Schedule(job));
            lock (SyncRoot)
            {
                Start(registry.Schedules[0]);
            }
        }

        private static void Start(Schedule schedule)
        {
            Running.Add(schedule);
            schedule.Start();
        }
    }
}
