/*
 * Abstract base for a notification property, a name and value pair that each subclass must clone,
 * read and write as XML. The setters are protected, so only subclasses can assign the name and
 * value.
 */
using System;
using System.Xml.Serialization;

namespace SeldaVio.Renvetec
{
    public abstract class NotificationProperty : ICloneable, IXmlSerializable
    {
        public abstract object Clone();
        public abstract System.Xml.Schema.XmlSchema GetSchema();
        public abstract void ReadXml(System.Xml.XmlReader reader);
        public abstract void WriteXml(System.Xml.XmlWriter writer);
        public abstract string PropertyName { get; protected set; }
        public abstract string PropertyValue { get; protected set; }
    }
}
