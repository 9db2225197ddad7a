using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;

namespace SeldaVio
{
    /// <summary>
    /// The recorders in the device list, and which of them records a camera: the SM's recorder
    /// association first, else the NSM whose camera list holds one of the camera's streams.
    /// </summary>
    public class RecorderList : IRecorderList, IRecordingAssociationProvider
    {
        private readonly IDeviceList _deviceList;
        private readonly ISmAttributes _smAttributes;
        private readonly INsmActionProvider _nsmActionProvider;

        public RecorderList(IDeviceList deviceList, ISmAttributes smAttributes, INsmActionProvider nsmActionProvider)
        {
            _deviceList = deviceList;
            _smAttributes = smAttributes;
            _nsmActionProvider = nsmActionProvider;
        }

        public IEnumerable<RenvetecDevice> GetRecorders()
        {
            return _deviceList.GetRenvetecDevices()
                .Where(device => device.Device != null && Common.HasDevice(device.Device, RenvetecCommon.RecorderDevice));
        }

        public IEnumerable<RenvetecDevice> GetRecordersByUdn(string udn)
        {
            return GetRecorders().Where(device => Common.GetDeviceByUDN(device.Device, udn) != null);
        }

        /// <summary>
        /// Gives the UDN of the recorder device itself (the NetworkVideoRecorder in the unit).
        /// </summary>
        public Task<string> GetAssociationAsync(string cameraUdn)
        {
            return Task.Run(() =>
            {
                var udn = _smAttributes == null ? null : _smAttributes.GetAttributeString("SYS_NvrAssoc", cameraUdn);
                if (!string.IsNullOrEmpty(udn))
                    return udn;

                var streamPrefix = cameraUdn + "/";
                foreach (var recorder in GetRecorders().Where(_nsmActionProvider.IsNsm))
                {
                    var cameras = _nsmActionProvider.GetDevices(_nsmActionProvider.GetNsmEndPoint(recorder), "Camera");
                    if (cameras.Any(camera => camera.Id != null && camera.Id.StartsWith(streamPrefix)))
                        return Common.GetDevice(recorder.Device, RenvetecCommon.RecorderDevice).UDN;
                }
                return string.Empty;
            });
        }
    }
}
