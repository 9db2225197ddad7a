/*
 * Builds a list row for one log entry: the entry type is the item text, followed by sub-items for
 * the device IP address, its friendly name and a shortened one-line description.
 */
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;

namespace Renvetec.Controls
{
    public class LogEntryItem : ListViewItem
    {
        public const int MaxShortDescription = 250;

        private LogEntry _entry;

        #region Constructors

        public LogEntryItem(ISmRegistrationInfo smRegistrationInfo, LogEntry entry)
        {
            Entry = entry;

            Text = entry.LogEntryType.ToString();

            var enDevice = entry.RenvetecDevice;
            // Without a device, two empty sub-items keep the description in the fourth column.
            if (enDevice != null)
            {
                SubItems.Add(enDevice.IPAddress.ToString());
                SubItems.Add(smRegistrationInfo.GetFriendlyName(enDevice));
            }
            else
            {
                SubItems.Add(string.Empty);
                SubItems.Add(string.Empty);
            }
            
            SubItems.Add(ShortDescription);
        }

        #endregion

        #region Public Properties
        public LogEntry Entry
        {
            get
            {
                return _entry;
            }
            private set
            {
                _entry = value;
            }
        }

        public string ShortDescription
        {
            get
            {
                // A 300-character description becomes its first 250 characters plus "...", 253 in
                // all. CR LF pairs become single spaces only after the cut, so each still counts
                // as two characters toward the limit.
                if (Entry.Description.Length > MaxShortDescription)
                    return Entry.Description.Substring(0, MaxShortDescription).Replace("\r\n", " ") + "...";
                else
                    return Entry.Description.Replace("\r\n", " ");
            }
        }
        #endregion
    }
}
