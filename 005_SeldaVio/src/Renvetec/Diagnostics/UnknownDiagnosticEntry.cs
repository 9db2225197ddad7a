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
            // Keeps the whole entry as raw XML and moves the reader past it.
            EntryXml = reader.ReadOuterXml();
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
