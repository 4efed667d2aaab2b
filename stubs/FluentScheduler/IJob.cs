// Stand-in for the FluentScheduler package (not served by the NuGet feed): the job interface
// that SchedulerCore's jobs implement. Only the members the recording server calls.
namespace FluentScheduler
{
    public interface IJob
    {
        void Execute();
    }
}
