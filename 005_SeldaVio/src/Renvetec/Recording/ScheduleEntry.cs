using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SeldaVio.Renvetec.Recording
{
    /// <summary>
    /// One entry of a recorder's schedule: when it records (dates, daily times and the days,
    /// weekdays or months it repeats on), what starts it (no event means continuous) and which
    /// outputs it records. Entries sharing an EntryGroup form one named schedule.
    /// </summary>
    public class ScheduleEntry
    {
        /// <summary>
        /// The end date that stands for "no end date".
        /// </summary>
        public static readonly DateTime MaxEndDate = new DateTime(9999, 12, 31);

        public ScheduleEntry()
        {
            DaysOfWeek = new List<DayOfWeek>();
            DaysOfMonth = new List<int>();
            Months = new List<Month>();
            ScheduleVideoOutputs = new List<ScheduleVideoOutput>();
        }

        /// <summary>
        /// The number the recorder gave the entry; null when the recorder did not send one.
        /// </summary>
        public int? EntryNumber { get; set; }
        public string EntryGroup { get; set; }
        public ScheduleType ScheduleType { get; set; }

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime DailyStartTime { get; set; }
        public DateTime DailyEndTime { get; set; }

        public List<DayOfWeek> DaysOfWeek { get; set; }
        public List<int> DaysOfMonth { get; set; }
        public List<Month> Months { get; set; }

        public ScheduleEvent ScheduleEvent { get; set; }
        public List<ScheduleVideoOutput> ScheduleVideoOutputs { get; set; }

        /// <summary>
        /// The scheduleEntry element as sent to a recorder. Null values are left out and null lists
        /// are written empty.
        /// </summary>
        public XElement ToXElement()
        {
            return new XElement("scheduleEntry",
                EntryNumber.HasValue ? new XElement("entryNumber", XmlConvert.ToString(EntryNumber.Value)) : null,
                RecordingXml.Element("entryGroup", EntryGroup),
                new XElement("scheduleType", ScheduleType.ToString()),
                RecordingXml.Element("startDate", StartDate),
                RecordingXml.Element("endDate", EndDate),
                RecordingXml.Element("dailyStartTime", DailyStartTime),
                RecordingXml.Element("dailyEndTime", DailyEndTime),
                new XElement("daysOfWeek", (DaysOfWeek ?? new List<DayOfWeek>()).Select(d => new XElement("day", d.ToString()))),
                new XElement("daysOfMonth", (DaysOfMonth ?? new List<int>()).Select(d => new XElement("day", XmlConvert.ToString(d)))),
                new XElement("months", (Months ?? new List<Month>()).Select(m => new XElement("month", m.ToString()))),
                ScheduleEvent == null ? null : ScheduleEvent.ToXElement(),
                new XElement("scheduleVideoOutputs", (ScheduleVideoOutputs ?? new List<ScheduleVideoOutput>()).Select(o => o.ToXElement())));
        }

        /// <summary>
        /// Reads what <see cref="ToXElement"/> writes. Unknown month and type names read as Unknown;
        /// an unknown weekday name throws.
        /// </summary>
        internal static ScheduleEntry FromXElement(XElement element)
        {
            var entryNumber = RecordingXml.Text(element, "entryNumber");
            var scheduleEvent = RecordingXml.Child(element, "scheduleEvent");

            return new ScheduleEntry
            {
                EntryNumber = string.IsNullOrEmpty(entryNumber) ? (int?)null : XmlConvert.ToInt32(entryNumber),
                EntryGroup = RecordingXml.Text(element, "entryGroup"),
                ScheduleType = RecordingXml.ParseName(RecordingXml.Text(element, "scheduleType"), ScheduleType.Unknown),
                StartDate = RecordingXml.Date(element, "startDate"),
                EndDate = RecordingXml.Date(element, "endDate"),
                DailyStartTime = RecordingXml.Date(element, "dailyStartTime"),
                DailyEndTime = RecordingXml.Date(element, "dailyEndTime"),
                DaysOfWeek = RecordingXml.Items(element, "daysOfWeek", "day")
                    .Select(d => (DayOfWeek)Enum.Parse(typeof(DayOfWeek), d.Value.Trim(), true)).ToList(),
                DaysOfMonth = RecordingXml.Items(element, "daysOfMonth", "day")
                    .Select(d => XmlConvert.ToInt32(d.Value)).ToList(),
                Months = RecordingXml.Items(element, "months", "month")
                    .Select(m => RecordingXml.ParseName(m.Value.Trim(), Month.Unknown)).ToList(),
                ScheduleEvent = scheduleEvent == null ? null : ScheduleEvent.FromXElement(scheduleEvent),
                ScheduleVideoOutputs = RecordingXml.Items(element, "scheduleVideoOutputs", "scheduleVideoOutput")
                    .Select(ScheduleVideoOutput.FromXElement).ToList()
            };
        }
    }
}
