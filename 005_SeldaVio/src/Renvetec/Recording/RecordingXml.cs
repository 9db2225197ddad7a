using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SeldaVio.Renvetec.Recording
{
    /// <summary>
    /// Shared reading and writing of the schedule XML. Elements are matched by local name, so a
    /// namespaced document reads the same as a plain one.
    /// </summary>
    internal static class RecordingXml
    {
        /// <summary>
        /// A null value gives no element, and a missing element reads back as null. An empty value
        /// gives an empty element, which reads back as empty even through an indenting writer.
        /// </summary>
        public static XElement Element(string name, string value)
        {
            if (value == null)
                return null;
            return value.Length == 0 ? new XElement(name) : new XElement(name, value);
        }

        public static XElement Element(string name, DateTime value)
        {
            // Round-trip form keeps the ticks and the kind, so a value reads back equal.
            return new XElement(name, XmlConvert.ToString(value, XmlDateTimeSerializationMode.RoundtripKind));
        }

        public static XElement Child(XElement parent, string name)
        {
            return parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        }

        public static string Text(XElement parent, string name)
        {
            var child = Child(parent, name);
            return child == null ? null : child.Value;
        }

        public static DateTime Date(XElement parent, string name)
        {
            var text = Text(parent, name);
            return text == null ? default(DateTime) : XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
        }

        /// <summary>
        /// The item elements inside the named list element; empty when the list is missing.
        /// </summary>
        public static IEnumerable<XElement> Items(XElement parent, string listName, string itemName)
        {
            var list = Child(parent, listName);
            return list == null
                ? Enumerable.Empty<XElement>()
                : list.Elements().Where(e => e.Name.LocalName == itemName);
        }

        /// <summary>
        /// Matches a member name, ignoring case; anything else, numbers included, gives the fallback.
        /// </summary>
        public static T ParseName<T>(string text, T fallback) where T : struct
        {
            var name = Enum.GetNames(typeof(T)).FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
            return name == null ? fallback : (T)Enum.Parse(typeof(T), name);
        }
    }
}
