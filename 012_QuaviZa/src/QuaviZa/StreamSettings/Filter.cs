/*
 * Holds a switchable filter setting with a typed value, and keeps a string form of that value
 * updated for display through a subscription made in the constructor.
 */
using ReactiveUI;
using System.Reactive.Linq;

namespace QuaviZa.StreamSettings
{
    public class Filter<T> : ReactiveObject
    {
        private bool _enabled;
        private T _value;
        private string _valueText;

        public Filter (T initialValue)
        {
            Value = initialValue;

            // WhenAnyValue emits the current Value at once, so ValueText is filled here and then
            // follows every later change; writing ValueText never updates Value.
            this.WhenAnyValue(x => x.Value)
                .Select(x => x.ToString())
                .BindTo(this, x => x.ValueText);
        }

        public bool Enabled
        {
            get => _enabled;
            set => this.RaiseAndSetIfChanged(ref _enabled, value);
        }

        public T Value
        {
            get => _value;
            set => this.RaiseAndSetIfChanged(ref _value, value);
        }

        public string ValueText
        {
            get => _valueText;
            set => this.RaiseAndSetIfChanged(ref _valueText, value);
        }
    }
}
