using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SeldaVio.Renvetec.Diagnostics
{
    public class UnknownDiagnosticEntry : IDiagnosticEntry
    {
        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            throw new NotSupportedException();
        }

        public void ReadXml(XmlReader reader)
        {
            // Keeps the whole entry as raw XML and leaves the reader on its end, as the other
            // entries do, so the caller's Read moves on to the next sibling.
            using (var entry = reader.ReadSubtree())
            {
                entry.MoveToContent();
                EntryXml = entry.ReadOuterXml();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IDiagnosticEntry Members

        public object Clone()
        {
            return MemberwiseClone();
        }
        #endregion

        public string EntryXml { get; set; }
    }
}
