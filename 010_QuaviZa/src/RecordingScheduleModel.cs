/*
 * Carries one device's editable schedule entries and converts them into a RecordSchedule.
 */
using System.Collections.Generic;
using System.Linq;
using SeldaVio.Renvetec.Recording;

namespace QuaviZa
{
    public class RecordingScheduleModel
    {
        public string DeviceUdn { get; set; }
        public List<EditableModel<ScheduleEntry>> ScheduleEntries { get; set; }

        /// <summary>
        /// Copies each wrapper's Value into a new list; a null ScheduleEntries makes Select throw.
        /// </summary>
        public RecordSchedule ToRecordSchedule()
        {
            return new RecordSchedule
                   {
                       DeviceUDN = DeviceUdn,
                       ScheduleEntries = ScheduleEntries.Select(x => x.Value).ToList(),
                   };
        }
    }
}
