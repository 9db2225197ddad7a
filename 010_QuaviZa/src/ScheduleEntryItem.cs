/*
 * Pairs a schedule entry with the identifier of the device it belongs to, as a plain holder with
 * no checks.
 */
using SeldaVio.Renvetec.Recording;

namespace QuaviZa
{
    public class ScheduleEntryItem
    {
        private string m_deviceUdn;
        public string DeviceUdn { get { return m_deviceUdn; } set { m_deviceUdn = value; } }

        private SeldaVio.Renvetec.Recording.ScheduleEntry m_scheduleEntry;
        public SeldaVio.Renvetec.Recording.ScheduleEntry ScheduleEntry { get { return m_scheduleEntry; } set { m_scheduleEntry = value; } }
    }
}
