using System.Reactive.Disposables;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace System.Reactive.Concurrency
{
    /// <summary>
    ///     A scheduler with control of UI Forms and
    ///     timers to run the scheduling actions
    /// </summary>
    public class ControlScheduler : LocalScheduler, ISchedulerPeriodic
    {
        private readonly Control _control;

        /// <summary>
        ///     Gets the control for scheduling
        /// </summary>
        public Control Control
        {
            get
            {
                return _control;
            }
        }

        /// <summary>
        ///     Instantiates the scheduler with specific control
        /// </summary>
        /// <param name="control">Control on which to schedule</param>
        public ControlScheduler(Control control)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }
            _control = control;
        }

        /// <summary>
        ///     Schedules an action to be executed.
        /// </summary>
        /// <typeparam name="TState">The type of the state passed to the scheduled action.</typeparam>
        /// <param name="state">State passed to the action to be executed.</param>
        /// <param name="action">Action to be executed.</param>
        /// <returns>The disposable object used to cancel the scheduled action (best effort).</returns>
        public override IDisposable Schedule<TState>(TState state, Func<IScheduler, TState, IDisposable> action)
        {
            if (action == null) throw new ArgumentNullException("action");

            var d = new SingleAssignmentDisposable();
            // If the control is disposed or has no handle yet, nothing is posted and the action
            // never runs. The returned disposable is still usable.
            if (!_control.IsDisposed && _control.IsHandleCreated)
            {
                // BeginInvoke always queues, so the action never runs inline even when already on
                // the UI thread.
                _control.BeginInvoke((Action) (() =>
                {
                    // Disposing the returned object before the queued callback runs cancels it.
                    if (d.IsDisposed == false)
                    {
                        d.Disposable = action(this, state);
                    }
                }));
            }

            return d;
        }

        /// <summary>
        ///     Schedules an action to be executed after dueTime.
        /// </summary>
        /// <typeparam name="TState">The type of the state passed to the scheduled action.</typeparam>
        /// <param name="state">State passed to the action to be executed.</param>
        /// <param name="action">Action to be executed.</param>
        /// <param name="dueTime">Relative time after which to execute the action.</param>
        /// <returns>The disposable object used to cancel the scheduled action (best effort).</returns>
        public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            if (action == null) throw new ArgumentNullException("action");

            // Normalize turns negative times into zero, and zero falls back to an immediate post.
            var dt = Scheduler.Normalize(dueTime);
            if (dt.Ticks == 0)
            {
                return Schedule(state, action);
            }

            Func<IScheduler, TState, IDisposable> runAfterDueTime =
                (scheduler1, state1) =>
                {
                    var d = new MultipleAssignmentDisposable();
                    // A Forms Timer ticks on the thread that created it. That is why creation is
                    // marshalled to the UI thread when InvokeRequired.
                    var timer = new Timer();
                    timer.Tick += (sender, args) =>
                    {
                        // The tick and the disposer both take the timer with Interlocked.Exchange.
                        // Whichever gets it first wins, so the action runs at most once.
                        var t = Interlocked.Exchange(ref timer, null);
                        if (t != null)
                        {
                            try
                            {
                                d.Disposable = action(scheduler1, state1);
                            }
                            finally
                            {
                                t.Stop();
                                action = null;
                            }
                        }
                    };
                    // Truncated to whole milliseconds, so 250.7 ms becomes 250.
                    timer.Interval = Math.Max(1, (int)dt.TotalMilliseconds);
                    timer.Start();
                    // Before the tick, disposing stops the timer. After the tick, the action's own
                    // disposable has replaced this one.
                    d.Disposable = Disposable.Create(() =>
                    {
                        var t = Interlocked.Exchange(ref timer, null);
                        if (t != null)
                        {
                            t.Stop();
                            action = (_, __) => Disposable.Empty;
                        }
                    });
                    return d;
                };
            
            if (_control.InvokeRequired)
            {
                // Off the UI thread, the timer setup is posted, and the returned disposable wraps
                // the one it creates.
                return Schedule(state, runAfterDueTime);
            }
            
            return runAfterDueTime(this, state);
        }

        /// <summary>
        ///     Schedules a periodic action.
        /// </summary>
        /// <typeparam name="TState">The type of the state passed to the scheduled action.</typeparam>
        /// <param name="state">Initial state passed to the action upon the first iteration.</param>
        /// <param name="period">Period for running the action periodically.</param>
        /// <param name="action">Action to be executed, potentially updating the state.</param>
        /// <returns>The disposable object used to cancel the scheduled recurring action (best effort).</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="period"/> is less than 1ms.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="action"/> is null.</exception>
        public IDisposable SchedulePeriodic<TState>(TState state, TimeSpan period, Func<TState, TState> action)
        {
            // Periods under 1 ms would truncate to an Interval of 0.
            if (period.TotalMilliseconds < 1)
            {
                throw new ArgumentOutOfRangeException("period");
            }
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            Func<IScheduler, TState, IDisposable> runPeriodic =
                (scheduler1, state1) =>
                {
                    var timer = new Timer();
                    // Each tick feeds the previous result back in as the next state.
                    timer.Tick += (sender, args) => state1 = action(state1);
                    timer.Interval = (int)period.TotalMilliseconds;
                    timer.Start();
                    return Disposable.Create(() =>
                    {
                        var t = Interlocked.Exchange(ref timer, null);
                        if (t != null)
                        {
                            t.Stop();
                            // Identity replacement turns a tick already queued into a no-op.
                            action = c => c;
                        }
                    });
                };

            if (_control.InvokeRequired)
            {
                return Schedule(state, runPeriodic);
            }
            return runPeriodic(this, state);
        }
    }
}
