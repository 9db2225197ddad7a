/*
 * Two macros that change a device's online state on the System Manager. MarkOfflineAction checks
 * that a System Manager is available, locks the device, and calls DeviceByeBye with the device UDN
 * on the manager's DeviceRegistry service. It then records the Gone state in the attribute store
 * and flags the local device as offline with changes. MarkOnlineAction hands each device to
 * UpdateAgent.MarkOnline. Both require confirmation and set RequiresRenvetec.
 */
using System;
using System.Windows.Forms;
using Renvetec.Threading;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;

namespace UtilitiesBase.DeviceActions
{
    /// <summary>
    /// Action to mark device offline on the System Manager
    /// </summary>
    [UsedImplicitly]
    public class MarkOfflineAction : DeviceMacro
    {
        private readonly ISmAttributes _smAttributes;

        public MarkOfflineAction(IUpdateAgent updateAgent, ISmAttributes smAttributes)
            : base(updateAgent)
        {
            _smAttributes = smAttributes;
        }

        public override bool RequiresConfirmation
        {
            get
            {
                return true;
            }
        }

        public override string Name
        {
            get
            {
                return "Mark device offline";
            }
        }

        public override bool RequiresRenvetec
        {
            get
            {
                return true;
            }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Marking selected devices offline on the System Manager...";
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), MarkOffline);
        }

        private void MarkOffline(UpdateArgs args)
        {
            try
            {
                // If EnsureSystemManager fails, this method skips the device without logging
                // anything itself.
                if (!UpdateAgent.EnsureSystemManager(args.RenvetecDevice))
                    return;
                // The lock covers both the remote call and the local state changes, and the using
                // block releases it even when an exception is thrown.
                using (ChangeLock l = args.RenvetecDevice.GetLock())
                {
                    IService deviceRegistry = SystemManager.Device.Root.RootDevice.GetService("urn:schemas-dranetia-com:service:DeviceRegistry:1");

                    if (deviceRegistry == null)
                    {
                        // A missing registry service goes down the same SoapException path as a
                        // failed call, so it is logged the same way.
                        throw new SoapException("Unable to find System Manager DeviceRegistry service.", null);
                    }
                    IAction deviceByeBye = deviceRegistry.AddAction("DeviceByeBye");
                    deviceByeBye.AddArgument("deviceUdn", args.RenvetecDevice.UDN);
                    deviceByeBye.InvokeAndClear();

                    // These state changes run only after DeviceByeBye returns; if the invoke
                    // throws, the device's local state is left as it was.
                    _smAttributes.SetAttributeValue(SmDeviceStateAccessor.DefaultAttribute, args.RenvetecDevice.UDN,
                        DeviceState.Gone);

                    args.RenvetecDevice.IsOnline = false;
                    args.RenvetecDevice.HasChanges = true;
                }
            }
            catch (SoapException ex)
            {
                UpdateAgent.LogError(args.RenvetecDevice, "Unable to mark device offline. " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Action to mark device online on the System Manager
    /// </summary>
    [UsedImplicitly]
    public class MarkOnlineAction : DeviceMacro
    {
        public MarkOnlineAction(IUpdateAgent updateAgent)
            : base(updateAgent)
        {
        }

        public override bool RequiresConfirmation
        {
            get
            {
                return true;
            }
        }

        public override string Name
        {
            get
            {
                return "Mark device online";
            }
        }

        public override bool RequiresRenvetec
        {
            get
            {
                return true;
            }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Marking selected devices online on the System Manager...";
            // UpdateAgent.MarkOnline serves directly as the per-device callback, so this class
            // does no work of its own on each device.
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), UpdateAgent.MarkOnline);
        }
    }
}
