/*
 * Reports cameras under a device that have no NVR association. IsApplicable needs at least one
 * Camera subdevice; RunInternal looks up each camera's NVR UUID through the injected ISmAttributes
 * and logs every camera whose value is null or empty.
 */
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Controls;
using Renvetec.Core;
using Renvetec.UPnP;
using UtilitiesBase.Reporting;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class CamerasHaveNvrAssociations : DiagnosticBase
    {
        /// <summary>
        /// Source of the attribute data passed to GetNvrAssociation for each camera.
        /// </summary>
        private readonly ISmAttributes _smAttributes;

        public CamerasHaveNvrAssociations(ISmAttributes smAttributes)
        {
            _smAttributes = smAttributes;
        }

        public override string Description
        {
            get { return "Ensures that the cameras on the given device are associated with an NVR."; }
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            if (!base.IsApplicable(device)) return false;

            if (device == null || device.Device == null) return false;
            return Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:Camera:1") != null;
        }

        protected override DiagnosticOverallResult RunInternal(RenvetecDevice device, ILogger logger)
        {
            // Every camera without an association is logged before returning; one or more make the
            // result Fail.
            var cameras = Common.GetDevices(device.Device, "urn:schemas-dranetia-com:device:Camera:1");
            int count = 0;

            foreach (var camera in cameras)
            {
                var nvrUuid = SeldaVio.RenvetecCommon.GetNvrAssociation(_smAttributes, camera);

                if (!string.IsNullOrEmpty(nvrUuid))
                    continue;
                logger.LogWarn(string.Format("Camera '{0}' has no association.", camera.FriendlyName));
                count++;
            }

            return count > 0 ? DiagnosticOverallResult.Fail : DiagnosticOverallResult.Pass;
        }
    }
}
