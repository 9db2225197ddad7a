using System.Reactive.Concurrency;
using Envelop;

namespace QuaviZa
{
    /// <summary>
    /// The scheduler RecordingSchedulesViewModel takes (its time configurations read the clock
    /// from it); nothing else in the program binds one.
    /// </summary>
    public class ScheduleKernelModule : Module
    {
        protected override void Load()
        {
            Bind<IScheduler>().ToConstant(Scheduler.Default);
        }
    }
}
