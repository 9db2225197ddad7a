/*
 * Base for actions grouped under a SystemMacros parent, which need Renvetec and no device
 * selection, plus one that deletes every offline device from the System Manager.
 * DeleteOfflineFromSmAction reads the whole device list rather than the selection, asks for two
 * confirmations, and hands the offline devices to UpdateAgent.DeleteDevice through the main
 * window's update runner.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;

namespace UtilitiesBase.DeviceActions
{
    public abstract class SystemMacro : DeviceAction, IDeviceSubAction
    {
        protected SystemMacro(IUpdateAgent updateAgent)
            : base(updateAgent)
        {

        }

        public override Type ParentActionType
        {
            get
            {
                return typeof(SystemMacros);
            }
        }

        public override bool RequiresRenvetec
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// With this false, the base CanPerform passes and ShouldPerformAction doesn't ask for a
        /// selection.
        /// </summary>
        public override bool RequiresDevices
        {
            get
            {
                return false;
            }
        }
    }

    [UsedImplicitly]
    public class DeleteOfflineFromSmAction : SystemMacro
    {
        private readonly IDeviceList _deviceList;

        #region Constructors

        public DeleteOfflineFromSmAction(IUpdateAgent updateAgent, IDeviceList deviceList)
            : base(updateAgent)
        {
            _deviceList = deviceList;
        }

        #endregion

        #region Public Properties

        #region IDeviceAction Display Properties

        public override bool RequiresConfirmation
        {
            get { return true; }
        }

        public override string Name
        {
            get { return "Delete all offline from SM"; }
        }

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Replaces the base flow: the passed selection is not used and ShouldPerformAction is not
        /// called, so the two confirmations are asked here directly. With no offline devices only
        /// an info message is shown; otherwise both prompts must be answered yes before anything is
        /// queued.
        /// </summary>
        public override void PerformAction(DevicePair[] devices)
        {
            var offlineDevices = new ArrayList();

            foreach (var device in _deviceList.GetRenvetecDevices())
                if (!device.IsOnline) offlineDevices.Add(device);

            if (offlineDevices.Count == 0)
                MainWindow.ShowInfo("There are currently no offline devices to delete.", "No offline devices");
            else if (MainWindow.Confirm("This will delete all offline devices. Are you REALLY sure you want to delete ALL offline devices?", "Are you sure?"))
            {
                if (!MainWindow.Confirm("You will need to reset security and reset sync on any devices that are deleted that still exist. Are you sure you want to proceed?", "Are you sure?"))
                    return;

                MainWindow.UpdateDialog.Message = "Removing all offline devices from the System Manager...";

                MainWindow.StartUpdate(offlineDevices, UpdateAgent.DeleteDevice);
            }
        }

        /// <summary>
        /// Asks the same two questions as PerformAction; both must be answered yes for this to
        /// return true.
        /// </summary>
        protected override bool ConfirmAction()
        {
            if (MainWindow.Confirm("This will delete all offline devices. Are you REALLY sure you want to delete ALL offline devices?", "Are you sure?"))
            {
                if (!MainWindow.Confirm("You will need to reset security and reset sync on any devices that are deleted that still exist. Are you sure you want to proceed?", "Are you sure?"))
                    return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always true, so the action passes the validity check no matter what is selected.
        /// </summary>
        public override bool CanPerform(DevicePair[] devices)
        {
            return true;
        }

        #endregion
    }
}
