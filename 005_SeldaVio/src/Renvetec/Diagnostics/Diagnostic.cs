/*
 * Reads one diagnostic report, made up of a context, a diagnostic code and a list of entries whose
 * concrete type depends on that code. GetDiagnosticEntry creates a MediaStateDiagnosticEntry for
 * code 20160 and an UnknownDiagnosticEntry for any other code, and each entry parses itself.
 * Writing and schema are not supported, and entries can also be added or removed by hand.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Renvetec.Core;

namespace SeldaVio.Renvetec.Diagnostics
{
    public class Diagnostic : IXmlSerializable
    {
        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            throw new NotSupportedException();
        }

        public void ReadXml(XmlReader reader)
        {
            // A "pdDiag" element holds an XML-encoded document; it is decoded and parsed
            // recursively. ReadString stops on the closing tag, so the caller's next Read reaches
            // the following element.
            if (reader.LocalName == "pdDiag")
            {
                string diagnosticXml = reader.ReadString();
                if (!string.IsNullOrEmpty(diagnosticXml))
                {
                    using (var diagReader = new global::Renvetec.Core.Xml.XmlStringReader(diagnosticXml))
                    {
                        ReadXml(diagReader);
                    }
                }

                return;
            }

            // Runs until the end tag of "root" or "pdDiag", or until either is an empty element.
            // Any other node name is passed over by the next Read.
            do
            {
                switch (reader.LocalName)
                {
                    case "root":
                    case "pdDiag":
                        // An opening root tag continues into its children, while <root/> returns
                        // at once with nothing read.
                        if (reader.NodeType == XmlNodeType.EndElement ||
                            reader.IsEmptyElement)
                        {
                            return;
                        }
                        continue;

                    case "context":
                        Context = reader.ReadString();
                        continue;

                    case "objId":
                        // Text that does not parse leaves the code at 0.
                        DiagCode = Utilities.TryParse(reader.ReadString(), 0);
                        continue;

                    case "entries":
                        continue;

                    case "entry":
                        // Uses the code read so far. If entries come before objId, the code is
                        // still 0 and every entry becomes an UnknownDiagnosticEntry.
                        IDiagnosticEntry entry = GetDiagnosticEntry(DiagCode);
                        entry.ReadXml(reader);
                        _entries.Add(entry);
                        continue;
                }
            } while (reader.Read());
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }

        #endregion

        protected static IDiagnosticEntry GetDiagnosticEntry(int diagCode)
        {
            // Only an exact match with 20160 selects MediaStateDiagnosticEntry; for example, code
            // 20161 gets an UnknownDiagnosticEntry that keeps the raw XML.
            return diagCode == MediaStateDiagnosticEntry.DiagnosticId
                   ? new MediaStateDiagnosticEntry()
                   : new UnknownDiagnosticEntry() as IDiagnosticEntry;
        }

        public void AddEntry(IDiagnosticEntry entry)
        {
            _entries.Add(entry);
        }

        public void RemoveEntry(IDiagnosticEntry entry)
        {
            _entries.Remove(entry);
        }

        public bool ContainsEntry(IDiagnosticEntry entry)
        {
            return _entries.Contains(entry);
        }

        public string Context { get; set; }
        public int DiagCode { get; set; }

        public IDiagnosticEntry[] Entries
        {
            // Returns a new array on each call, so changing that array does not touch the stored
            // list.
            get { return (IDiagnosticEntry[]) _entries.ToArray(typeof (IDiagnosticEntry)); }
        }

        public int EntryCount
        {
            get { return _entries.Count; }
        }

        private readonly ArrayList _entries = new ArrayList();
    }
}
