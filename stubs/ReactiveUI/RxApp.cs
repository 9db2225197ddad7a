// A small stand-in for ReactiveUI 6.x (RxApp), written from its callers here, handing on to
// System.Reactive 3.1.1 for the schedulers.
using System;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Threading;

namespace ReactiveUI
{
    public static class RxApp
    {
        private static IScheduler _mainThreadScheduler;

        /// <summary>
        /// The UI thread's scheduler. The first read made on a thread that has a WinForms or WPF
        /// SynchronizationContext binds to that context for good; reads made before that, or on a
        /// thread without one, get the current-thread scheduler, so code outside a UI (tests,
        /// consoles) runs synchronously.
        /// </summary>
        public static IScheduler MainThreadScheduler
        {
            get
            {
                var scheduler = _mainThreadScheduler;
                if (scheduler != null) return scheduler;

                var context = SynchronizationContext.Current;
                if (!IsUiContext(context))
                    return CurrentThreadScheduler.Instance;

                Interlocked.CompareExchange(ref _mainThreadScheduler, new SynchronizationContextScheduler(context), null);
                return _mainThreadScheduler;
            }
        }

        public static IScheduler TaskpoolScheduler => TaskPoolScheduler.Default;

        /// <summary>
        /// By name, so this assembly needs neither WinForms nor WPF. Other contexts (the plain one,
        /// a test runner's) post to the thread pool and are not a UI thread.
        /// </summary>
        private static bool IsUiContext(SynchronizationContext context)
        {
            for (var type = context?.GetType(); type != null; type = type.BaseType)
            {
                if (type.FullName == "System.Windows.Forms.WindowsFormsSynchronizationContext" ||
                    type.FullName == "System.Windows.Threading.DispatcherSynchronizationContext")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Receives the errors of commands and property helpers that nobody observes. It throws them
        /// on the main thread, so an unhandled error is not silently lost.
        /// </summary>
        internal static void OnUnhandledException(Exception ex)
        {
            MainThreadScheduler.Schedule(() =>
            {
                throw new Exception(
                    "An OnError occurred on an object (usually ObservableAsPropertyHelper or ReactiveCommand) " +
                    "that would break a binding or command. Subscribe to its ThrownExceptions to handle it.", ex);
            });
        }
    }

    /// <summary>
    /// The ThrownExceptions stream of a command or property helper: errors go to its observers, or to
    /// RxApp when it has none.
    /// </summary>
    internal sealed class ExceptionSubject : IObservable<Exception>
    {
        private readonly Subject<Exception> _subject = new Subject<Exception>();

        public void OnNext(Exception ex)
        {
            if (_subject.HasObservers)
                _subject.OnNext(ex);
            else
                RxApp.OnUnhandledException(ex);
        }

        public IDisposable Subscribe(IObserver<Exception> observer)
        {
            return _subject.Subscribe(observer);
        }
    }
}
