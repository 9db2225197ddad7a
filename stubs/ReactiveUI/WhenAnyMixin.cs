// A small stand-in for ReactiveUI 6.x (WhenAnyValue, WhenAnyObservable, ObservableForProperty,
// BindTo), written from its callers here, handing on to System.Reactive 3.1.1.
using System;
using System.Linq.Expressions;
using System.Reactive.Linq;

namespace ReactiveUI
{
    /// <summary>
    /// Watches property chains of an object and turns them into observables: ObserveValues builds
    /// the chain's value stream, skips the first value for ObservableForProperty but keeps it for
    /// WhenAnyValue, and drops repeated values. The overloads of WhenAnyValue that take several
    /// properties join one stream per property with CombineLatest, so they emit nothing until every
    /// property has given a value. WhenAnyObservable follows whichever observable the chain holds,
    /// and BindTo writes each value into a target chain. Unlike ReactiveUI, whose IObservedChange
    /// also carries the watched Expression, a change here holds only its sender and value.
    /// </summary>
    public interface IObservedChange<out TSender, out TValue>
    {
        TSender Sender { get; }

        TValue Value { get; }
    }

    internal sealed class ObservedChange<TSender, TValue> : IObservedChange<TSender, TValue>
    {
        public ObservedChange(TSender sender, TValue value)
        {
            Sender = sender;
            Value = value;
        }

        public TSender Sender { get; }

        public TValue Value { get; }
    }

    public static class ReactiveNotifyPropertyChangedMixin
    {
        /// <summary>
        /// Changes of the property chain, without its current value: only later changes emit.
        /// Repeats of the same value are dropped.
        /// </summary>
        public static IObservable<IObservedChange<TSender, TValue>> ObservableForProperty<TSender, TValue>(
            this TSender This, Expression<Func<TSender, TValue>> property) where TSender : class
        {
            return ObserveValues(This, property, skipInitial: true)
                .Select(value => (IObservedChange<TSender, TValue>)new ObservedChange<TSender, TValue>(This, value));
        }

        public static IObservable<TRet> ObservableForProperty<TSender, TValue, TRet>(
            this TSender This, Expression<Func<TSender, TValue>> property, Func<TValue, TRet> selector) where TSender : class
        {
            return ObserveValues(This, property, skipInitial: true).Select(selector);
        }

        internal static IObservable<TValue> ObserveValues<TSender, TValue>(TSender sender, Expression<Func<TSender, TValue>> property, bool skipInitial)
        {
            if (sender == null) throw new ArgumentNullException(nameof(sender));

            var values = Reflection.ObserveChain(sender, Reflection.GetMemberChain(property));
            if (skipInitial) values = values.Skip(1);
            return values.DistinctUntilChanged().Select(value => (TValue)value);
        }
    }

    public static class WhenAnyMixin
    {
        /// <summary>
        /// The property chain's current value at once, then each change.
        /// </summary>
        public static IObservable<TRet> WhenAnyValue<TSender, TRet>(this TSender This,
            Expression<Func<TSender, TRet>> property1) where TSender : class
        {
            return ReactiveNotifyPropertyChangedMixin.ObserveValues(This, property1, false);
        }

        public static IObservable<Tuple<T1, T2>> WhenAnyValue<TSender, T1, T2>(this TSender This,
            Expression<Func<TSender, T1>> property1,
            Expression<Func<TSender, T2>> property2) where TSender : class
        {
            return This.WhenAnyValue(property1).CombineLatest(This.WhenAnyValue(property2), Tuple.Create);
        }

        public static IObservable<TRet> WhenAnyValue<TSender, TRet, T1, T2, T3>(this TSender This,
            Expression<Func<TSender, T1>> property1,
            Expression<Func<TSender, T2>> property2,
            Expression<Func<TSender, T3>> property3,
            Func<T1, T2, T3, TRet> selector) where TSender : class
        {
            return This.WhenAnyValue(property1).CombineLatest(
                This.WhenAnyValue(property2),
                This.WhenAnyValue(property3),
                selector);
        }

        public static IObservable<Tuple<T1, T2, T3, T4>> WhenAnyValue<TSender, T1, T2, T3, T4>(this TSender This,
            Expression<Func<TSender, T1>> property1,
            Expression<Func<TSender, T2>> property2,
            Expression<Func<TSender, T3>> property3,
            Expression<Func<TSender, T4>> property4) where TSender : class
        {
            return This.WhenAnyValue(property1, property2, property3, property4, Tuple.Create);
        }

        public static IObservable<TRet> WhenAnyValue<TSender, TRet, T1, T2, T3, T4>(this TSender This,
            Expression<Func<TSender, T1>> property1,
            Expression<Func<TSender, T2>> property2,
            Expression<Func<TSender, T3>> property3,
            Expression<Func<TSender, T4>> property4,
            Func<T1, T2, T3, T4, TRet> selector) where TSender : class
        {
            return This.WhenAnyValue(property1).CombineLatest(
                This.WhenAnyValue(property2),
                This.WhenAnyValue(property3),
                This.WhenAnyValue(property4),
                selector);
        }

        public static IObservable<Tuple<T1, T2, T3, T4, T5>> WhenAnyValue<TSender, T1, T2, T3, T4, T5>(this TSender This,
            Expression<Func<TSender, T1>> property1,
            Expression<Func<TSender, T2>> property2,
            Expression<Func<TSender, T3>> property3,
            Expression<Func<TSender, T4>> property4,
            Expression<Func<TSender, T5>> property5) where TSender : class
        {
            return This.WhenAnyValue(property1).CombineLatest(
                This.WhenAnyValue(property2),
                This.WhenAnyValue(property3),
                This.WhenAnyValue(property4),
                This.WhenAnyValue(property5),
                Tuple.Create);
        }

        /// <summary>
        /// The values of whichever observable the property chain currently holds; a new holder
        /// replaces the old subscription, and null holds nothing.
        /// </summary>
        public static IObservable<TRet> WhenAnyObservable<TSender, TRet>(this TSender This,
            Expression<Func<TSender, IObservable<TRet>>> observable) where TSender : class
        {
            return This.WhenAnyValue(observable)
                .Select(inner => inner ?? Observable.Never<TRet>())
                .Switch();
        }
    }

    public static class BindingMixins
    {
        /// <summary>
        /// Writes each value into the target's property chain as it arrives, on the thread it arrives
        /// on. Disposing stops the writes.
        /// </summary>
        public static IDisposable BindTo<TValue, TTarget, TTValue>(this IObservable<TValue> This, TTarget target,
            Expression<Func<TTarget, TTValue>> property) where TTarget : class
        {
            if (target == null) throw new ArgumentNullException(nameof(target));

            var chain = Reflection.GetMemberChain(property);
            return This.Subscribe(value =>
            {
                object owner = target;
                for (var i = 0; i < chain.Length - 1 && owner != null; i++)
                    owner = Reflection.GetValue(chain[i], owner);

                // A null link in the middle leaves nothing to write to.
                if (owner != null)
                    Reflection.SetValue(chain[chain.Length - 1], owner, value);
            });
        }
    }
}
