/*
 * Removes the camera devices inside each selected pair from the NSM that holds them.
 * RealPerformAction queues one update per camera found under each pair, with the camera as the
 * update's data, and DeleteDeviceFromNsm then finds the owning NSM, resolves its endpoint and
 * deletes the camera by UDN. Cameras with no owning NSM are skipped without a log entry.
 */
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using Renvetec.Core;
using Renvetec.UPnP;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class DeleteFromNsm : DeviceMacro
    {
        private readonly IDeviceList _deviceList;
        private readonly ISmAttributes _smAttributes;
        private readonly INsmActionProvider _nsmActionProvider;

        /// <summary>
        /// The device list and SM attributes are passed on to the NSM provider, which uses them to
        /// find the NSM that owns a camera.
        /// </summary>
        public DeleteFromNsm(IUpdateAgent updateAgent, IDeviceList deviceList, ISmAttributes smAttributes, INsmActionProvider nsmActionProvider) : base(updateAgent)
        {
            _deviceList = deviceList;
            _smAttributes = smAttributes;
            _nsmActionProvider = nsmActionProvider;
        }

        #region Public Properties

        #region IDeviceAction Display Properties

        public override bool CanPerform(DevicePair device)
        {
            return RenvetecCommon.ContainsCamera(device.Device ?? device.RenvetecDevice.Device);
        }

        public override bool RequiresConfirmation
        {
            get { return true; }
        }

        public override string Name
        {
            get { return "Delete from NSM"; }
        }

        public override bool RequiresRenvetec
        {
            get { return true; }
        }

        #endregion

        #endregion

        #region Protected Methods

        #region DeviceAction Methods

        protected override void RealPerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Removing selected devices from the NSM...";

            foreach (var device in devices)
            {
                // Note the order: RenvetecDevice.Device is preferred here, while CanPerform prefers
                // device.Device.
                var baseDevice = device.RenvetecDevice.Device ?? device.Device;
                // A single pair can hold several cameras; each one becomes its own queued update.
                foreach (var camera in Common.GetDevices(baseDevice, "urn:schemas-dranetia-com:device:Camera:1"))
                {
                    MainWindow.AddUpdate(new UpdateArgs(device.RenvetecDevice, camera));
                }
            }

            MainWindow.StartUpdate(DeleteDeviceFromNsm);
        }

        /// <summary>
        /// Runs once per queued update; returns quietly when Data is not an IDevice or no NSM owns
        /// the camera.
        /// </summary>
        private void DeleteDeviceFromNsm(UpdateArgs args)
        {
            var camera = args.Data as IDevice;
            if (camera == null) return;
            var nsm = _nsmActionProvider.GetNsmOfCamera(_deviceList, _smAttributes, camera);
            if (nsm == null) return;
            var nsmEndPoint = _nsmActionProvider.GetNsmEndPoint(nsm);
            _nsmActionProvider.DeleteDevice(nsmEndPoint, camera.UDN);
        }

        #endregion

        #endregion
    }
}
