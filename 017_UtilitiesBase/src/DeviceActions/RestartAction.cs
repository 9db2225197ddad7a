/*
 * Restarts the service on each selected Renvetec device and marks it offline. StartUpdate calls
 * Restart once per selected device.
 */
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class RestartAction : DeviceMacro
    {
        public RestartAction(IUpdateAgent updateAgent)
            : base(updateAgent)
        {
        }

        public override bool RequiresConfirmation
        {
            get { return true; }
        }

        public override string Name
        {
            get { return "Restart Service"; }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Restarting selected devices...";
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), Restart);
        }

        private void Restart(UpdateArgs args)
        {
            // Without a device description there is nothing to call, so the device is skipped and
            // its online flag is unchanged.
            if (!UpdateAgent.EnsureDeviceDescription(args.RenvetecDevice))
                return;

            RenvetecCommon.Restart(args.RenvetecDevice.Device);
            // The device is set offline right after the restart call, and nothing here sets it
            // back online.
            args.RenvetecDevice.IsOnline = false;
        }
    }
}
