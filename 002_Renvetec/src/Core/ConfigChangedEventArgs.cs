/*
 * Event data naming a key and holding separate list copies of its items before and after a change.
 */
using System;
using System.Collections.Generic;

namespace Renvetec.Core
{
    public class ConfigChangedEventArgs : EventArgs
    {
        public string Key { get; private set; }
        public List<string> OldItems { get; private set; }
        public List<string> NewItems { get; private set; }

        public ConfigChangedEventArgs(string key, IEnumerable<string> oldItems, IEnumerable<string> newItems)
        {
            Key = key;
            // Copying throws on a null sequence.
            NewItems = new List<string>(newItems);
            OldItems = new List<string>(oldItems);
        }
    }
}
