using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SeldaVio.Renvetec.Recording
{
    /// <summary>
    /// A recorder's whole schedule, as returned in the recordSchedule argument of QuerySchedule:
    /// the recorder's udn and its entries.
    /// </summary>
    /// <example>
    /// &lt;recordSchedule&gt;&lt;deviceUDN&gt;uuid:...&lt;/deviceUDN&gt;&lt;scheduleEntry&gt;...&lt;/scheduleEntry&gt;&lt;/recordSchedule&gt;
    /// </example>
    [XmlRoot("recordSchedule")]
    public class RecordSchedule : IXmlSerializable
    {
        public RecordSchedule()
        {
            ScheduleEntries = new List<ScheduleEntry>();
        }

        public string DeviceUDN { get; set; }
        public List<ScheduleEntry> ScheduleEntries { get; set; }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the whole recordSchedule element; the reader may also be at the start of the
        /// document.
        /// </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            var element = (XElement)XNode.ReadFrom(reader);

            DeviceUDN = RecordingXml.Text(element, "deviceUDN");
            ScheduleEntries = element.Elements()
                .Where(e => e.Name.LocalName == "scheduleEntry")
                .Select(ScheduleEntry.FromXElement)
                .ToList();
        }

        /// <summary>
        /// Writes the content; the recordSchedule element itself is written by the caller.
        /// </summary>
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            var deviceUdn = RecordingXml.Element("deviceUDN", DeviceUDN);
            if (deviceUdn != null)
                deviceUdn.WriteTo(writer);

            foreach (var entry in ScheduleEntries ?? new List<ScheduleEntry>())
                entry.ToXElement().WriteTo(writer);
        }
    }
}
