/*
 * Holds one configuration key with its section, optional subsection and value, the text written
 * before and after it, and whether it appears bare, without a value. ToString renders
 * section.subsection.key=value, dropping the subsection when empty and the =value part when bare.
 */
namespace Renvetec.Core
{
    public class ConfigEntry
    {
        public ConfigEntry(string section, string subsection, string prefix, string key, string value, string suffix, bool isBare)
        {
            Section = section;
            Subsection = subsection;
            Prefix = prefix;
            Key = key;
            Value = value;
            Suffix = suffix;
            IsBare = isBare;
        }
        /// <summary>
        /// Leaves Value and Suffix null and IsBare false, with a tab as prefix.
        /// </summary>
        public ConfigEntry(string section, string subsection, string key)
        {
            Section = section;
            Subsection = subsection;
            Prefix = "\t";
            Key = key;
        }

        public string Section { get; set; }
        public string Subsection { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public string Suffix { get; set; }
        public bool IsBare { get; set; }
        public string Prefix { get; set; }

        public override string ToString()
        {
            return Section + (string.IsNullOrEmpty(Subsection) ? "" : "." + Subsection) + "." + Key + (IsBare ? "" : "=" + Value);
        }
    }
}
