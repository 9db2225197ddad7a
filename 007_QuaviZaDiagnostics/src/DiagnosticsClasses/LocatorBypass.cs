using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;
using Renvetec.UPnP;
using QuaviZa.Diagnostics.Services;
using Tamir.SharpSsh;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class LocatorBypass : SshDiagnosticBase
    {
        public LocatorBypass(ISshManager sshManager)
            : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Displays usage of SM Locator Bypass variable"; }
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            // Null device.Device means no UPnP description, so the bypass variable cannot be
            // looked for.
            var rootDevice = device.Device;
            if (rootDevice == null)
                return false;

            // Any device with SM locator capability.
            return rootDevice.GetDevice("urn:schemas-dranetia-com:device:NetworkVideoRecorder:1") != null ||
                   rootDevice.GetDevice("urn:schemas-dranetia-com:device:NSD:1") != null ||
                   rootDevice.GetDevice("urn:schemas-dranetia-com:device:Decoder:1") != null;
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            // Make sure the shell is an operating system.
            var res = base.RunInternal(shell, device, log);
            if (res != DiagnosticOverallResult.Pass)
                return res;

            // Sourcing the rc file loads the environment the device services use; echo -n leaves
            // no trailing newline in the value. A unit without the file has no such variable.
            var output = SSH.SendCommand(shell, "source /etc/pelcorc 2>/dev/null; echo -n $DRANETIA_SM_NET_CONFIG");

            // An unset or blank variable counts as not in use and passes.
            if (string.IsNullOrWhiteSpace(output))
            {
                log.LogInfo("Locator Bypass Variable not present");
                return DiagnosticOverallResult.Pass;
            }

            log.LogWarn("Using the Locator Bypass Variable is not a recommended configuration.");
            log.LogWarn("Please contact Product Support for more information.");
            log.LogWarn("Current Setting: " + output);

            // Any non blank value fails, whatever it contains.
            return DiagnosticOverallResult.Fail;
        }
    }
}
