/*
 * Deletes the selected devices from the System Manager after a confirmation prompt. The Renvetec
 * devices in the selection are handed to UpdateAgent.DeleteDevice through the main window's update
 * runner, and the menu entry gets a Ctrl+Del shortcut.
 */
using System.Linq;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;
using Renvetec.UPnP;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class DeleteFromSmAction : DeviceMacro
    {
        #region Constructors

        public DeleteFromSmAction(IUpdateAgent updateAgent, ISettings settings)
            : base(updateAgent)
        {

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
            get { return "Delete from SM"; }
        }

        public override bool RequiresRenvetec
        {
            get { return true; }
        }

        #endregion

        #endregion

        #region Protected Methods

        #region DeviceAction Methods

        protected override void RealPerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Removing selected devices from the System Manager...";
            // No CanPerform override, so the base accepts any non-empty selection, and each pair's
            // Renvetec device is queued for deletion.
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), UpdateAgent.DeleteDevice);
        }

        #endregion

        #region Menu Methods

        /// <summary>
        /// Builds the standard menu item, sub-actions included, then adds the keyboard shortcut to
        /// it.
        /// </summary>
        public override DeviceActionMenuItem GetMenuItem()
        {
            var menu = base.GetMenuItem();
            menu.Shortcut = Shortcut.CtrlDel;

            return menu;
        }

        #endregion

        #endregion
    }
}
