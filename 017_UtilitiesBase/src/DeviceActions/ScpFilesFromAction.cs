/*
 * Copies files named in the remote-file dialog from each selected device into one local folder.
 * The remote names are asked for first, then the local destination, and UpdateAgent.ScpFilesFrom
 * does the copying for each device.
 */
using SeldaVio.Renvetec;
using System;
using System.Windows.Forms;

namespace UtilitiesBase.DeviceActions
{
    public class ScpFilesFromAction : ScpAction
    {
        public ScpFilesFromAction(IUpdateAgent updateAgent)
            : base(updateAgent)
        {
        }

        public override string Name
        {
            get { return "Copy files from"; }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            using (var fb = new FolderBrowserDialog())
            {
                // The label asks for files separated by semicolons, and the dialog's Files
                // property is passed on below.
                ScpRemoteFileDialog.Label = "Remote Files (separated by semicolons):";
                if (ScpRemoteFileDialog.ShowDialog(MainWindow) != DialogResult.OK)
                    return;

                fb.RootFolder = Environment.SpecialFolder.Desktop;
                fb.Description = "Please select the local folder to save to.";
                if(fb.ShowDialog(MainWindow) != DialogResult.OK)
                    return;

                MainWindow.UpdateDialog.Message = "Copying files from specified devices...";
                // The extra arguments are ordered remote files first, then the local folder.
                // ScpFolderFromAction reuses this same order.
                MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), UpdateAgent.ScpFilesFrom,
                    new object[] { ScpRemoteFileDialog.Files, fb.SelectedPath });
            }
        }
    }
}
