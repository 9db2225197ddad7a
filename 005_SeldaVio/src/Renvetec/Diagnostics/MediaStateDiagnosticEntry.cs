/*
 * Parses one media-state diagnostic entry, the entry type Diagnostic chooses for code 20160.
 * ReadXml fills the id, media type, hardware id, channel and the current and previous states from
 * child elements. Values that are missing or do not parse fall back to None, an empty string or 0.
 * Writing is not supported, and Clone returns a shallow copy.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Renvetec.Core;

namespace SeldaVio.Renvetec.Diagnostics
{
    public class MediaStateDiagnosticEntry : IDiagnosticEntry
    {
        /// <summary>
        /// None is both the constructor default and the fallback passed to TryParse.
        /// </summary>
        public enum MediaTypes
        {
            None = -1,
            Video = 0,
            Audio = 1
        }

        public enum States
        {
            None = -1,
            Receiving = 2,
            Missing = 4
        }

        /// <summary>
        /// Compared with a Diagnostic's objId to decide when this entry type is created.
        /// </summary>
        public const int DiagnosticId = 20160;

        public MediaStateDiagnosticEntry()
        {
            PreviousState = States.None;
            Id = string.Empty;
            MediaType = MediaTypes.None;
            HardwareId = string.Empty;
            CurrentState = States.None;
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads children until the entry end tag. For &lt;entry/&gt; it returns at once and leaves
        /// every default in place.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            do
            {
                switch (reader.LocalName)
                {
                    case "entry":
                        if (reader.NodeType == XmlNodeType.EndElement ||
                            reader.IsEmptyElement)
                        {
                            return;
                        }
                        continue;

                    case "id":
                        Id = reader.ReadString();
                        continue;

                    case "mediaType":
                        MediaType =
                            (MediaTypes)
                            Utilities.TryParse(reader.ReadString(), typeof (MediaTypes), MediaTypes.None);
                        continue;

                    case "hardwareId":
                        HardwareId = reader.ReadString();
                        continue;

                    case "channelId":
                        // Channel is not set in the constructor, so it is 0 both by default and
                        // when parsing fails.
                        Channel = Utilities.TryParse(reader.ReadString(), 0);
                        continue;

                    case "stateCur":
                        CurrentState =
                            (States)
                            Utilities.TryParse(reader.ReadString(), typeof (States), States.None);
                        continue;

                    case "statePrev":
                        PreviousState =
                            (States)
                            Utilities.TryParse(reader.ReadString(), typeof (States), States.None);
                        continue;
                }
            } while (reader.Read());
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IDiagnosticEntry Members

        /// <summary>
        /// MemberwiseClone copies each field; the strings and enums it copies cannot be changed in
        /// place, so the clone is independent.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
        #endregion

        public string Id { get; set; }
        public MediaTypes MediaType { get; set; }
        public string HardwareId { get; set; }
        public int Channel { get; set; }
        public States CurrentState { get; set; }
        public States PreviousState { get; set; }
    }
}
