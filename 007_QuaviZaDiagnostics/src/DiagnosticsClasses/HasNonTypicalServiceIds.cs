/*
 * Scans the services of a device's NVR subdevice for service ids that do not end in "-1". Ids that
 * end in "-1" are logged at debug level, and all others are logged as warnings. Any such warning
 * turns the result into Indeterminate, so an unusual id is reported as a possible issue rather
 * than a failure.
 */
using System;
using SeldaVio.Renvetec;
using Renvetec.Core;
using Renvetec.UPnP;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    class HasNonTypicalServiceIds : DiagnosticBase
    {
        public override string Description
        {
            get { return "Checks an NVR for non typical service ids to help identify export issue that can occur with certain WS versions."; }
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            // Null checks come before the subdevice lookup, so a device with no UPnP description
            // is simply not applicable.
            if (device == null || device.Device == null)
                return false;
            var nvr = device.Device.GetDevice("urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");
            if (nvr == null)
                return false;
            return true;
        }

        protected override DiagnosticOverallResult RunInternal(RenvetecDevice device, ILogger logger)
        {
            var nvrDevice = device.Device.GetDevice("urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");

            if (nvrDevice == null)
            {
                logger.LogFatal("Failed to find NVR device.");
                return DiagnosticOverallResult.Fail;
            }

            var hasProblemServiceId = false;
            // Every service is visited even after one is flagged, so all unusual ids appear in the
            // log; an NVR with no services passes.
            foreach (var service in nvrDevice.Services)
            {
                if (service.ServiceId.EndsWith("-1"))
                {
                    logger.Log(string.Format("{0}:[{1}]", service.ServiceType, service.ServiceId), Level.Debug);
                }
                else
                {
                    hasProblemServiceId = true;
                    logger.LogWarn(string.Format("{0}:[{1}]", service.ServiceType, service.ServiceId));
                }
            }

            if (hasProblemServiceId)
            {
                logger.LogWarn("A service was detected that has a non typical service id. This is only an issue with certain versions of WS5200 software. Please make sure you have the latest version.");
                // The result is Indeterminate, not Fail, because the message links such an id only
                // to an issue with some software versions.
                return DiagnosticOverallResult.Indeterminate;
            }

            return DiagnosticOverallResult.Pass;
        }
    }
}
