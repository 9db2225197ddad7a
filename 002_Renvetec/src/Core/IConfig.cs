/*
 * Declares a key/value configuration store: loading with no argument, from a string or from a
 * file, saving, typed setters and getters for strings, booleans, longs and lists of each, deleting
 * a section or subsection and clearing, with changes published through the ChangedItems
 * observable. A separate interface supplies the config file path.
 */
using System;
using System.Collections.Generic;

namespace Renvetec.Core
{
    public interface IConfig
    {
        void Load();
        void LoadFromString(string data);
        void LoadFromFile(string file);
        void Save();
        void Set(string key, string value);
        void Set(string key, bool value);
        void Set(string key, long value);
        void Set(string key, IEnumerable<string> values);
        void Set(string key, IEnumerable<bool> values);
        void Set(string key, IEnumerable<long> values);
        string Read(string key, string defaultValue = null);
        bool Read(string key, bool defaultValue);
        long Read(string key, long defaultValue);
        List<string> GetStringList(string key);
        List<bool> GetBoolList(string key);
        List<long> GetLongList(string key);
        IObservable<ConfigChangedEventArgs> ChangedItems { get; }

        void DeleteSection(string section, string subsection = null);
        void Clear();
    }
    
    public interface IConfigFileLocator
    {
        string GetConfigFilePath();
    }
}
