using System;
using Renvetec.Core;
using Renvetec.Core.Interfaces.Diagnostics.Services;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Services;
using Tamir.SharpSsh;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    /// <summary>
    /// Returns the speed of the device and ensures it is runnig at or above the recommended speed. If not an error is logged.
    /// </summary>
    public class LinkSpeed : SshDiagnosticBase
    {
        public LinkSpeed(ISshManager sshManager) : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Determines the speed of the device and ensures it is running at or above the recommended speed"; }
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            var overallResult = base.RunInternal(shell, device, log);
            if (overallResult != DiagnosticOverallResult.Pass)
                return overallResult;

            int link = GetLinkSpeed(shell);
            // The expected speed is worked out even when no link speed is found.
            int expected = GetExpectedSpeed(device);

            // check 1 for 0 if none found
            if (link == 0)
            {
                log.LogWarn("Unable to fetch link speed.");
                return DiagnosticOverallResult.Indeterminate;
            }

            // Let's log this in an orange-ish type color and fail the device if it's below the expected speed.
            Level level;
            if (link < expected)
            {
                level = Level.Warn;
                overallResult = DiagnosticOverallResult.Fail;
            }
            else
            {
                level = Level.Info;
                overallResult = DiagnosticOverallResult.Pass;
            }

            log.Log(String.Format("Link Speed: {0}Mbps", link), level);
            log.Log(String.Format("Recommended Speed: {0}Mbps", expected), level);
            return overallResult;
        }

        /// <summary>
        /// Returns the lowest acceptable speed in Mbps. For example, an encoder with three camera
        /// children needs 1000, and one with two needs 100.
        /// </summary>
        private static int GetExpectedSpeed(RenvetecDevice renvetec)
        {
            var device = renvetec.MainDevice;
            switch (device.DeviceType)
            {
                case "urn:schemas-dranetia-com:device:Encoder:1":
                case "urn:schemas-dranetia-com:device:Camera:1":
                    {
                        if (device.ModelName == "EW5301T")
                            return 10;

                        // Devices hosting more than two cameras need gigabit.
                        var cameras = Common.GetDevices(device, "urn:schemas-dranetia-com:device:Camera:1");
                        return cameras.Count > 2 ? 1000 : 100;
                    }
                case "urn:schemas-dranetia-com:device:Transcoder:1":
                case "urn:schemas-dranetia-com:device:MDD:1":
                case "urn:schemas-dranetia-com:device:Decoder:1":
                    {
                        // Transcoders, decoders, and MDDs may have multiple monitors.
                        // Decoders and Transcoders require a gigabit for their ethernet monitor
                        var monitors = Common.GetDevices(device, "urn:schemas-dranetia-com:device:Monitor:1");
                        if (monitors.Count > 1)
                            return 1000;

                        // Otherwise this diagnostic should fail if the device is less than 100 Mbps.
                        return 100;
                    }

                // everything else is expected to run at gigabit
                default:
                    return 1000;
            }

        }

        /// <summary>
        /// Tries ethtool first, then the last eth0 link line in dmesg, then /var/log/messages.
        /// Returns 0 when none of them yields a number, and the caller treats 0 as unknown.
        /// </summary>
        private static int GetLinkSpeed(SshShell shell)
        {
            string speed = SshManager.SendCommand(shell, "ethtool eth0 | grep \"Speed:\"",
                                                  @"\s+Speed:\s+(\d+)Mb/s");

            if (String.IsNullOrEmpty(speed))
            {
                speed = SshManager.SendCommand(shell, "dmesg | grep eth0 | grep link | tail -n 1",
                                               ".*link( is)? up, (\\d+).*", "$2");
            }

            if (String.IsNullOrEmpty(speed))
            {
                // The optional comma in this pattern accepts both "link up, 100" and "link up
                // 100".
                speed = SshManager.SendCommand(shell, "grep eth0 /var/log/messages | grep -i link | tail -n 1",
                                               ".*link( is)? up,? (\\d+).*", "$2");
            }

            if (String.IsNullOrEmpty(speed))
            {
                return 0;
            }

            int value = 0;
            // If parsing fails, value stays 0, which the caller also reports as Indeterminate.
            Utilities.TryParse(speed, ref value);
            return value;
        }
    }
}
