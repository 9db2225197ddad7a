using System;
using System.Xml;
using System.Xml.Linq;

namespace SeldaVio.Renvetec.Recording
{
    /// <summary>
    /// A stream recorded by a schedule entry. OutputURI is "deviceUdn/serviceId", or "*/*" for
    /// every camera of the recorder. PreAlarm and Duration are zero for continuous recording; a zero
    /// Duration on an event output records until the alarm is reset.
    /// </summary>
    public class ScheduleVideoOutput
    {
        public string OutputURI { get; set; }
        public string Location { get; set; }
        public string Group { get; set; }
        public TimeSpan PreAlarm { get; set; }
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// One of the <see cref="DevicePriorityLevel"/> values.
        /// </summary>
        public int DeletionPriority { get; set; }

        internal XElement ToXElement()
        {
            return new XElement("scheduleVideoOutput",
                RecordingXml.Element("outputURI", OutputURI),
                RecordingXml.Element("location", Location),
                RecordingXml.Element("group", Group),
                new XElement("preAlarm", XmlConvert.ToString(PreAlarm)),
                new XElement("duration", XmlConvert.ToString(Duration)),
                new XElement("deletionPriority", XmlConvert.ToString(DeletionPriority)));
        }

        internal static ScheduleVideoOutput FromXElement(XElement element)
        {
            var preAlarm = RecordingXml.Text(element, "preAlarm");
            var duration = RecordingXml.Text(element, "duration");
            var deletionPriority = RecordingXml.Text(element, "deletionPriority");

            return new ScheduleVideoOutput
            {
                OutputURI = RecordingXml.Text(element, "outputURI"),
                Location = RecordingXml.Text(element, "location"),
                Group = RecordingXml.Text(element, "group"),
                PreAlarm = preAlarm == null ? TimeSpan.Zero : XmlConvert.ToTimeSpan(preAlarm),
                Duration = duration == null ? TimeSpan.Zero : XmlConvert.ToTimeSpan(duration),
                DeletionPriority = deletionPriority == null ? 0 : XmlConvert.ToInt32(deletionPriority)
            };
        }
    }
}
