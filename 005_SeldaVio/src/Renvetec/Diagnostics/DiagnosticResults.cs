/*
 * Reads a "pdDiagnostics" element into a list of Diagnostic objects, one for each pdDiag child.
 * Each Diagnostic decodes and parses its own embedded document. The list can also be edited
 * directly.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SeldaVio.Renvetec.Diagnostics
{
    public class DiagnosticResults : IXmlSerializable
    {
        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Stops at the pdDiagnostics end tag, or at once for &lt;pdDiagnostics/&gt;.
        /// Diagnostic.ReadXml leaves the reader on the pdDiag end tag, so the next Read moves to
        /// the following sibling.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            do
            {
                switch (reader.LocalName)
                {
                    case "pdDiagnostics":
                        if (reader.NodeType == XmlNodeType.EndElement ||
                            reader.IsEmptyElement)
                        {
                            return;
                        }
                        continue;

                    case "pdDiag":
                        var diagnostic = new Diagnostic();
                        diagnostic.ReadXml(reader);
                        // Parsed diagnostics are appended to whatever the list already holds.
                        _entries.Add(diagnostic);
                        continue;
                }
            } while (reader.Read());
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }

        #endregion

        public void AddEntry(Diagnostic entry)
        {
            _entries.Add(entry);
        }

        public void RemoveEntry(Diagnostic entry)
        {
            _entries.Remove(entry);
        }

        public bool ContainsEntry(Diagnostic entry)
        {
            return _entries.Contains(entry);
        }

        public Diagnostic[] Entries
        {
            // Returns a new array on each call; changing it does not affect the stored list.
            get { return (Diagnostic[]) _entries.ToArray(typeof (Diagnostic)); }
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
        /// Parses the string and appends its diagnostics instead of replacing the current ones.
        /// </summary>
        public void FromXml(string xml)
        {
            using (var xmlString = new global::Renvetec.Core.Xml.XmlStringReader(xml))
            {
                ReadXml(xmlString);
            }
        }

        /// <summary>
        /// Holds the Diagnostic objects in the order they were read or added.
        /// </summary>
        private readonly ArrayList _entries = new ArrayList();
    }
}
