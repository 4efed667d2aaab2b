// Stand-in for the FluentScheduler package (not served by the NuGet feed): the fluent schedule
// builder and its timer. Only the members the recording server calls:
// ToRunNow().AndEvery(n).Seconds()/Minutes()/Days().At(h, m) and ToRunNow().DelayFor(n).Seconds().
using System;
using System.Threading;

namespace FluentScheduler
{
    public class Schedule
    {
        private readonly IJob _job;
        private Timer _timer;
        private bool _runNow;
        // First run waits this long; null when there is no delay.
        internal TimeSpan? Delay;
        // Repeat interval; null runs the job once.
        internal TimeSpan? Interval;
        // Time of day (local) for day-based intervals; null when there is none.
        internal TimeSpan? AtTime;

        internal Schedule(IJob job)
        {
            _job = job;
        }

        public Schedule ToRunNow()
        {
            _runNow = true;
            return this;
        }

        public TimeUnit AndEvery(int interval)
        {
            return new TimeUnit(this, interval, false);
        }

        public TimeUnit DelayFor(int delay)
        {
            return new TimeUnit(this, delay, true);
        }

        internal void Start()
        {
            _timer = new Timer(_ => Fire());
            if (Delay.HasValue)
            {
                Arm(Delay.Value);
            }
            else if (_runNow)
            {
                Arm(TimeSpan.Zero);
            }
            else
            {
                ArmNext(DateTime.Now);
            }
        }

        internal void Stop()
        {
            _timer?.Dispose();
        }

        private void Fire()
        {
            DateTime started = DateTime.Now;
            try
            {
                _job.Execute();
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Scheduled job {0} failed: {1}", _job.GetType().Name, e.ToString());
            }
            ArmNext(started);
        }

        // Plans the next run after one that started at 'from'; a schedule without an interval
        // has run for the last time.
        private void ArmNext(DateTime from)
        {
            if (!Interval.HasValue)
            {
                return;
            }
            DateTime next = from + Interval.Value;
            if (AtTime.HasValue)
            {
                // Day intervals run at the given time of day: the first such time after 'from'
                // when the job has not run yet, else that time 'interval' days on.
                next = from.Date + AtTime.Value;
                if (next <= from)
                {
                    next = next.Add(Interval.Value);
                }
            }
            TimeSpan due = next - DateTime.Now;
            Arm(due < TimeSpan.Zero ? TimeSpan.Zero : due);
        }

        private void Arm(TimeSpan due)
        {
            try
            {
                _timer.Change(due, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
                // Stopped while the job ran.
            }
        }
    }
}
