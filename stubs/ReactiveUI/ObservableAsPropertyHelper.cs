// A small stand-in for ReactiveUI 6.x (ObservableAsPropertyHelper, ToProperty), written from its
// callers here, handing on to System.Reactive 3.1.1.
using System;
using System.Linq.Expressions;
using System.Reactive.Linq;

namespace ReactiveUI
{
    /// <summary>
    /// Backs a read-only property with an observable: Value is the latest value (the initial value
    /// until the first one arrives), and each new distinct value raises the owner's property change.
    /// Values are taken on the thread that produces them. Errors end the updates and go to
    /// ThrownExceptions.
    /// </summary>
    public sealed class ObservableAsPropertyHelper<T> : IDisposable
    {
        private readonly IObservable<T> _source;
        private readonly Action _onChanged;
        private readonly ExceptionSubject _thrownExceptions = new ExceptionSubject();
        private IDisposable _subscription;
        private T _lastValue;

        internal ObservableAsPropertyHelper(IObservable<T> source, Action onChanged, T initialValue)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _onChanged = onChanged;
            _lastValue = initialValue;
        }

        public T Value => _lastValue;

        public IObservable<Exception> ThrownExceptions => _thrownExceptions;

        internal void Connect()
        {
            _subscription = _source.DistinctUntilChanged().Subscribe(
                value =>
                {
                    _lastValue = value;
                    _onChanged();
                },
                _thrownExceptions.OnNext);
        }

        public void Dispose()
        {
            _subscription?.Dispose();
            _subscription = null;
        }
    }

    public static class OAPHCreationHelperMixin
    {
        public static ObservableAsPropertyHelper<TRet> ToProperty<TObj, TRet>(this IObservable<TRet> This, TObj source,
            Expression<Func<TObj, TRet>> property, TRet initialValue = default(TRet)) where TObj : ReactiveObject
        {
            var helper = Create(This, source, property, initialValue);
            helper.Connect();
            return helper;
        }

        /// <summary>
        /// The helper is stored in result before the first value arrives, so a value produced
        /// during the call already finds the backing field set.
        /// </summary>
        public static ObservableAsPropertyHelper<TRet> ToProperty<TObj, TRet>(this IObservable<TRet> This, TObj source,
            Expression<Func<TObj, TRet>> property, out ObservableAsPropertyHelper<TRet> result,
            TRet initialValue = default(TRet)) where TObj : ReactiveObject
        {
            var helper = Create(This, source, property, initialValue);
            result = helper;
            helper.Connect();
            return helper;
        }

        static ObservableAsPropertyHelper<TRet> Create<TObj, TRet>(IObservable<TRet> observable, TObj source,
            Expression<Func<TObj, TRet>> property, TRet initialValue) where TObj : ReactiveObject
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            var name = Reflection.GetPropertyName(property);
            return new ObservableAsPropertyHelper<TRet>(observable, () => source.RaisePropertyChanged(name), initialValue);
        }
    }
}
