/*
 * Sends an identify request to each selected device except Peregrine cameras, running per device
 * through MainWindow.StartUpdate.
 */
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class IdentifyAction : DeviceMacro
    {
        public IdentifyAction(IUpdateAgent updateAgent) : base (updateAgent)
        {
        }

        public override string Name => "Identify";

        public override bool CanPerform(DevicePair device)
        {
            return !device.RenvetecDevice.IsPeregrineCamera();
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Identifying selected devices...";
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), Identify);
        }

        private void Identify(UpdateArgs args)
        {
            // Identify is called only when EnsureDeviceDescription returns true; otherwise that
            // device is skipped.
            if (UpdateAgent.EnsureDeviceDescription(args.RenvetecDevice))
            {
                args.RenvetecDevice.Device.Identify();
            }
        }
    }
}
