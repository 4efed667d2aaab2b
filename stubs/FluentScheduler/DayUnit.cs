// Stand-in for the FluentScheduler package (not served by the NuGet feed): the time-of-day step
// of a day interval. Only the members the recording server calls.
using System;

namespace FluentScheduler
{
    public class DayUnit
    {
        private readonly Schedule _schedule;

        internal DayUnit(Schedule schedule)
        {
            _schedule = schedule;
        }

        public void At(int hours, int minutes)
        {
            _schedule.AtTime = new TimeSpan(hours, minutes, 0);
        }
    }
}
