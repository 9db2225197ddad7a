/*
 * Keeps a module's settings as a table of string keys and string values, filled from the child
 * elements of a module XML element and written back as one element per entry. The named properties
 * read and write that same table through GetPropertyValue and SetPropertyValue, so callers cannot
 * tell an empty value from a missing entry.
 */
using Renvetec.Core;
using System;
using System.Collections;
using System.Xml;

namespace SeldaVio.Renvetec
{
    public class Module : ICloneable
    {
        #region Core
        /// <summary>
        /// The reader must be on the module element. Whitespace and text nodes have an empty local
        /// name and are skipped. The next node named module, normally the end tag, stops the read.
        /// Any other element becomes a property key, with its text as the value.
        /// </summary>
        public void ReadModule(XmlTextReader reader)
        {
            ArgHelper.AssertNotNull(reader, "reader");
            ArgHelper.AssertEquals(reader.LocalName, "module", "reader.LocalName");
            while (reader.Read())
            {
                switch (reader.LocalName)
                {
                    case "":
                        continue;
                    case "module":
                        return;
                    default:
                        SetPropertyValue(reader.LocalName, reader.ReadString());
                        break;
                }
            }
        }
        public void WriteModule(XmlTextWriter writer)
        {
            ArgHelper.AssertNotNull(writer, "writer");
            writer.WriteStartElement("module");
            foreach (string key in _properties.Keys)
            {
                writer.WriteElementString(key, (string)_properties[key]);
            }
            writer.WriteEndElement();
        }
        public bool HasProperty(string prop)
        {
            return _properties.ContainsKey(prop);
        }
        public void SetPropertyValue(string prop, string value)
        {
            // Null or empty removes the key, so HasProperty stays false for blank values and no
            // empty element is written.
            if (String.IsNullOrEmpty(value)) _properties.Remove(prop);
            else _properties[prop] = value;
        }
        public string GetPropertyValue(string prop)
        {
            string val = (string)_properties[prop];
            // A missing key comes back from the Hashtable as null and is returned here as an empty
            // string.
            if (String.IsNullOrEmpty(val)) return String.Empty;
            else return val;
        }
        #endregion
        #region Properties
        public string Name { get { return GetPropertyValue("name"); } set { SetPropertyValue("name", value); } }
        public string Version { get { return Utilities.Join(".", "0", Major, Minor, Build); } }
        public string Major { get { return GetPropertyValue("major"); } set { SetPropertyValue("major", value); } }
        public string Minor { get { return GetPropertyValue("minor"); } set { SetPropertyValue("minor", value); } }
        public string Build { get { return GetPropertyValue("build"); } set { SetPropertyValue("build", value); } }
        public string Tag { get { return GetPropertyValue("tag"); } set { SetPropertyValue("tag", value); } }
        #endregion
        readonly Hashtable _properties = new Hashtable();
        #region ICloneable Members
        public object Clone()
        {
            Module m = new Module();
            foreach (DictionaryEntry de in _properties)
                m._properties[de.Key] = de.Value;
            return m;
        }
        #endregion
    }
}
