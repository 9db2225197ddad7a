/*
 * Resets both sync and security on each selected Renvetec device, then marks every processed
 * device as unregistered, unsynced and offline. RealPerformAction sets the progress message and
 * passes the selected devices to MainWindow.StartUpdate, which calls ResetBoth with each one in
 * its UpdateArgs. ResetBoth first runs an embedded script through the update agent. Only when that
 * script returns a nonzero result does it try the individual reset calls and log which half still
 * has to be done by hand.
 */
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;
using System;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class ResetBothAction : DeviceMacro
    {
        /// <summary>
        /// Used after the reset to take offline every device entry that shares the reset device's
        /// IP address.
        /// </summary>
        private readonly IDeviceList _deviceList;

        public ResetBothAction(IUpdateAgent updateAgent, IDeviceList deviceList)
            : base(updateAgent)
        {
            _deviceList = deviceList;
        }

        public override string Name
        {
            get { return "Reset both"; }
        }

        public override bool RequiresRenvetec
        {
            get { return true; }
        }

        public override bool RequiresConfirmation
        {
            get { return true; }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Resetting sync and security on selected devices...";
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), ResetBoth);
        }

        private void ResetBoth(UpdateArgs args)
        {
            const string path = "Scripts.ResetBoth.txt";
            string text = Resources.GetEmbeddedText(path);

            // A nonzero script result counts as failure. The code then tries ResetSynced alone and
            // logs that security is still pending. If ResetSynced throws, it calls ResetSecurity
            // instead and logs that sync is still pending. An exception from ResetSecurity is not
            // caught here.
            if (UpdateAgent.RunScript(args.RenvetecDevice, text, false) != 0)
            {
                try
                {
                    RenvetecCommon.ResetSynced(args.RenvetecDevice.Device);
                    UpdateAgent.LogError(args.RenvetecDevice, "Reset Sync was performed but we were unable to reset security on device. Please perform this using the 'Reset Security' macro once the device is back online.");
                }
                catch (Exception)
                {
                    RenvetecCommon.ResetSecurity(args.RenvetecDevice.Device);
                    UpdateAgent.LogError(args.RenvetecDevice, "Reset Security was performed but we were unable to reset sync on device. Please perform this using the 'Reset Sync' macro once the device is back online.");
                }
            }

            // These state changes run whatever the script returned, and BeginUpdate/EndUpdate
            // group them into one update.
            args.RenvetecDevice.BeginUpdate();
            args.RenvetecDevice.IsRegistered = ThreeStateBool.False;
            args.RenvetecDevice.IsSynced = ThreeStateBool.False;
            _deviceList.MakeDevicesOffline(args.RenvetecDevice.IPAddress);
            args.RenvetecDevice.EndUpdate();
        }
    }
}
