/*
 * Copies one local folder to a remote path on each selected device. It reuses
 * UpdateAgent.ScpFilesTo with the folder passed as a one-item list. The local folder is chosen
 * first, then the remote path.
 */
using SeldaVio.Renvetec;
using System;
using System.Windows.Forms;

namespace UtilitiesBase.DeviceActions
{
    public class ScpFolderToAction : ScpAction
    {
        public ScpFolderToAction(IUpdateAgent updateAgent)
            : base(updateAgent)
        {
        }

        public override string Name
        {
            get { return "Copy folder to"; }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            using (var fb = new FolderBrowserDialog())
            {
                fb.RootFolder = Environment.SpecialFolder.Desktop;
                fb.Description = "Please select the folder to transfer to the selected devices.";
                // Cancelling here or in the remote-path dialog stops the action before any
                // transfer starts.
                if (fb.ShowDialog(MainWindow) != DialogResult.OK)
                    return;

                ScpRemoteFileDialog.Label = "Remote Path:";
                if (ScpRemoteFileDialog.ShowDialog(MainWindow) != DialogResult.OK)
                    return;

                // The chosen folder becomes the only element of the local-paths array that
                // ScpFilesTo expects.
                string[] folders = { fb.SelectedPath };

                MainWindow.UpdateDialog.Message = "Copying folder to specified devices...";
                // The arguments are the local folders and then the remote path, in the same order
                // as ScpFilesToAction.
                MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), UpdateAgent.ScpFilesTo,
                    new object[] { folders, ScpRemoteFileDialog.File });
            }
        }
    }
}
