/*
 * Decides whether a device's configuration lists SSDP port 2901. A device qualifies only if the
 * base check accepts it and its root device offers both the configuration service and the locator
 * service. The run fetches the configuration XML through the GetConfiguration action, loads it
 * into a config section and searches its SSDP port list. A found port passes; a missing port or a
 * missing service fails.
 */
using System.Linq;
using SeldaVio.Renvetec;
using Renvetec.Core;
using Renvetec.UPnP;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    /// <summary>
    /// Checks that the config contains a SSDP port <see cref="SeldaVio.Renvetec.DranetiaConfigSection.SSDPSetting"/>[2901]
    /// </summary>
    class HasCorrectSsdpConfig : DiagnosticBase
    {
        public override string Description
        {
            get { return "Verifies that SSDP port 2901 is configured for device advertisements."; }
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            // A device the base rejects is never applicable, whatever services its root device
            // has.
            if (!base.IsApplicable(device))
                return false;

            //Any device that has these two services should have port 2901.
            var rootDevice = device.Device.Root.RootDevice;
            var service = rootDevice.GetService("urn:schemas-dranetia-com:service:DranetiaConfiguration:1");

            if (service == null)
                return false;

            // Both service types must be present; the configuration service alone is not enough.
            return rootDevice.GetService("urn:schemas-dranetia-com:service:SystemManagerLocator:1") != null;
        }

        protected override DiagnosticOverallResult RunInternal(RenvetecDevice device, ILogger logger)
        {
            var rootDevice = device.Device.Root.RootDevice;
            // Applicability and the run are separate calls, so the service is looked up again
            // here; a missing service fails the run instead of being dereferenced.
            var service = rootDevice.GetService("urn:schemas-dranetia-com:service:DranetiaConfiguration:1");
            if (service == null)
            {
                logger.LogError("DranetiaConfig service not found.");
                return DiagnosticOverallResult.Fail;
            }

            var action = service.AddAction("GetConfiguration");
            // The configuration comes back as an XML string in the dranetiaConfig output argument,
            // which is read after the invoke.
            action.InvokeAndClearInput();
            var str = action.GetArgumentValue("dranetiaConfig");

            var config = new DranetiaConfigSection();
            config.ReadXml(str);
            // Only an exact port number of 2901 counts; an empty port list gives false and the run
            // fails.
            var exists = config.Ssdp.Ports.Any(p => p.Port == 2901);

            if (exists)
            {
                logger.Log("SSDP Port 2901 was found.", Level.Debug);
                return DiagnosticOverallResult.Pass;
            }

            logger.LogError("Port 2901 was not found on in the SSDP port configuration. Please check the Dranetia Configuration, SSDP ports to validate that port 2901 exists for this device.");
            return DiagnosticOverallResult.Fail;

        }
    }
}
