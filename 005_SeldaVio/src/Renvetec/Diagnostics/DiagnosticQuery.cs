/*
 * Holds a list of DiagnosticQueryEntry objects and converts it to and from an "entries" element.
 * Each entry reads and writes its own "entry" child. ToXml and FromXml wrap WriteXml and ReadXml
 * with the string writer and reader from Renvetec.Core.Xml.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SeldaVio.Renvetec.Diagnostics
{
    public class DiagnosticQuery : IXmlSerializable
    {
        #region IXmlSerializable Members
        public XmlSchema GetSchema()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Stops at the entries end tag, or at once for &lt;entries/&gt;. Each entry's ReadXml
        /// returns on its own end tag, so the next Read reaches the following sibling.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            do
            {
                switch (reader.LocalName)
                {
                    case "entries":
                        if (reader.NodeType == XmlNodeType.EndElement ||
                            reader.IsEmptyElement)
                        {
                            return;
                        }
                        continue;

                    case "entry":
                        var entry = new DiagnosticQueryEntry();
                        entry.ReadXml(reader);
                        // Parsed entries are appended to the existing list, so reading twice into
                        // one object doubles the entries.
                        _entries.Add(entry);
                        continue;
                }
            } while (reader.Read());
        }

        public void WriteXml(XmlWriter writer)
        {
            // For example, one entry with context "cam" and code 20160 produces <entries><entry
            // context="cam"><diags><diag>20160</diag></diags></entry></entries>.
            writer.WriteStartElement("entries");
            foreach (DiagnosticQueryEntry entry in _entries)
                entry.WriteXml(writer);

            writer.WriteEndElement();
        }

        #endregion

        /// <summary>
        /// Duplicates are allowed here, unlike AddDiagCode; RemoveEntry takes out only the first
        /// matching occurrence.
        /// </summary>
        public void AddEntry(DiagnosticQueryEntry entry)
        {
            _entries.Add(entry);
        }

        public void RemoveEntry(DiagnosticQueryEntry entry)
        {
            _entries.Remove(entry);
        }

        public bool ContainsEntry(DiagnosticQueryEntry entry)
        {
            return _entries.Contains(entry);
        }

        public DiagnosticQueryEntry[] Entries
        {
            // Returns a copy of the list as an array.
            get { return (DiagnosticQueryEntry[]) _entries.ToArray(typeof(DiagnosticQueryEntry)); }
        }

        public int EntryCount
        {
            get { return _entries.Count; }
        }

        public string ToXml()
        {
            using (var xmlString = new global::Renvetec.Core.Xml.XmlStringWriter())
            {
                WriteXml(xmlString);
                return xmlString.ToString();
            }
        }

        /// <summary>
        /// Adds to the current entries instead of replacing them.
        /// </summary>
        public void FromXml(string xml)
        {
            using (var xmlString = new global::Renvetec.Core.Xml.XmlStringReader(xml))
            {
                ReadXml(xmlString);
            }
        }

        private readonly ArrayList _entries = new ArrayList();
    }
}
