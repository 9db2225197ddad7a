/*
 * Copies one remote folder from each selected device into a local folder. It reuses
 * UpdateAgent.ScpFilesFrom with a one-item list instead of a separate folder routine. The remote
 * path is asked for before the local destination.
 */
using SeldaVio.Renvetec;
using System;
using System.Windows.Forms;

namespace UtilitiesBase.DeviceActions
{
    public class ScpFolderFromAction : ScpAction
    {
        public ScpFolderFromAction(IUpdateAgent updateAgent) : base(updateAgent)
        {
        }

        public override string Name
        {
            get { return "Copy folder from"; }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            using (var fb = new FolderBrowserDialog())
            {
                ScpRemoteFileDialog.Label = "Remote Path:";
                // A cancel on either dialog returns before anything is copied.
                if (ScpRemoteFileDialog.ShowDialog(MainWindow) != DialogResult.OK)
                    return;

                fb.RootFolder = Environment.SpecialFolder.Desktop;
                fb.Description = "Please select the local folder to save to.";
                if (fb.ShowDialog(MainWindow) != DialogResult.OK)
                    return;

                // The single remote path is wrapped in a one-element array to match the files-from
                // argument shape, for example {"/data/logs"}.
                string[] folders = { ScpRemoteFileDialog.File };

                MainWindow.UpdateDialog.Message = "Copying folder from specified devices...";
                // The arguments follow ScpFilesFrom's order: remote paths, then the local folder.
                MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), UpdateAgent.ScpFilesFrom,
                    new object[] { folders, fb.SelectedPath });
            }
        }
    }
}
