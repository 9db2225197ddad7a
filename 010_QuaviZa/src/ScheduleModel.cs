/*
 * Holds an editable copy of a schedule and builds a fresh Schedule from it, converting each
 * RecordingScheduleModel in order; RecordingSchedules must be non-null, and ModelState is not
 * carried over.
 */
using System.Collections.Generic;
using System.Linq;
using SeldaVio.Renvetec.Recording;

namespace QuaviZa
{
    /// <summary>
    /// Facilitates editing a schedule.
    /// </summary>
    public class ScheduleModel
    {

        public List<RecordingScheduleModel> RecordingSchedules { get; set; }
 
        public string Name { get; set; }

        public ModelState ModelState { get; set; }

        public Schedule ToSchedule()
        {
            var schedule = new Schedule { Name = Name, RecordingSchedules = RecordingSchedules.Select(x => x.ToRecordSchedule()).ToList() };
            return schedule;
        }
    }
}
