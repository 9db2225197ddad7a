/*
 * Checks over SSH that the init-script services a device needs are running, and also checks any
 * other known service whose script is installed. RunInternal defers to the base SSH diagnostic
 * first, then asks GetRequiredServices which entries of the static Services table the main
 * device's type demands, and probes each through IsAnyServiceRunning, which calls IsServiceRunning
 * per script name. A required entry that is not running makes the result Fail, while an installed
 * but non-required entry that is not running lowers only a Pass to Indeterminate. The helpers are
 * static and hold no state between calls.
 */
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using QuaviZa.Diagnostics.Services;
using Renvetec.Controls;
using Renvetec.Core;
using Renvetec.UPnP;
using System.Collections;
using Tamir.SharpSsh;
using UtilitiesBase.Reporting;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class AllServicesRunning : SshDiagnosticBase
    {
        /// <summary>
        /// Maps a service label to the init script names that can provide it; a label counts as
        /// running when any one of its scripts is, so for "encoder" a running "mced" alone is
        /// enough. The same labels are the keys of the table GetRequiredServices builds and appear
        /// in the log messages.
        /// </summary>
        static public readonly Hashtable Services = new Hashtable
                                                    {
                                                        {"nsm",new[] {"nsmd","nspd"}},
                                                        {"nvr",new[] {"nsdd","nvrd"}},
                                                        {"encoder",new[] {"net5301td","mced","ip110","tharsis"}},
                                                        {"sm5000",new[] {"sm5000"}},
                                                        {"sm5000locator",new[] {"sm5000locator"}},
                                                        {"scriptmanagerd",new[] {"scriptmanagerd"}},
                                                        {"systemloggerd",new[] {"systemloggerd"}},
                                                        {"eventarbiterd",new[] {"eventarbiterd"}},
                                                        {"virtualalarmarrayd",new[] {"virtualalarmarrayd"}},
                                                        {"decoder",new[] {"net5301rd"}},
                                                        {"hald",new[] {"hald","pald"}},
                                                    };

        public AllServicesRunning(ISshManager sshManager) : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Based on the device, determines if the proper services are running."; }
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            // Any non-Pass result from the base check is returned as is, before any service is
            // probed.
            var result = base.RunInternal(shell, device, log);

            if (result != DiagnosticOverallResult.Pass)
                return result;

            var mainDevice = device.MainDevice;
            // A device without a main device gets an empty type, which matches no case in
            // GetRequiredServices, so only the second loop runs.
            string deviceType = (mainDevice != null) ? mainDevice.DeviceType : string.Empty;
            var requiredServices = GetRequiredServices(deviceType, mainDevice);

            foreach (string requiredDevice in requiredServices.Keys)
            {
                if (IsAnyServiceRunning(shell, requiredServices[requiredDevice] as string[]))
                {
                    log.Log(string.Format("The required service '{0}' is running.", requiredDevice), Level.Info);
                    continue;
                }
                log.LogWarn(string.Format("The {0} service is not running.", requiredDevice));
                result = DiagnosticOverallResult.Fail;
            }

            // Entries already checked as required are skipped; for the rest, nothing is reported
            // unless at least one of their scripts exists under /etc/init.d, so services not
            // installed on this device are ignored.
            foreach (string possibleDevice in Services.Keys)
            {
                if (requiredServices.ContainsKey(possibleDevice))
                    continue;
                if (!DoesAnyServiceExist(shell,Services[possibleDevice] as string[]))
                    continue;
                if (IsAnyServiceRunning(shell, Services[possibleDevice] as string[]))
                {
                    log.Log(string.Format("The service '{0}' is running.", possibleDevice),Level.Info);
                    continue;
                }
                log.LogWarn(string.Format("The {0} service is not running.", possibleDevice));
                // Only Pass becomes Indeterminate, so a Fail set by the required loop is never
                // lowered.
                if (result == DiagnosticOverallResult.Pass)
                    result = DiagnosticOverallResult.Indeterminate;

            }

            return result;
        }

        /// <summary>
        /// Returns true at the first script path found, so later names are not checked; an empty
        /// array gives false. Bare names get the /etc/init.d/ prefix, and names already starting
        /// with it are used as given.
        /// </summary>
        static public bool DoesAnyServiceExist(SshShell shell, string[] services)
        {
            foreach (var service in services)
            {
                string serviceName = service;
                if( !serviceName.StartsWith("/etc/init.d/") )
                    serviceName = "/etc/init.d/" + service;
                if (SeldaVio.SSH.FileExists(shell, serviceName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Stops at the first running script; an empty array gives false.
        /// </summary>
        static public bool IsAnyServiceRunning(SshShell shell, string[] services)
        {
            foreach (var service in services)
            {
                if (IsServiceRunning(shell, service))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a pipeline such as "/etc/init.d/nsmd status | grep -i 'is running'"; its exit
        /// code is grep's, which is 0 only when some line of the status output contains "is
        /// running" in any letter case.
        /// </summary>
        static public bool IsServiceRunning(SshShell shell, string service)
        {
            ArgHelper.AssertNotNullOrEmpty(service, "service");

            if (!service.StartsWith("/etc/init.d/"))
                service = "/etc/init.d/" + service;
            int result = SeldaVio.SSH.GetReturnCode(shell, service + " status | grep -i 'is running'");
            return result == 0;
        }

        /// <summary>
        /// The first switch adds the entry for the device type itself and the second adds sm5000
        /// and sm5000locator for the System Manager family. For example, a ScriptManager type ends
        /// with scriptmanagerd, sm5000 and sm5000locator, while an unknown type yields an empty
        /// table. The values are the same array objects held in Services.
        /// </summary>
        static public Hashtable GetRequiredServices(string deviceType, IDevice dev)
        {
            var requiredServices = new Hashtable();

            switch (deviceType)
            {
                case "urn:schemas-dranetia-com:device:NSD:1":
                    requiredServices["nvr"] = Services["nvr"];
                    break;
                case "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1":
                    // A NetworkVideoRecorder that NsmActions reports as an NSM needs both nsm and
                    // nvr; otherwise it needs only nvr.
                    if (NsmActions.IsNsm(dev))
                        requiredServices["nsm"] = Services["nsm"];
                    requiredServices["nvr"] = Services["nvr"];
                    break;
                case "urn:schemas-dranetia-com:device:Encoder:1":
                    requiredServices["encoder"] = Services["encoder"];
                    break;
                case "urn:schemas-dranetia-com:device:SystemLogDevice:1":
                    requiredServices["systemloggerd"] = Services["systemloggerd"];
                    break;
                case "urn:schemas-dranetia-com:device:ScriptManager:1":
                    requiredServices["scriptmanagerd"] = Services["scriptmanagerd"];
                    break;
                case "urn:schemas-dranetia-com:device:EventArbiter:1":
                    requiredServices["eventarbiterd"] = Services["eventarbiterd"];
                    break;
                case "urn:schemas-dranetia-com:device:VirtualAlarmArray:1":
                    requiredServices["virtualalarmarrayd"] = Services["virtualalarmarrayd"];
                    break;
                case "urn:schemas-dranetia-com:device:Decoder:1":
                    requiredServices["decoder"] = Services["decoder"];
                    break;
            }

            switch (deviceType)
            {
                case "urn:schemas-dranetia-com:device:SystemManagerDevice:1":
                case "urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1":
                case "urn:schemas-dranetia-com:device:VirtualAlarmArray:1":
                case "urn:schemas-dranetia-com:device:EventArbiter:1":
                case "urn:schemas-dranetia-com:device:ScriptManager:1":
                case "urn:schemas-dranetia-com:device:SystemLogDevice:1":
                    requiredServices["sm5000"] = Services["sm5000"];
                    requiredServices["sm5000locator"] = Services["sm5000locator"];
                    break;
            }

            return requiredServices;        
        }
    }
}
