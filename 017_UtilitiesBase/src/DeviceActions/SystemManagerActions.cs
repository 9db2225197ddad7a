/*
 * Two system-level actions that reuse the unified backup and restore flows against the system
 * manager instead of the selected devices. SmBackupAction looks up the system manager in the
 * device list and backs up that device alone. SmRestoreAction asks for a target address and
 * restores to a device built from that address only.
 */
using System.Net;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    public class SmBackupAction : SystemMacro
    {
        private readonly IScriptRunnerFactory _factory;
        private readonly IDeviceListBloated _deviceList;

        public SmBackupAction(IUpdateAgent updateAgent, IScriptRunnerFactory factory, IDeviceListBloated deviceList)
            : base(updateAgent)
        {
            _factory = factory;
            _deviceList = deviceList;
        }

        public override string Name
        {
            get { return "SM Backup..."; }
        }

        public override void PerformAction(DevicePair[] devices)
        {
            // Perform the backup on the system manager only.
            var systemManager = _deviceList.SystemManager;
            if (systemManager == null)
            {
                MainWindow.ShowInfo("The system manager has not been found.", "System Manager Required");
                return;
            }

            // The selected devices are ignored; a single pair made of the system manager and its
            // own device is passed on.
            UnifiedBackup.PerformAction(this, new[] { new DevicePair(systemManager, systemManager.Device) }, _factory);
        }
    }

    public class SmRestoreAction : SystemMacro
    {
        private readonly SSH _ssh;
        private readonly IDeviceListBloated _deviceList;

        public SmRestoreAction(IUpdateAgent updateAgent, SSH ssh, IDeviceListBloated deviceList)
            : base(updateAgent)
        {
            _ssh = ssh;
            _deviceList = deviceList;
        }

        public IPAddressDialog AddressDialog
        {
            get
            {
                // One dialog is kept as an owned form of the main window and found again by type,
                // so each read of this property returns the same instance, still holding its last
                // address.
                var dialog = MainWindow.GetOwnedForm(typeof(IPAddressDialog)) as IPAddressDialog;
                if (dialog == null)
                {
                    dialog = new IPAddressDialog();
                    MainWindow.AddOwnedForm(dialog);
                }
                return dialog;
            }
        }

        public override string Name
        {
            get { return "SM Restore..."; }
        }

        public override void PerformAction(DevicePair[] devices)
        {
            // IPAddress.Any is the prefill when no system manager device is known; otherwise the
            // prefill is the remote endpoint address of that device's root.
            var ip = IPAddress.Any;
            if (SeldaVio.SystemManager.Device != null)
                ip = SeldaVio.SystemManager.Device.Root.RemoteEndPoint.Address;

            AddressDialog.IPAddress = ip;
            AddressDialog.Message = "Please specify the IP Address of the System Manager you would like to restore to:";
            if (AddressDialog.ShowDialog(MainWindow) != DialogResult.OK) return;

            // The device carries only the address, and the pair has no device object; the restore
            // connects by that address.
            var device = new RenvetecDevice {IPAddress = AddressDialog.IPAddress};
            UnifiedRestore.PerformAction(this, new[] {new DevicePair(device, null)}, _ssh, UpdateAgent, _deviceList);
        }
    }
}
