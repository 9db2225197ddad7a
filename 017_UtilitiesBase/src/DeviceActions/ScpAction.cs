/*
 * Base for the SCP copy actions, grouping them under ScpActions and sharing one remote-path dialog
 * owned by the main window.
 */
using System;
using System.Windows.Forms;

namespace UtilitiesBase.DeviceActions
{
    public abstract class ScpAction : DeviceAction, IDeviceSubAction
    {
        protected ScpAction(IUpdateAgent updateAgent)
            : base(updateAgent)
        {
        }

        public override Type ParentActionType
        {
            get { return typeof (ScpActions); }
        }

        /// <summary>
        /// The dialog is looked up among the main window's owned forms and created only once. Later
        /// calls return the same instance, so the entered values persist between actions.
        /// </summary>
        public RemoteFileDialog ScpRemoteFileDialog
        {
            get
            {
                var dlg = MainWindow.GetOwnedForm(typeof(RemoteFileDialog)) as RemoteFileDialog;
                if (dlg == null)
                {
                    dlg = new RemoteFileDialog();
                    MainWindow.AddOwnedForm(dlg);
                }

                return dlg;
            }
        }
    }
}
