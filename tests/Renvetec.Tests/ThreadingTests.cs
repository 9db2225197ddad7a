/*
 * Tests the job and task queues under concurrency: every job runs and raises JobComplete even when
 * one throws, a running job can be cancelled, CancelAll drops jobs still waiting, and a task queue
 * limited to one running task keeps the rest pending until they are released or cancelled.
 * Blocking events hold a worker busy so the queued but not started state can be observed without
 * timing luck.
 */
using System;
using System.Threading;
using Renvetec.Threading;
using Xunit;

namespace Renvetec.Tests
{
    public class ThreadingTests
    {
        [Fact]
        public void JobQueueRunsEveryJobAndReportsTheFailedOne()
        {
            var completed = 0;
            Job failed = null;
            using (var queue = new JobQueue("test", 2, false))
            {
                // Incremented atomically because jobs complete on worker threads.
                queue.JobComplete += (sender, e) => Interlocked.Increment(ref completed);
                queue.JobError += (sender, e) => failed = (Job)sender;
                for (var i = 0; i < 4; i++)
                    queue.AddJob(Job.Create(new Action<int>(n => Thread.Sleep(10 * n)), i));
                queue.AddJob(new ThreadStart(() => { throw new InvalidOperationException("boom"); }));
                queue.WaitForJobs();

                // Five completions means the failing job raises JobComplete as well as JobError.
                Assert.Equal(5, completed);
                Assert.Equal(0, queue.JobCount);
                Assert.Equal("boom", failed.Exception.Message);
                Assert.Equal(JobState.Failed, failed.State);
            }
        }

        [Fact]
        public void CancelStopsARunningJobAndDropsQueuedOnes()
        {
            // A ThreadStart casts to a Job; the sleep never ends, so only cancellation can finish
            // this one.
            var job = (Job)new ThreadStart(() => Thread.Sleep(Timeout.Infinite));
            job.Start();
            while (job.State != JobState.InProgress) Thread.Sleep(1);
            job.Cancel();
            Assert.True(job.Wait(5000));
            Assert.Equal(JobState.Cancelled, job.State);

            var ran = false;
            using (var queue = new JobQueue("test", 1, false))
            {
                var blocker = new ManualResetEvent(false);
                // With one worker, this job blocks it, so the next job is still queued when
                // CancelAll runs.
                queue.AddJob(new ThreadStart(() => blocker.WaitOne()));
                queue.AddJob(new ThreadStart(() => ran = true));
                queue.CancelAll();
                // Released only after CancelAll, so the blocked job can finish and WaitForJobs can
                // return.
                blocker.Set();
                queue.WaitForJobs();
            }
            Assert.False(ran);
        }

        [Fact]
        public void TaskQueueKeepsToItsLimitAndCancelsPendingWork()
        {
            var queue = new TaskQueue(1);
            var release = new ManualResetEvent(false);
            var ran = 0;
            queue.StartNew(() => { release.WaitOne(); Interlocked.Increment(ref ran); });
            queue.StartNew(() => Interlocked.Increment(ref ran));
            queue.StartNew(() => Interlocked.Increment(ref ran));
            // With a limit of 1 the first task runs and blocks on release, leaving the other two
            // pending.
            Assert.Equal(2, queue.PendingTaskCount);

            queue.CancelPending();
            release.Set();
            queue.WaitForTasks();
            // Only the first task ran: the two pending ones were cancelled before release let the
            // queue move on.
            Assert.Equal(1, ran);
        }
    }
}
