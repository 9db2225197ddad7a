// A small stand-in for ReactiveUI 6.x (ReactiveObject), written from its callers here, handing on
// to System.Reactive 3.1.1 for the Changed stream.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;

namespace ReactiveUI
{
    public interface IReactivePropertyChangedEventArgs<out TSender>
    {
        TSender Sender { get; }

        string PropertyName { get; }
    }

    public class ReactivePropertyChangedEventArgs<TSender> : PropertyChangedEventArgs, IReactivePropertyChangedEventArgs<TSender>
    {
        public ReactivePropertyChangedEventArgs(TSender sender, string propertyName)
            : base(propertyName)
        {
            Sender = sender;
        }

        public TSender Sender { get; }
    }

    /// <summary>
    /// A view-model base: every property change is raised both as INotifyPropertyChanged (for
    /// bindings) and on the Changed stream.
    /// </summary>
    public class ReactiveObject : INotifyPropertyChanged
    {
        private readonly Subject<IReactivePropertyChangedEventArgs<ReactiveObject>> _changed =
            new Subject<IReactivePropertyChangedEventArgs<ReactiveObject>>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// One notification per changed property, after the new value is stored.
        /// </summary>
        public IObservable<IReactivePropertyChangedEventArgs<ReactiveObject>> Changed => _changed.AsObservable();

        internal void RaisePropertyChanged(string propertyName)
        {
            var args = new ReactivePropertyChangedEventArgs<ReactiveObject>(this, propertyName);
            PropertyChanged?.Invoke(this, args);
            _changed.OnNext(args);
        }
    }

    public static class IReactiveObjectExtensions
    {
        /// <summary>
        /// Stores newValue and raises the change only if it differs (by default equality) from the
        /// field. Returns the new value either way.
        /// </summary>
        public static TRet RaiseAndSetIfChanged<TObj, TRet>(this TObj This, ref TRet backingField, TRet newValue,
            [CallerMemberName] string propertyName = null) where TObj : ReactiveObject
        {
            if (propertyName == null)
                throw new ArgumentNullException(nameof(propertyName));

            if (EqualityComparer<TRet>.Default.Equals(backingField, newValue))
                return newValue;

            backingField = newValue;
            This.RaisePropertyChanged(propertyName);
            return newValue;
        }
    }
}
