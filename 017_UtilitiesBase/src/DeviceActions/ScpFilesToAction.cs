/*
 * Copies local files to a remote path on each selected device. The user picks local files first
 * and then enters the remote path. UpdateAgent.ScpFilesTo then runs once per device.
 */
using SeldaVio.Renvetec;
using System.Windows.Forms;

namespace UtilitiesBase.DeviceActions
{
    public class ScpFilesToAction : ScpAction
    {
        public ScpFilesToAction(IUpdateAgent updateAgent)
            : base(updateAgent)
        {
        }

        public override string Name
        {
            get { return "Copy files to"; }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            using (var fd = new OpenFileDialog())
            {
                fd.Title = "Please select the files to transfer to the selected devices.";
                // Cancelling either dialog ends the action before any update starts.
                if (fd.ShowDialog(MainWindow) != DialogResult.OK)
                    return;

                ScpRemoteFileDialog.Label = "Remote Path:";
                if (ScpRemoteFileDialog.ShowDialog(MainWindow) != DialogResult.OK)
                    return;

                MainWindow.UpdateDialog.Message = "Copying files to specified devices...";
                // The arguments are the chosen local file names and then the single remote path,
                // the same order ScpFolderToAction uses.
                MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), UpdateAgent.ScpFilesTo,
                    new object[] { fd.FileNames, ScpRemoteFileDialog.File });
            }
        }
    }
}
