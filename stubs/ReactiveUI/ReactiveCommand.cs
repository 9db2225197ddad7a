// A small stand-in for ReactiveUI 6.x (ReactiveCommand, ReactiveCommand<T>, InvokeCommand),
// written from its callers here, handing on to System.Reactive 3.1.1.
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ReactiveUI
{
    public interface IReactiveCommand : ICommand
    {
        /// <summary>
        /// Whether the command may run now: its own condition, and no run in progress. The current
        /// state comes first, then each change.
        /// </summary>
        IObservable<bool> CanExecuteObservable { get; }

        /// <summary>
        /// True while at least one run is in progress. The current state comes first.
        /// </summary>
        IObservable<bool> IsExecuting { get; }

        /// <summary>
        /// Errors of runs and of the condition. Unobserved ones are rethrown on the main thread.
        /// </summary>
        IObservable<Exception> ThrownExceptions { get; }
    }

    public static class ReactiveCommand
    {
        /// <summary>
        /// A command whose result is its parameter; subscribers see each Execute(parameter).
        /// </summary>
        public static ReactiveCommand<object> Create(IObservable<bool> canExecute = null)
        {
            return new ReactiveCommand<object>(canExecute, parameter => Observable.Return(parameter), null);
        }

        public static ReactiveCommand<T> CreateAsyncTask<T>(Func<object, Task<T>> executeAsync, IScheduler scheduler = null)
        {
            return CreateAsyncTask(null, executeAsync, scheduler);
        }

        public static ReactiveCommand<T> CreateAsyncTask<T>(IObservable<bool> canExecute, Func<object, Task<T>> executeAsync, IScheduler scheduler = null)
        {
            if (executeAsync == null) throw new ArgumentNullException(nameof(executeAsync));
            return new ReactiveCommand<T>(canExecute, parameter => executeAsync(parameter).ToObservable(), scheduler);
        }

        public static ReactiveCommand<Unit> CreateAsyncTask(Func<object, Task> executeAsync, IScheduler scheduler = null)
        {
            return CreateAsyncTask(null, executeAsync, scheduler);
        }

        public static ReactiveCommand<Unit> CreateAsyncTask(IObservable<bool> canExecute, Func<object, Task> executeAsync, IScheduler scheduler = null)
        {
            if (executeAsync == null) throw new ArgumentNullException(nameof(executeAsync));
            return new ReactiveCommand<Unit>(canExecute, parameter => executeAsync(parameter).ToObservable(), scheduler);
        }
    }

    /// <summary>
    /// A command that runs asynchronous work and reports its results (as an IObservable), whether it
    /// is running, and its errors. A run starts on the calling thread; its results, and the end of
    /// the run, are delivered on the scheduler (RxApp.MainThreadScheduler unless given). Runs do not
    /// overlap through CanExecute, but ExecuteAsync does not check it.
    /// </summary>
    public class ReactiveCommand<T> : IReactiveCommand, IObservable<T>
    {
        private readonly Func<object, IObservable<T>> _executeAsync;
        private readonly IScheduler _scheduler;
        private readonly Subject<T> _results = new Subject<T>();
        private readonly BehaviorSubject<bool> _isExecuting = new BehaviorSubject<bool>(false);
        private readonly ExceptionSubject _thrownExceptions = new ExceptionSubject();
        private readonly IObservable<bool> _canExecute;
        private int _inflightCount;
        private bool _canExecuteLatest;

        internal ReactiveCommand(IObservable<bool> canExecute, Func<object, IObservable<T>> executeAsync, IScheduler scheduler)
        {
            _executeAsync = executeAsync;
            _scheduler = scheduler ?? RxApp.MainThreadScheduler;

            var published = (canExecute ?? Observable.Return(true))
                .CombineLatest(_isExecuting, (allowed, running) => allowed && !running)
                .Catch<bool, Exception>(ex =>
                {
                    _thrownExceptions.OnNext(ex);
                    return Observable.Return(false);
                })
                .DistinctUntilChanged()
                .Do(value =>
                {
                    _canExecuteLatest = value;
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                })
                .Publish();
            published.Connect();
            _canExecute = published;
        }

        public event EventHandler CanExecuteChanged;

        public IObservable<bool> CanExecuteObservable =>
            Observable.Defer(() => _canExecute.StartWith(_canExecuteLatest)).DistinctUntilChanged();

        public IObservable<bool> IsExecuting => _isExecuting.DistinctUntilChanged();

        public IObservable<Exception> ThrownExceptions => _thrownExceptions;

        public bool CanExecute(object parameter)
        {
            return _canExecuteLatest;
        }

        /// <summary>
        /// Runs the command and forgets it: the result goes to subscribers, errors to
        /// ThrownExceptions.
        /// </summary>
        public void Execute(object parameter)
        {
            ExecuteAsync(parameter).Catch(Observable.Empty<T>()).Subscribe();
        }

        /// <summary>
        /// Runs the command when subscribed (the returned observable is shared, so once). It yields
        /// the run's results, which command subscribers also see, and ends with the run.
        /// </summary>
        public IObservable<T> ExecuteAsync(object parameter = null)
        {
            return Observable.Create<T>(observer =>
            {
                if (Interlocked.Increment(ref _inflightCount) == 1) _isExecuting.OnNext(true);
                var done = Disposable.Create(() =>
                {
                    if (Interlocked.Decrement(ref _inflightCount) == 0) _isExecuting.OnNext(false);
                });

                IObservable<T> run;
                try
                {
                    run = _executeAsync(parameter);
                }
                catch (Exception ex)
                {
                    run = Observable.Throw<T>(ex);
                }

                return run
                    .ObserveOn(_scheduler)
                    .Do(_results.OnNext)
                    .Catch<T, Exception>(ex =>
                    {
                        _thrownExceptions.OnNext(ex);
                        return Observable.Throw<T>(ex);
                    })
                    .Finally(done.Dispose)
                    .Subscribe(observer);
            }).Publish().RefCount();
        }

        public Task<T> ExecuteAsyncTask(object parameter = null)
        {
            return ExecuteAsync(parameter).ToTask();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return _results.Subscribe(observer);
        }
    }

    public static class ReactiveCommandMixins
    {
        /// <summary>
        /// Executes the command with each value, when the command can execute at that moment.
        /// </summary>
        public static IDisposable InvokeCommand<T>(this IObservable<T> This, ICommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            return This.Subscribe(value =>
            {
                if (command.CanExecute(value)) command.Execute(value);
            });
        }
    }
}
