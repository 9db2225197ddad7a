/*
 * Runs delegates on a custom task scheduler through a TaskFactory whose default cancellation token
 * comes from a replaceable CancellationTokenSource. TaskQueue creates the scheduler once, then
 * BuildFactory makes the source and factory. StartNew and both StartParallelTask overloads queue
 * work through that factory, while the count and wait members go straight to the scheduler.
 * CancelAll installs a fresh source and factory before cancelling the old token, so work submitted
 * afterwards is unaffected. JobPoolItem pairs a Job with the time it last ran.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Renvetec.Threading
{
        public class JobPoolItem
        {
                private DateTime _lastJobTime;

                public DateTime LastJobTime
                {
                        get { return _lastJobTime; }
                        set { _lastJobTime = value; }
                }

                public TimeSpan IdleTime
                {
                        // Measured against local DateTime.Now. If LastJobTime was never set, it is
                        // DateTime.MinValue, so the idle time is very large.
                        get { return DateTime.Now.Subtract(LastJobTime); }
                }

                private Job _job;

                public Job Job
                {
                        get { return _job; }
                        set { _job = value; }
                }

                public JobPoolItem(Job job)
                {
                        Job = job;
                }
        }

        public class TaskQueue
        {
                private CancellationTokenSource _source;

                private CustomTaskScheduler _scheduler;
                private TaskFactory _taskFactory;

                protected TaskFactory Factory
                {
                        get { return _taskFactory; }
                        private set { _taskFactory = value; }
                }

                public TaskQueue(int degreesOfParallelism)
                {
                        _scheduler = new CustomTaskScheduler(degreesOfParallelism);

                        BuildFactory();
                }

                /// <summary>
                /// Called from the constructor and again by CancelAll. Each call replaces both the
                /// source and the factory, so tasks started afterwards carry the new token.
                /// </summary>
                private void BuildFactory()
                {
                        _source = new CancellationTokenSource();

                        Factory = new TaskFactory(_source.Token, TaskCreationOptions.None, TaskContinuationOptions. None, _scheduler);
                }

                public Task StartNew(Action action)
                {
                        return Factory.StartNew(action, _source.Token);

                }

                /// <summary>
                /// Runs func for each item on this queue and waits for all of them; the results come
                /// back joined, in the items' order. A failure surfaces as an AggregateException.
                /// </summary>
                public IEnumerable<TResult> StartParallelTask<T, TResult>(IEnumerable<T> items, Func<T, IEnumerable<TResult>> func)
                {
                        // The inner ToArray runs func's possibly lazy sequence on the worker
                        // thread, and the outer ToArray starts every task before WaitAll. For
                        // example, items a and b, where func gives 1,2 and 3, return 1,2,3. Empty
                        // items return an empty array at once.
                        var tasks = items.Select(item => Factory.StartNew(() => func(item).ToArray())).ToArray();
                        Task.WaitAll(tasks);
                        return tasks.SelectMany(task => task.Result).ToArray();
                }

                /// <summary>
                /// Runs action for each item on this queue and returns once all of them are done.
                /// </summary>
                public void StartParallelTask<T>(IEnumerable<T> items, Action<T> action)
                {
                        Task.WaitAll(items.Select(item => Factory.StartNew(() => action(item))).ToArray());
                }

                public int MaximumConcurrencyLevel
                {
                        get { return _scheduler.MaximumConcurrencyLevel; }
                        set { _scheduler.SetMaximumConcurrencyLevel(value); }
                }

                public int PendingTaskCount
                {
                        get { return _scheduler.PendingTaskCount; }
                }

                public int TasksExecuting
                {
                        get { return _scheduler.TasksExecuting; }
                }

                public int TaskCount
                {
                        get { return _scheduler.TaskCount; }
                }


                public void WaitForTasks()
                {
                        _scheduler.WaitForJobs();
                }

                public void CancelPending()
                {
                        _scheduler.CancelPending();
                }

                public void CancelAll()
                {
                        _scheduler.CancelPending();

                        // The old source is kept so BuildFactory can replace it before it is
                        // cancelled. A task still waiting under the old token is cancelled when it
                        // comes to run. A task already running is not stopped, since the delegates
                        // never see the token.
                        var source = _source;
                        BuildFactory();
                        source.Cancel();
                }



        }
}
