/*
 * An Rx scheduler that runs work on the thread owning a WinForms control. Immediate work is posted
 * with BeginInvoke. Delayed and periodic work use WinForms Timers, created inside the scheduled
 * work so they start on the control's thread; when the caller is on another thread, that setup is
 * marshaled there first. Each call returns a disposable that stops the timer, or skips the posted
 * work if it has not run yet.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Reactive.Concurrency;
using System.Windows.Forms;

namespace System.Reactive.Concurrency
{
    /// <summary>
    /// Represents an object that schedules units of work on the control given to it.
    /// </summary>
    public class ControlScheduler : LocalScheduler, ISchedulerPeriodic
    {
        private readonly Control _control;

        /// <summary>
        /// Constructs a ControlScheduler which schedules units of work on the given control.
        /// </summary>
        /// <param name="control">Control for scheduling work.</param>
        /// <exception cref="System.ArgumentNullException">'control' is null.</exception>
        public ControlScheduler(Control control)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }

            _control = control;            
        }

        /// <summary>
        /// Schedules an action to be executed.
        /// </summary>
        /// <typeparam name="TState">The type of the state passed to the scheduled action.</typeparam>
        /// <param name="state">State passed to the action to be executed.</param>
        /// <param name="action">Action to be executed.</param>
        /// <returns>The disposable object used to cancel the scheduled action (best effort).</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="action"/> is null.</exception>
        public override IDisposable Schedule<TState>(TState state, Func<IScheduler, TState, IDisposable> action)
        {
            if (action == null) throw new ArgumentNullException("action");

            var d = new SingleAssignmentDisposable();

            // If the control is disposed or has no handle yet, nothing is posted and the returned
            // disposable stays empty, so the work is dropped silently.
            if (!_control.IsDisposed && _control.IsHandleCreated)
            {
                _control.BeginInvoke(
                    (Action)(() =>
                    {
                        // Disposing the returned object before the posted delegate runs skips the
                        // action.
                        if (!d.IsDisposed)
                        {
                            d.Disposable = action(this, state);
                        }
                    })
                );
            }

            return d;
        }

        public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            var dt = Scheduler.Normalize(dueTime);

            // A due time that normalizes to zero runs through the immediate path instead of a
            // timer.
            if (dt.Ticks == 0)
                return Schedule(state, action);

            Func<IScheduler, TState, IDisposable> curried = (_, state1) =>
            {
                var d = new MultipleAssignmentDisposable();

                var timer = new System.Windows.Forms.Timer();
                timer.Tick +=
                    (sender, args) =>
                    {
                        // The tick and the disposal both swap the timer out with
                        // Interlocked.Exchange. Whichever comes first wins, so the action runs at
                        // most once.
                        var t = Interlocked.Exchange(ref timer, null);
                        if (t == null)
                            return;

                        try
                        {
                            d.Disposable = action(this, state1);
                        }
                        finally
                        {
                            t.Stop();
                            action = null;
                        }
                    };
                // Sub-millisecond delays truncate to 0, so the interval is raised to 1. For
                // example, 0.4 ms gives (int)0.4 = 0, then Max(1, 0) = 1.
                timer.Interval = Math.Max(1, (int)dt.TotalMilliseconds);
                timer.Start();

                d.Disposable = Disposable.Create(() =>
                {
                    var t = Interlocked.Exchange(ref timer, null);
                    if (t == null)
                        return;

                    t.Stop();
                    action = (_1, _2) => Disposable.Empty;
                });

                return d;
            };
            // Off the UI thread, the timer setup is itself posted to the control through Schedule.
            // On the UI thread, the timer starts directly.
            if (_control.InvokeRequired)
            {
                return Schedule(state, curried);
            }
            else
            {
                return curried(this, state);
            }
        }

        public IDisposable SchedulePeriodic<TState>(TState state, TimeSpan period, Func<TState, TState> action)
        {
            // Periods under 1 ms are rejected; for example, 0.5 ms throws, since the interval
            // below is the truncated whole-millisecond count.
            if (period.TotalMilliseconds < 1d)
            {
                throw new ArgumentOutOfRangeException("period");
            }

            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            Func<IScheduler, TState, IDisposable> curried = (scheduler1, state1) =>
            {
                var timer = new System.Windows.Forms.Timer();
                timer.Tick +=
                    delegate
                    {
                        // Each tick passes the previous state to the action and keeps the result
                        // for the next tick.
                        state1 = action(state1);
                    };
                timer.Interval = (int)period.TotalMilliseconds;
                timer.Start();

                return Disposable.Create(() =>
                {
                    var t = Interlocked.Exchange(ref timer, null);
                    if (t == null)
                        return;

                    t.Stop();
                    action = a => a;
                });
            };
            if (_control.InvokeRequired)
            {
                return Schedule(state, curried);
            }
            else
            {
                return curried(this, state);
            }

        }

    }
}
