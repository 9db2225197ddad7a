using System.Collections.ObjectModel;

namespace Renvetec.Framework
{
    /// <summary>
    /// One named setting of a stream (or the options offered for it: a list or a Range).
    /// </summary>
    public class StreamSetting
    {
        public StreamSetting(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// A stream's settings by name.
    /// </summary>
    public class StreamSettingCollection : KeyedCollection<string, StreamSetting>
    {
        protected override string GetKeyForItem(StreamSetting item)
        {
            return item.Name;
        }
    }

    /// <summary>
    /// The lowest and highest value a setting allows.
    /// </summary>
    public struct Range<T>
    {
        public Range(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; private set; }
        public T Max { get; private set; }
    }
}
