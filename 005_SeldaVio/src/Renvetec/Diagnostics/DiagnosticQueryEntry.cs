/*
 * One query entry, made up of a context string and a list of diagnostic codes, in the form <entry
 * context="..."><diags><diag>n</diag>...</diags></entry>. ReadXml and WriteXml convert between
 * that XML and the fields, and AddDiagCode, RemoveDiagCode and ContainsCode edit or test the code
 * list.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Renvetec.Core;

namespace SeldaVio.Renvetec.Diagnostics
{
    public class DiagnosticQueryEntry : IXmlSerializable
    {
        public DiagnosticQueryEntry()
        {
            // Context starts empty rather than null, so WriteXml has a value to write as the
            // attribute.
            Context = string.Empty;
        }

        #region IXmlSerializable Members
        public XmlSchema GetSchema()
        {
            throw new NotSupportedException();
        }

        public void ReadXml(XmlReader reader)
        {
            do
            {
                switch (reader.LocalName)
                {
                    case "entry":
                        // XmlReader.GetAttribute returns null when the attribute is absent, so an
                        // entry without "context" leaves Context null.
                        if (reader.NodeType == XmlNodeType.Element)
                            Context = reader.GetAttribute("context");
                        // The start tag continues into the children, while <entry/> or the end tag
                        // ends the read.
                        if (reader.NodeType == XmlNodeType.EndElement ||
                            reader.IsEmptyElement)
                        {
                            return;
                        }
                        continue;

                    case "diags":
                        continue;

                    case "diag":
                        int diagCode = 0;
                        // Text that does not parse is skipped, and codes read here are appended
                        // without the duplicate check that AddDiagCode makes.
                        if (Utilities.TryParse(reader.ReadString(), ref diagCode))
                            _diagCodes.Add(diagCode);
                        continue;
                }
            } while (reader.Read());
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("entry");
            writer.WriteAttributeString("context", Context);
            writer.WriteStartElement("diags");
            // For example, codes 3 and 7 are written as <diag>3</diag><diag>7</diag> inside diags.
            foreach (int diagCode in DiagCodes)
                writer.WriteElementString("diag", diagCode.ToString());

            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        #endregion

        /// <summary>
        /// Keeps the codes distinct; adding a code that is already present does nothing.
        /// </summary>
        public void AddDiagCode(int code)
        {
            if (!_diagCodes.Contains(code))
                _diagCodes.Add(code);
        }

        public void RemoveDiagCode(int code)
        {
            _diagCodes.Remove(code);
        }

        public bool ContainsCode(int code)
        {
            return _diagCodes.Contains(code);
        }

        public string Context { get; set; }

        /// <summary>
        /// Returns a new int array copied from the list on each call.
        /// </summary>
        public int[] DiagCodes
        {
            get { return (int[]) _diagCodes.ToArray(typeof (int)); }
        }

        private readonly ArrayList _diagCodes = new ArrayList();
    }
}
