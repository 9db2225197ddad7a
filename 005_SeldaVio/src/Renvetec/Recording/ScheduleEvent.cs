using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SeldaVio.Renvetec.Recording
{
    /// <summary>
    /// The event that starts recording for a schedule entry: the source as "deviceUdn/serviceId",
    /// its service type, and the properties the event must match.
    /// </summary>
    public class ScheduleEvent
    {
        public ScheduleEvent()
        {
            PropertySet = new List<Property>();
        }

        public string EventUri { get; set; }
        public string EventType { get; set; }
        public List<Property> PropertySet { get; set; }

        /// <summary>
        /// Two events are equal when source, type and properties (in order) are equal, so entries
        /// built separately for the same event compare as the same.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ScheduleEvent;
            return other != null &&
                   string.Equals(EventUri, other.EventUri) &&
                   string.Equals(EventType, other.EventType) &&
                   (PropertySet ?? new List<Property>()).SequenceEqual(other.PropertySet ?? new List<Property>());
        }

        public override int GetHashCode()
        {
            return (EventUri ?? string.Empty).GetHashCode();
        }

        internal XElement ToXElement()
        {
            return new XElement("scheduleEvent",
                RecordingXml.Element("eventURI", EventUri),
                RecordingXml.Element("eventType", EventType),
                new XElement("propertySet", (PropertySet ?? new List<Property>()).Select(p => p.ToXElement())));
        }

        internal static ScheduleEvent FromXElement(XElement element)
        {
            return new ScheduleEvent
            {
                EventUri = RecordingXml.Text(element, "eventURI"),
                EventType = RecordingXml.Text(element, "eventType"),
                PropertySet = RecordingXml.Items(element, "propertySet", "property").Select(Property.FromXElement).ToList()
            };
        }
    }
}
