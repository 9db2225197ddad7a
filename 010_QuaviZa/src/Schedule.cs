using System.Collections.Generic;
using System.Xml.Serialization;
using SeldaVio.Renvetec.Recording;

namespace QuaviZa
{
    /// <summary>
    /// The complete schedule, including all recording schedules.
    /// </summary>
    public class Schedule
    {
        public string Name { get; set; }
        public List<RecordSchedule> RecordingSchedules { get; set; }

        /// <summary>
        /// Starts with an empty list so entries can be added without a null check.
        /// </summary>
        public Schedule()
        {
            RecordingSchedules = new List<RecordSchedule>();
        }
    }
}
