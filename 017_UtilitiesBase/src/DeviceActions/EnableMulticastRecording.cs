/*
 * Lets the user switch multicast recording on or off for the selected NSM devices, then restarts
 * the NSD service on the devices each NSM reports. RealPerformAction shows a shared dialog and
 * queues one update per selected device carrying the chosen flag. It then runs SetMulticastSetting
 * through MainWindow.StartUpdate. Only if that pass leaves the update dialog without logs does it
 * look up each NSM's NSD devices through the action provider and device list, then run RestartNSD
 * on them as a second batch.
 */
using System.Linq;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using Renvetec.Core;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class EnableMulticastRecording : DeviceMacro
    {
        private readonly IDeviceList _deviceList;
        private readonly INsmActionProvider _nsmActionProvider;
        public EnableMulticastRecording(IUpdateAgent updateAgent, IDeviceList deviceList, INsmActionProvider nsmActionProvider)
            : base(updateAgent)
        {
            _deviceList = deviceList;
            _nsmActionProvider = nsmActionProvider;
        }

        /// <summary>
        /// Looks for an existing owned form of this type and creates and registers one only when
        /// none is found, so repeated runs reuse one dialog instance.
        /// </summary>
        public EnableDisableDialog EnableDisableDialog
        {
            get
            {
                if (!(MainWindow.GetOwnedForm(typeof(EnableDisableDialog)) is EnableDisableDialog dialog))
                {
                    dialog = new EnableDisableDialog();
                    MainWindow.AddOwnedForm(dialog);
                }
                return dialog;
            }
        }

        public override string Name => "Enable/disable multicast recording...";
        public override bool RequiresRenvetec => true;

        public override bool CanPerform(DevicePair device)
        {
            return device.RenvetecDevice.IsNsm();
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            // The label and the enable default are set on every run because the dialog instance is
            // reused between runs.
            EnableDisableDialog.SettingLabel = "Multicast Recording:";
            EnableDisableDialog.EnableSetting = true;

            // Cancelling returns before any update is queued, so no device is touched.
            if (EnableDisableDialog.ShowDialog(MainWindow) != DialogResult.OK)
                return;

            var enable = EnableDisableDialog.EnableSetting;
            MainWindow.UpdateDialog.Message = $"{(enable ? "Enabling" : "Disabling")} Multicast Recording...";

            foreach (var device in devices)
            {
                // Data holds a bool, which SetMulticastSetting casts back with (bool).
                MainWindow.AddUpdate(new UpdateArgs(device.RenvetecDevice, enable));
            }

            MainWindow.StartUpdate(SetMulticastSetting);

            // If the first pass wrote anything to the update dialog's logs, the restart pass is
            // skipped entirely.
            if (MainWindow.UpdateDialog.HasLogs)
                return;

            MainWindow.UpdateDialog.Message = "Restarting NSD services.";
            foreach (var device in devices)
            {
                var results = _nsmActionProvider.GetDevices(device.RenvetecDevice.GetNsmEndPoint(), "NSD");
                // Each reported NSD id is resolved by child UDN; ids with no matching device are
                // dropped by the null filter.
                var nsds = results.Select(result => _deviceList.GetRenvetecDeviceByChildUdn(result.Id)).Where(nsm => nsm != null);
                foreach (var nsd in nsds)
                {
                    // Data is null because RestartNSD reads only the device.
                    MainWindow.AddUpdate(new UpdateArgs(nsd, null));
                }
            }

            MainWindow.StartUpdate(RestartNSD);
        }

        protected void SetMulticastSetting(UpdateArgs args)
        {
            var endpoint = _nsmActionProvider.GetNsmEndPoint(args.RenvetecDevice);
            var enable = (bool) args.Data;

            // Enabling writes "multicast" and "1" to the default section; disabling writes
            // "unicast" and "0".
            _nsmActionProvider.SetAttribute(endpoint, "default", "networkMode", enable ? "multicast" : "unicast");
            _nsmActionProvider.SetAttribute(endpoint, "default", "multicast", enable ? "1" : "0");

            var results = _nsmActionProvider.GetDevices(endpoint);
            // Only Camera and Microphone entries get the per-device flag; disabling deletes the
            // attribute rather than setting it to "0".
            foreach (var device in results.Where(device => device.Type == "Camera" || device.Type == "Microphone"))
            {
                if (enable)
                    _nsmActionProvider.SetAttribute(endpoint, device.Id, "multicast", "1");
                else
                    _nsmActionProvider.DeleteAttribute(endpoint, device.Id, "multicast");
            }
        }

        protected void RestartNSD(UpdateArgs args)
        {
            UpdateAgent.RunScript(args.RenvetecDevice, "/etc/init.d/nsdd restart", true);
        }

        protected override bool ConfirmAction()
        {
            // The action proceeds only when the user answers Yes.
            return MessageBox.Show("Proceeding will reboot all of your NSMs in this pool. Are you sure you want to perform this action?", "Are you sure?", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
        }
    }
}
