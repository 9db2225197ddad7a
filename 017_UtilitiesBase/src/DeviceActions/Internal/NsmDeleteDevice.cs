/*
 * Deletes device entries, given by UDN, from the NSM of each selected device. RealPerformAction
 * asks the user for a list of UDNs, queues one update for each pair of selected device and UDN,
 * and starts the queue with RemoveDeviceFromNSM. That callback looks up the device's NSM endpoint
 * and sends the delete for the queued UDN.
 */
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;

namespace UtilitiesBase.DeviceActions.Internal
{
    public class NsmDeleteDevice : InternalDeviceAction
    {
        private readonly INsmActionProvider _nsmActionProvider;

        public NsmDeleteDevice(IUpdateAgent updateAgent,INsmActionProvider nsmActionProvider) : base(updateAgent)
        {
            _nsmActionProvider = nsmActionProvider;
        }

        public override string Name
        {
            get
            {
                return "NSM Delete Device...";
            }
        }

        public override bool RequiresRenvetec
        {
            get
            {
                return true;
            }
        }

        public override bool CanPerform(DevicePair device)
        {
            // Falls back to the Renvetec device's inner device when the pair has none.
            var renvetecDevice = device.Device ?? device.RenvetecDevice.Device;
            // A pair qualifies only when some device object is found and NsmActions.IsNsm accepts
            // its Renvetec device.
            return renvetecDevice != null && NsmActions.IsNsm(device.RenvetecDevice);
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            var listPro = new AddListDialog{Text = "Enter the Device UDNs:"};
            if (listPro.ShowDialog() != DialogResult.OK)
                return;

            // Blank entries are dropped; for example, 2 selected devices and 3 UDNs queue 6
            // updates.
            string[] list= listPro.Items.Where(item => !string.IsNullOrEmpty(item)).ToArray();

            foreach (var d in devices)
                foreach (var e in list)
                    MainWindow.AddUpdate(new UpdateArgs(d.RenvetecDevice, e));
            MainWindow.StartUpdate(RemoveDeviceFromNSM);
        }

        private void RemoveDeviceFromNSM(UpdateArgs args)
        {
            IPEndPoint endpoint = _nsmActionProvider.GetNsmEndPoint(args.RenvetecDevice);
            // Data holds the UDN string queued for this device in RealPerformAction.
            _nsmActionProvider.DeleteDevice(endpoint,(string) args.Data);
        }
    }
}
