using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Debug = System.Diagnostics.Debug;
using Delegate = System.Delegate;


namespace Renvetec.Controls
{
    /// <summary>
    /// Encapsulate an event's sender and arguments
    /// </summary>
    public class Event<T> where T : EventArgs
    {
        object sender;
        T eventArgs;

        public object Sender
        {
            get => sender;
            set => sender = value;
        }

        public T EventArgs
        {
            get => eventArgs;
            set => eventArgs = value;
        }
    }

    /// <summary>
    /// Helper class to batch events up and handle them on the correct thread
    /// </summary>
    public class BulkEventHandler<T> where T : EventArgs
    {
        /// <summary>
        /// The dispatcher control picks the UI thread that batches are handed to.
        /// </summary>
        public BulkEventHandler(Control dispatcher)
        {
            Dispatcher = dispatcher;
        }

        public Control Dispatcher { get; set; }

        List<Event<T>> _events = new List<Event<T>>();
        readonly object _eventsLock = new object();

        /// <summary>
        /// Method to call to batch up the event for the right thread
        /// </summary>
        public void Dispatch(object sender, T eventArgs, System.Action<List<Event<T>>> handler)
        {
            lock (_eventsLock)
            {
                // Every event is queued; only the one that finds the list empty schedules a flush,
                // and later events join that pending batch.
                _events.Add(new Event<T> {Sender = sender, EventArgs = eventArgs});

                // Initiate event propagation if we're the first
                if (_events.Count > 1)
                    return;
            }

            // Once the dispatcher is disposed, queued events stay in the list and no handler runs.
            if (Dispatcher.IsDisposed)
                return;

            // A control whose handle is gone (a closed dialog under Mono) can't be invoked on; its
            // items are refreshed here, as .NET does for a control without a handle. One not shown
            // yet (a module on a hidden tab) is invoked on through its window's handle, as in .NET.
            var marshal = Dispatcher.IsHandleCreated ? Dispatcher : Dispatcher.TopLevelControl;
            if (marshal != null && marshal.IsHandleCreated && marshal.InvokeRequired)
            {
                Dispatcher.BeginInvoke(new System.Action(() => Invoke(handler)));
            }
            else Invoke(handler);
        }

        void Invoke(System.Action<List<Event<T>>> handler)
        {
            List<Event<T>> events = null;
            lock (_eventsLock)
            {
                // An empty list means an earlier flush already took these events.
                if (_events.Count > 0)
                {
                    // The full list is swapped for a new one under the lock, so events arriving
                    // while the handler runs start a fresh batch and schedule their own flush.
                    events = _events;
                    _events = new List<Event<T>>();
                }
            }

            // Invoke outside the lock to avoid keep the lock
            // for the seconday thread.
            if (events != null)
                handler(events);
        }
    }
}
