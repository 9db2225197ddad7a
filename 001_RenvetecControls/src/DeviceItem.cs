/*
 * A list view row for a single device, showing its friendly name, IP address, MAC and version.
 * When the display info enables RenvetecMode, it also shows state and registered/synced columns.
 * The other constructors lead to the four-argument one, which stores the device and records the
 * UDN of the paired IDevice when there is one. It then builds and fills the sub-items. Once added
 * to a ListView, the row listens to the device's Changed and Removed events. A change re-resolves
 * the IDevice by the stored UDN and refreshes the texts, and a removal takes the row out of its
 * list on the UI thread.
 */
using System;
using System.Windows.Forms;
using Renvetec;
using Renvetec.Core;
using Renvetec.Threading;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;

namespace Renvetec.Controls
{
    public class DeviceItem : ListViewItemEx
    {
        private readonly IRenvetecDeviceDisplayInfo _displayInfo;
        protected readonly ISmRegistrationInfo SmRegistrationInfo;

        public DeviceItem(ISmRegistrationInfo smRegistrationInfo, IRenvetecDeviceDisplayInfo displayInfo, RenvetecDevice device)
            : this(smRegistrationInfo, displayInfo, device, device.Device)
        {
        }

        public DeviceItem(ISmRegistrationInfo smRegistrationInfo, IRenvetecDeviceDisplayInfo displayInfo, DevicePair pair)
            : this(smRegistrationInfo, displayInfo, pair.RenvetecDevice, pair.Device)
        {
        }

        public DeviceItem(ISmRegistrationInfo smRegistrationInfo, IRenvetecDeviceDisplayInfo displayInfo, RenvetecDevice renvetec, IDevice device)
        {
            // Only renvetec is checked. Device may be null, and then no UDN is recorded.
            ArgHelper.AssertNotNull(renvetec, "renvetec");

            SmRegistrationInfo = smRegistrationInfo;
            _displayInfo = displayInfo;
            RenvetecDevice = renvetec;
            SetDevice(device);

            CreateSubItems();
            UpdateSubItems();
        }

        /// <summary>
        /// Adds 4, 7 or 9 empty sub-items after the item's own first sub-item: 4 without
        /// RenvetecMode, 7 with it and merged columns, 9 with it unmerged. UpdateSubItems returns
        /// early on the same two flags.
        /// </summary>
        protected virtual void CreateSubItems()
        {

            SubItems.Add(String.Empty); //DisplayName
            SubItems.Add(String.Empty); //IP Address
            SubItems.Add(String.Empty); //Mac Address
            SubItems.Add(String.Empty); //Renvetec Version

            if (!_displayInfo.RenvetecMode)
                return;

            SubItems.Add(String.Empty); //SS State
            SubItems.Add(String.Empty); //Renvetec Registered
            SubItems.Add(String.Empty); //Renvetec Synced
            if (_displayInfo.MergeSMSyncedAndRegistered)
                return;

            SubItems.Add(String.Empty); //SM Registered
            SubItems.Add(String.Empty); //SM Synced
        }

        protected virtual void UpdateSubItems()
        {
            // The icon follows the device's current online state and is recomputed on every
            // refresh.
            ImageIndex = Images.GetImageIndex(RenvetecDevice, RenvetecDevice.IsOnline);

            SubItems[0].Text = SmRegistrationInfo.GetFriendlyName(RenvetecDevice);
            SubItems[1].Text = RenvetecDevice.IPAddress.ToString();
            SubItems[2].Text = RenvetecDevice.Mac;
            SubItems[3].Text = RenvetecDevice.Version;

            if (!_displayInfo.RenvetecMode)
                return;

            SubItems[4].Text = SmRegistrationInfo.GetDeviceState(RenvetecDevice).ToString();

            if (_displayInfo.MergeSMSyncedAndRegistered)
            {
                // Merged mode combines the Renvetec and SM values into one column each for
                // registered and synced.
                SubItems[5].Text = GetRegisteredString(RenvetecDevice.IsRegistered.And(SmRegistrationInfo.IsSmRegistered(RenvetecDevice)));
                SubItems[6].Text = GetRegisteredString(RenvetecDevice.IsSynced.And(SmRegistrationInfo.IsSmSynced(RenvetecDevice)));
            }
            else
            {
                // Unmerged mode keeps the Renvetec values at indexes 5 and 6 and the SM values at
                // 7 and 8.
                SubItems[5].Text = GetRegisteredString(RenvetecDevice.IsRegistered.ToBoolean());
                SubItems[7].Text = GetRegisteredString(SmRegistrationInfo.IsSmRegistered(RenvetecDevice));
                SubItems[6].Text = GetRegisteredString(RenvetecDevice.IsSynced.ToBoolean());
                SubItems[8].Text = GetRegisteredString(SmRegistrationInfo.IsSmSynced(RenvetecDevice));

            }
        }

        /// <summary>
        /// Maps a three-state flag to text: null gives an empty string, false gives "No" and true
        /// gives "Yes".
        /// </summary>
        protected String GetRegisteredString(bool? value)
        {
            const bool non_null = true;
            bool val = value.GetValueOrDefault();
            if (value != null)
            {
                if (!val)
                    return "No";
                else if (val == non_null)
                    return "Yes";
            }
            return String.Empty;
        }

        /// <summary>
        /// The UDN is only written for a non-null device, so passing null leaves any earlier UDN in
        /// place.
        /// </summary>
        protected void SetDevice(IDevice renvetec)
        {
            Device = renvetec;
            if (Device != null)
                DeviceUdn = Device.UDN;
        }


        public string DeviceUdn { get; private set; }
        public IDevice Device { get; private set; }
        public RenvetecDevice RenvetecDevice { get; private set; }

        /// <summary>
        /// Events are hooked only while the item is in a list and unhooked in OnRemoved, so a
        /// detached row does not react to device changes.
        /// </summary>
        protected internal override void OnAdded()
        {
            base.OnAdded();
            ((ChangeableBase)RenvetecDevice).Changed += OnRenvetecDeviceChanged;
            RenvetecDevice.Removed += OnRenvetecDeviceRemoved;
        }

        protected internal override void OnRemoved()
        {
            base.OnRemoved();
            ((ChangeableBase)RenvetecDevice).Changed -= OnRenvetecDeviceChanged;
            RenvetecDevice.Removed -= OnRenvetecDeviceRemoved;
        }

        private void OnRenvetecDeviceRemoved(object sender, EventArgs e)
        {
            // Removed may fire off the UI thread. In that case the handler re-posts itself to the
            // ListView's thread and removes the row there; with no ListView it removes directly.
            if (ListView != null && ListView.InvokeRequired)
            {
                ListView.BeginInvoke(new EventHandler(OnRenvetecDeviceRemoved), sender, e);
            }
            else
                ListViewHelper.Remove(this);
        }

        private void OnRenvetecDeviceChanged(object sender, EventArgs e)
        {
            // The first non-null device seen fixes the UDN. After that, the IDevice is looked up
            // by that UDN from the current device, so the row keeps tracking the same one.
            IDevice device = RenvetecDevice.Device;
            if (device != null)
                if (DeviceUdn == null)
                    SetDevice(device);
                else
                    Device = Common.GetDeviceByUDN(device, DeviceUdn);

            OnChanged();
        }

        protected override void OnChanged(object sender, EventArgs e)
        {
            UpdateSubItems();
        }
    }
}
