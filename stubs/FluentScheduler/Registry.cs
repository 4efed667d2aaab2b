// Stand-in for the FluentScheduler package (not served by the NuGet feed): a set of schedules
// that JobManager.Initialize starts. Only the members the recording server calls.
using System.Collections.Generic;

namespace FluentScheduler
{
    public class Registry
    {
        internal List<Schedule> Schedules { get; } = new List<Schedule>();

        public Schedule Schedule(IJob job)
        {
            var schedule = new Schedule(job);
            Schedules.Add(schedule);
            return schedule;
        }
    }
}
