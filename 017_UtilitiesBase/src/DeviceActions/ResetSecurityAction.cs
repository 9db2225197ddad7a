/*
 * Resets security on each selected Renvetec device and then marks it unregistered and offline.
 * RealPerformAction hands the selected devices to MainWindow.StartUpdate, which calls
 * ResetSecurity for each one.
 */
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class ResetSecurityAction : DeviceMacro
    {
        public ResetSecurityAction(IUpdateAgent updateAgent)
            : base(updateAgent)
        {
        }

        public override string Name
        {
            get { return "Reset security"; }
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
            MainWindow.UpdateDialog.Message = "Resetting security on selected devices...";
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), ResetSecurity);
        }

        private void ResetSecurity(UpdateArgs args)
        {
            // If the device description cannot be obtained, nothing is reset and the device's
            // state is left as it was.
            if (!UpdateAgent.EnsureDeviceDescription(args.RenvetecDevice))
                return;

            RenvetecCommon.ResetSecurity(args.RenvetecDevice.Device);
            // The device state is changed only after the reset call returns, and
            // BeginUpdate/EndUpdate group the two changes.
            args.RenvetecDevice.BeginUpdate();
            args.RenvetecDevice.IsRegistered = ThreeStateBool.False;
            args.RenvetecDevice.IsOnline = false;
            args.RenvetecDevice.EndUpdate();
        }
    }
}
