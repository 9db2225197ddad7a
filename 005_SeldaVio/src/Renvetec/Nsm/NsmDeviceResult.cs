/*
 * Holds one device entry returned by an NSM: an id plus a map of attribute names to text, read
 * from and written to a device element that contains an attributes list. The typed properties look
 * up keys in that map and return an empty string, or false, when the key is missing. Schedules are
 * skipped on read and are not written.
 */
using Renvetec.Core;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;

namespace SeldaVio.Renvetec.Nsm
{
    public class NsmDeviceResult : IXmlSerializable
    {
        private readonly Dictionary<string, string> _attrbutes = new Dictionary<string, string>();
        public NsmDeviceResult()
        {
            Id = string.Empty;
        }
        public string Id { get; set; }
        /// <summary>
        /// Returns the live dictionary, so changes made by callers show up in the typed properties
        /// and in WriteXml.
        /// </summary>
        public Dictionary<string, string> Attributes
        {
            get { return _attrbutes; }
        }
        public object Schedules
        {
            get
            {
                throw new NotImplementedException();
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        public string FriendlyName
        {
            get { return Attributes.ContainsKey("friendly-name") ? Attributes["friendly-name"] : string.Empty; }
        }
        public string Version
        {
            get { return Attributes.ContainsKey("version") ? Attributes["version"] : string.Empty; }
        }
        public string Type
        {
            get
            {
                return Attributes.ContainsKey("type") ? Attributes["type"] : string.Empty;
            }
        }
        public string Location
        {
            get { return Attributes.ContainsKey("location") ? Attributes["location"] : string.Empty; }
        }
        public string IP { get { return Attributes.ContainsKey("ip") ? Attributes["ip"] : string.Empty; } }
        public bool IsRecording
        {
            get
            {
                // True only for the exact text 1; a value such as true reads as false.
                return Attributes.ContainsKey("record") && Attributes["record"] == "1";
            }
        }
        #region IXmlSerializable Members
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
        public void ReadXml(System.Xml.XmlReader reader)
        {
            // The reader must be on the device element.
            ArgHelper.AssertThat(reader.LocalName == "device");
            do
            {
                switch (reader.LocalName)
                {
                    case "device":
                        // An empty device element or the device end tag ends the read; for an
                        // empty element, Id keeps its empty-string default. A start tag without an
                        // id attribute sets Id to null.
                        if (!reader.IsEmptyElement && reader.IsStartElement())
                        {
                            Id = reader.GetAttribute("id");
                        }
                        else
                        {
                            return;
                        }
                        break;
                    case "attributes":
                        do
                        {
                            // Leaves the inner loop at the attributes end tag or at an empty
                            // attributes element. Here continue jumps to the Read in the loop
                            // condition.
                            if (reader.LocalName == "attributes" && (reader.IsEmptyElement || !reader.IsStartElement()))
                                break;
                            if (reader.LocalName != "attribute")
                                continue;
                            string attrName = reader.GetAttribute("name");
                            // Attributes without a name are dropped, and for a repeated name the
                            // first value is kept.
                            if (!string.IsNullOrEmpty(attrName) && !_attrbutes.ContainsKey(attrName))
                                _attrbutes.Add(attrName, reader.ReadString());
                        } while (reader.Read());
                        break;
                    // Schedule content is not parsed; its nodes pass through the outer loop
                    // without a match.
                    case "schedules":
                        break;
                }
            } while (reader.Read());
        }
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("device");
            writer.WriteAttributeString("id", Id);
            writer.WriteStartElement("attributes");
            // Attributes are written in dictionary order, each as an attribute element that
            // carries its name.
            foreach (string key in this._attrbutes.Keys)
            {
                writer.WriteStartElement("attribute");
                writer.WriteAttributeString("name", key);
                writer.WriteString(this._attrbutes[key]);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        #endregion
        public override string ToString()
        {
            return FriendlyName;
        }
    }
}
