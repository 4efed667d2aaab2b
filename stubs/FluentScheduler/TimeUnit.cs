// Stand-in for the FluentScheduler package (not served by the NuGet feed): the unit step of the
// schedule builder (Seconds, Minutes, Days). Only the members the recording server calls.
using System;

namespace FluentScheduler
{
    public class TimeUnit
    {
        private readonly Schedule _schedule;
        private readonly int _count;
        private readonly bool _isDelay;

        internal TimeUnit(Schedule schedule, int count, bool isDelay)
        {
            _schedule = schedule;
            _count = count;
            _isDelay = isDelay;
        }

        public void Seconds()
        {
            Set(TimeSpan.FromSeconds(_count));
        }

        public void Minutes()
        {
            Set(TimeSpan.FromMinutes(_count));
        }

        public DayUnit Days()
        {
            Set(TimeSpan.FromDays(_count));
            return new DayUnit(_schedule);
        }

        private void Set(TimeSpan span)
        {
            if (_isDelay)
            {
                _schedule.Delay = span;
            }
            else
            {
                _schedule.Interval = span;
            }
        }
    }
}
