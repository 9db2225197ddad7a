/*
 * Lets the user view and change the UPnP TTL on the selected camera devices. RealPerformAction
 * first reads the current TTL from the first selected device whose read request doesn't throw, and
 * uses it to seed a 1 to 32 number dialog, with 4 as the fallback. On OK it queues one update per
 * selected device and runs UpdateEncoder on each, which writes the chosen value and logs the
 * outcome through UpdateAgent.
 */
using System;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.UPnP;

namespace UtilitiesBase.DeviceActions
{
    public class ChangeUpnpTtl : DeviceMacro
    {
        #region Constructors

        public ChangeUpnpTtl(IUpdateAgent updateAgent)
            : base(updateAgent)
        {
        }

        #endregion

        #region Public Properties

        #region IDeviceAction Display Properties

        public override string Name
        {
            get { return "Change Upnp TTL..."; }
        }

        /// <summary>
        /// Accepts a pair whose direct Device contains a camera; RenvetecDevice.Device is used only
        /// when Device is null.
        /// </summary>
        public override bool CanPerform(DevicePair device)
        {
            return RenvetecCommon.ContainsCamera(device.Device ?? device.RenvetecDevice.Device);
        }

        #endregion

        #endregion

        #region Protected Methods

        protected override void RealPerformAction(DevicePair[] devices)
        {
            if (devices.Length == 0)
                return;

            var ttl = 4;
            DeviceUpdateArgs args = null;

            // Tries devices in order until one queues and starts the read without throwing; break
            // stops after that first success, so only one device is queried.
            foreach (var device in devices)
            {
                try
                {
                    args = new DeviceUpdateArgs(device.RenvetecDevice, device.Device, ttl);
                    MainWindow.AddUpdate(args);
                    MainWindow.UpdateDialog.Message = "Getting Upnp TTL on selected device...";
                    MainWindow.StartUpdate(GetUpnpTtl);
                }
                catch { continue; }
                break;
            }

            // Only a value stored in args.Data replaces the default, so the dialog opens at 4 when
            // no device was read or none reported a TTL.
            if (args != null && args.Data != null) ttl = (int)args.Data;

            using (var dialog = new NumericUpDownDialog("Upnp TTL:", new Decimal(1), new Decimal(32), ttl))
            {
                if (dialog.ShowDialog() == DialogResult.Cancel)
                    return;

                // Every selected device gets the same TTL taken from the dialog, not the
                // per-device value read earlier.
                foreach (var device in devices)
                    MainWindow.AddUpdate(new DeviceUpdateArgs(device.RenvetecDevice, device.Device, (int)dialog.Value));
                MainWindow.UpdateDialog.Message = "Updating Upnp TTL on selected devices...";
                MainWindow.StartUpdate(UpdateEncoder);

            }

        }

        /// <summary>
        /// Searches from the root device of the pair's base device for a device of the camera type
        /// and stores its TTL in Data; Data is left untouched when no camera is found.
        /// </summary>
        private static void GetUpnpTtl(UpdateArgs args)
        {
            var deviceUpdateArgs = args as DeviceUpdateArgs;
            if (deviceUpdateArgs == null)
                return;

            var baseDevice = deviceUpdateArgs.Device ?? deviceUpdateArgs.RenvetecDevice.Device;
            var device = Common.GetDevice(baseDevice.Root.RootDevice, "urn:schemas-dranetia-com:device:Camera:1");
            if (device != null)
                deviceUpdateArgs.Data = RenvetecCommon.GetTTL(device);
        }

        private void UpdateEncoder(UpdateArgs args)
        {
            // Offline devices are logged as errors and skipped before any cast or write.
            if (!args.RenvetecDevice.IsOnline)
            {
                UpdateAgent.LogError(args.RenvetecDevice, "Unable to change offline device.");
                return;
            }


            var deviceUpdateArgs = args as DeviceUpdateArgs;
            if (deviceUpdateArgs == null)
            {
                UpdateAgent.LogError(args.RenvetecDevice, string.Format("An error occurred while updating encoder."));
                return;
            }

            try
            {
                // Marks the device offline before the write; nothing here sets it back, on either
                // the success or the error path.
                deviceUpdateArgs.RenvetecDevice.IsOnline = false;

                var device = deviceUpdateArgs.Device ?? args.RenvetecDevice.Device;
                // Reads the requested TTL from args.Data as an int, the value queued from the
                // dialog.
                RenvetecCommon.SetTTL(device, (int)args.Data, false);

                UpdateAgent.LogInfo(args.RenvetecDevice, "Device updated successfully.");
                return;
            }
            catch (Exception ex)
            {
                UpdateAgent.LogError(args.RenvetecDevice, string.Format("An error occurred while updating encoder. Error: {0}", ex.Message));
            }
        }

        #endregion
    }
}
