/*
 * Internal-only macro that registers one selected device with the System Manager it reports.
 * CanPerform accepts a device only when it contains a SystemManagerDevice or a
 * SystemManagerLocatorDevice, and the array overload also requires exactly one selected device.
 * PerformAction starts the update with Register, which finds the device's manager through
 * GetSM5000, passes it to the registration service, and logs an error if registration fails.
 */
using System;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using Renvetec.Core;
using SeldaVio;

namespace UtilitiesBase.DeviceActions.Internal
{
    [UsedImplicitly]
    public class RegisterWithSmMacro : DeviceMacro
    {
        private readonly IDeviceRegistration _deviceRegistration;

        public RegisterWithSmMacro(IUpdateAgent updateAgent, IDeviceRegistration deviceRegistration)
            : base(updateAgent)
        {
            _deviceRegistration = deviceRegistration;
        }

        public override Type ParentActionType
        {
            get { return typeof (InternalDeviceActions); }
        }

        public override bool InternalOnly
        {
            get { return true; }
        }

        public override bool RequiresRenvetec
        {
            get { return true; }
        }

        public override string Name
        {
            get
            {
                return "Register With SM";
            }
        }

        public override void PerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Registering with specified System Manager...";
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), Register);
        }

        protected void Register(UpdateArgs args)
        {
            // When no manager is found, the device is skipped without a log entry.
            var sysManDevice = args.RenvetecDevice.Device.GetSM5000();
            if (sysManDevice == null)
                return;

            // The manager is stored on the shared registration service for each device before the
            // register call.
            _deviceRegistration.SetSystemManager(sysManDevice);
            if (!_deviceRegistration.RegisterWithSm(args.RenvetecDevice.Device))
                UpdateAgent.LogError(args.RenvetecDevice, "Failed to register with System Manager.");
        }

        public override bool CanPerform(DevicePair device)
        {
            if (device.RenvetecDevice == null||device.RenvetecDevice.Device == null)
                return false;
            // Either embedded device type is enough; any other device is rejected.
            if (device.RenvetecDevice.Device.GetDevice("urn:schemas-dranetia-com:device:SystemManagerDevice:1") != null)
                return true;
            if (device.RenvetecDevice.Device.GetDevice("urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1") != null)
                return true;
            return false;
        }

        public override bool CanPerform(DevicePair[] devices)
        {
            // Null, empty and multi-device selections are refused before the base class checks
            // run.
            if (devices==null||devices.Length!=1)
                return false;
            return base.CanPerform(devices);
        }
    }
}
