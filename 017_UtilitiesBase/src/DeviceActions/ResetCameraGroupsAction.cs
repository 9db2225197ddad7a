/*
 * Rewrites the System Manager group attribute of every camera and NVR found under the listed
 * Renvetec devices to "<NVR name> Recording Block". RealPerformAction runs two update passes in
 * order. The first calls GetNvrAssocsAndNames once, and any logged entry from it stops the action.
 * The second runs UpdateGroups on every device in the device list. The selected devices only
 * decide whether the action starts at all. UpdateGroups looks up each camera's NVR association and
 * the NVR's names through _smAttributes. It writes the attribute for the camera and then for each
 * NVR itself.
 */
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class ResetCameraGroupsAction : SystemMacro
    {
        private readonly IDeviceList _deviceList;
        private readonly ISmAttributes _smAttributes;

        public ResetCameraGroupsAction(IUpdateAgent updateAgent, IDeviceList deviceList, ISmAttributes smAttributes)
            : base(updateAgent)
        {
            _deviceList = deviceList;
            _smAttributes = smAttributes;
        }

        public override bool RequiresConfirmation
        {
            get { return true; }
        }

        public override string Name
        {
            get { return "Reset camera groups"; }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            // Taken from the whole device list, not from the selection, so every known Renvetec
            // device is processed.
            var renvetecDevices = _deviceList.GetRenvetecDevices().ToArray();

            if (devices.Length == 0)
            {
                ShowNoDevicesMessage();
                return;
            }

            MainWindow.UpdateDialog.Message = "Obtaining information from the System Manager...";
            // This array has one null slot, so the callback runs once for the system rather than
            // once per device.
            MainWindow.StartUpdate(new RenvetecDevice[1], UpdateAgent.GetNvrAssocsAndNames);
            // Any log entry from the first pass, error or not, cancels the group update.
            if (MainWindow.UpdateDialog.HasLogs)
                return;

            MainWindow.UpdateDialog.Message = "Updating groups for cameras and NVRs...";
            MainWindow.StartUpdate(renvetecDevices, UpdateGroups);
        }

        private void UpdateGroups(UpdateArgs args)
        {
            // Devices with no loaded description have no child devices to search, so they are
            // skipped without logging.
            if (args.RenvetecDevice.Device == null)
                return;

            if (!UpdateAgent.EnsureSystemManager(args.RenvetecDevice))
                return;

            IEnumerable<IDevice> cameras = Common.GetDevices(args.RenvetecDevice.Device, "urn:schemas-dranetia-com:device:Camera:1");
            foreach (IDevice camera in cameras)
            {
                // When a camera has no NVR association, this empty value is written, which clears
                // its group.
                String groupName = String.Empty;

                string nvrUdn = RenvetecCommon.GetNvrAssociation(_smAttributes, camera);
                if (!String.IsNullOrEmpty(nvrUdn))
                {
                    // friendlyName is tried first and SYS_UpnpFriendlyName second. If both are
                    // empty, the camera is logged and skipped, keeping its old group. For example,
                    // an NVR named "North" gives the group "North Recording Block".
                    string nvrName = _smAttributes.GetAttributeString("friendlyName", nvrUdn);
                    if (String.IsNullOrEmpty(nvrName))
                        nvrName = _smAttributes.GetAttributeString("SYS_UpnpFriendlyName", nvrUdn);
                    if (String.IsNullOrEmpty(nvrName))
                    {
                        UpdateAgent.LogError(args.RenvetecDevice,
                                     String.Format("Unable to find friendly name for NVR with UDN {0}.", nvrUdn));
                        continue;
                    }

                    groupName = nvrName + " Recording Block";
                }

                // Only a SoapException is caught and logged, so the loop moves on to the next
                // camera. Any other exception ends the callback for this device.
                try
                {
                    SystemManager.SetDeviceAttributeValue(camera.UDN, "SYS_PERM_Group", groupName, true);
                }
                catch (SoapException ex)
                {
                    UpdateAgent.LogError(args.RenvetecDevice, ex, "Error updating group attribute on the System Manager.");
                }
            }

            // Now handle NVRs.
            IEnumerable<IDevice> nvrs = Common.GetDevices(args.RenvetecDevice.Device, "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");
            // An NVR's group comes from its own name, with the same two-attribute fallback and
            // skip-on-missing rule as the cameras.
            foreach (IDevice nvr in nvrs)
            {
                string nvrName = _smAttributes.GetAttributeString("friendlyName", nvr.UDN);
                if (String.IsNullOrEmpty(nvrName))
                    nvrName = _smAttributes.GetAttributeString("SYS_UpnpFriendlyName", nvr.UDN);
                if (String.IsNullOrEmpty(nvrName))
                {
                    UpdateAgent.LogError(args.RenvetecDevice,
                                 String.Format("Unable to find friendly name for NVR with UDN {0}.", nvr.UDN));
                    continue;
                }

                try
                {
                    SystemManager.SetDeviceAttributeValue(nvr.UDN, "SYS_PERM_Group",
                                                          nvrName + " Recording Block", true);
                }
                catch (SoapException ex)
                {
                    UpdateAgent.LogError(args.RenvetecDevice, ex, "Error updating group attribute on the System Manager.");
                }
            }
        }

        /// <summary>
        /// Runs before the action is performed, because RequiresConfirmation is true. Returning
        /// false cancels it.
        /// </summary>
        protected override bool ConfirmAction()
        {
            return MainWindow.Confirm("This will reset all camera groups to 'NVR Name Recording Block'. Are you sure you want to do this?", "Are you sure?");
        }
    }
}
