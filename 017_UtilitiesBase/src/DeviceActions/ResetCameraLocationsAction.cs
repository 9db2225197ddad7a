/*
 * Rewrites the System Manager location attribute of every camera and NVR found under the listed
 * Renvetec devices to "<NVR name> Recording Block". The work runs in two passes. First,
 * GetNvrAssocsAndNames runs once against a single null entry, and any log entry from it ends the
 * action. Then UpdateLocations runs on each device from the device list, whatever was selected.
 * The selection only has to be non-empty. UpdateLocations resolves each camera's NVR through
 * _smAttributes, writes the camera location, and then gives every NVR a location built from its
 * own name.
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
    public class ResetCameraLocationsAction : SystemMacro
    {
        private readonly IDeviceList _deviceList;
        private readonly ISmAttributes _smAttributes;

        public ResetCameraLocationsAction(IUpdateAgent updateAgent, IDeviceList deviceList, ISmAttributes smAttributes)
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
            get { return "Reset camera locations"; }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            // Every Renvetec device in the list is processed, not just the selected ones.
            var renvetecDevices = _deviceList.GetRenvetecDevices().ToArray();

            if (devices.Length == 0)
            {
                ShowNoDevicesMessage();
                return;
            }

            MainWindow.UpdateDialog.Message = "Obtaining information from the System Manager...";
            // The single null element makes this callback run one time for the whole system.
            MainWindow.StartUpdate(new RenvetecDevice[1], UpdateAgent.GetNvrAssocsAndNames);
            // If the lookup pass logged anything, locations are left untouched.
            if (MainWindow.UpdateDialog.HasLogs)
                return;

            MainWindow.UpdateDialog.Message = "Updating locations for cameras and NVRs...";
            MainWindow.StartUpdate(renvetecDevices, UpdateLocations);
        }

        private void UpdateLocations(UpdateArgs args)
        {
            // A device without a loaded description is skipped silently.
            if (args.RenvetecDevice.Device == null)
                return;

            // If no System Manager is available for this device, it is skipped.
            if (!UpdateAgent.EnsureSystemManager(args.RenvetecDevice))
                return;

            IEnumerable<IDevice> cameras = Common.GetDevices(args.RenvetecDevice.Device, "urn:schemas-dranetia-com:device:Camera:1");
            foreach (IDevice camera in cameras)
            {
                // Stays empty for cameras without an NVR association, so their location is
                // cleared.
                String locationName = String.Empty;

                string nvrUdn = RenvetecCommon.GetNvrAssociation(_smAttributes, camera);
                if (!String.IsNullOrEmpty(nvrUdn))
                {
                    // The lookup falls back from friendlyName to SYS_UpnpFriendlyName. With no
                    // name at all, the camera is logged and keeps its current location. An NVR
                    // named "East" yields "East Recording Block".
                    string nvrName = _smAttributes.GetAttributeString("friendlyName", nvrUdn);
                    if (String.IsNullOrEmpty(nvrName))
                        nvrName = _smAttributes.GetAttributeString("SYS_UpnpFriendlyName", nvrUdn);
                    if (String.IsNullOrEmpty(nvrName))
                    {
                        UpdateAgent.LogError(args.RenvetecDevice,
                                     String.Format("Unable to find friendly name for NVR with UDN {0}.", nvrUdn));
                        continue;
                    }

                    locationName = nvrName + " Recording Block";
                }

                // A SoapException is logged per camera so the remaining cameras are still
                // processed. Other exception types are not caught.
                try
                {
                    SystemManager.SetDeviceAttributeValue(camera.UDN, "SYS_PERM_Location", locationName, true);
                }
                catch (SoapException ex)
                {
                    UpdateAgent.LogError(args.RenvetecDevice, ex, "Error updating location attribute on the System Manager.");
                }
            }

            // Now handle NVRs.
            IEnumerable<IDevice> nvrs = Common.GetDevices(args.RenvetecDevice.Device, "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");
            // Each NVR gets a location from its own name, and an NVR without a name is logged and
            // skipped.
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
                    SystemManager.SetDeviceAttributeValue(nvr.UDN, "SYS_PERM_Location",
                                                          nvrName + " Recording Block", true);
                }
                catch (SoapException ex)
                {
                    UpdateAgent.LogError(args.RenvetecDevice, ex, "Error updating location attribute on the System Manager.");
                }
            }
        }

        /// <summary>
        /// The user is asked first because RequiresConfirmation returns true. A false answer
        /// cancels the action.
        /// </summary>
        protected override bool ConfirmAction()
        {
            return MainWindow.Confirm("This will reset all locations to 'NVR Name Recording Block'. Are you sure you want to do this?", "Are you sure?");
        }
    }
}
