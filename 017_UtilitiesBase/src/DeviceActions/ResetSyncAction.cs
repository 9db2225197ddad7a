/*
 * Resets sync on the selected Renvetec devices. The work is delegated entirely to
 * UpdateAgent.ResetSync, which MainWindow.StartUpdate invokes per device.
 */
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class ResetSyncAction : DeviceMacro
    {
        public ResetSyncAction(IUpdateAgent updateAgent)
            : base(updateAgent)
        {
        }

        public override string Name
        {
            get { return "Reset sync"; }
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
            MainWindow.UpdateDialog.Message = "Resetting sync on selected devices...";
            // Unlike the other reset actions, no device state is changed here. Any such change is
            // left to ResetSync.
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), UpdateAgent.ResetSync);
        }
    }
}
