/*
 * Collects log files from the selected devices into a local folder the user picks.
 * RealPerformAction asks for the folder and hands its path, as Data, to GetLogFiles for each
 * Renvetec device through MainWindow.StartUpdate. On each device, GetLogFiles opens an SSH shell
 * as root and archives a fixed list of log paths into /tmp/Logs.tgz. It copies that archive to the
 * folder with UpdateAgent.ScpFilesFrom, then removes it from the device. A device that refuses the
 * connection gets an error logged instead.
 */
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class GetLogFilesAction : DeviceMacro
    {
        /// <summary>
        /// Factory used to open one SSH shell per device.
        /// </summary>
        private readonly SSH _ssh;

        public GetLogFilesAction(IUpdateAgent updateAgent, SSH ssh) : base(updateAgent)
        {
            _ssh = ssh;
        }

        public override bool CanPerform(DevicePair device)
        {
            // Peregrine cameras are excluded from this action.
            return !device.RenvetecDevice.IsPeregrineCamera();
        }

        public override string Name => "Get log files...";

        protected override void RealPerformAction(DevicePair[] devices)
        {
            // The using block disposes the dialog once StartUpdate returns; SelectedPath is read
            // before that.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.RootFolder = System.Environment.SpecialFolder.Desktop;
                dialog.Description = "Please select the local folder to save to.";

                if (dialog.ShowDialog(MainWindow) != DialogResult.OK)
                    return;

                MainWindow.UpdateDialog.Message = "Retrieving log files from selected devices...";
                MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), GetLogFiles, dialog.SelectedPath);
            }
        }

        private void GetLogFiles(UpdateArgs args)
        {
            // Data is the folder path passed to StartUpdate in RealPerformAction.
            string localDir = (string)args.Data;

            // Declared outside the try so the finally block can dispose it.
            Tamir.SharpSsh.SshShell ssh = null;
            try
            {
                ssh = _ssh.CreateShell(args.RenvetecDevice.IPAddress, "root");
                
                if (ssh.Connected)
                {
                    // Moving to / makes the shell expand the relative wildcard patterns below
                    // against the root, matching the tar -C / base.
                    SSH.SendCommand(ssh, "cd /");

                    // Paths have no leading slash and may hold shell wildcards; a pattern that
                    // matches nothing is passed to tar unchanged.
                    string[] logFiles = {
                                            "var/log/ascii_interface.log",
                                            "var/log/ascii_interface.log*",
                                            "var/log/syslog*",
                                            "var/log/messages*",
                                            "var/log/*error.log",
                                            "var/log/*access.log",
                                            "var/log/httpd/*error_log",
                                            "var/log/httpd/*access_log",
                                            "var/log/pyhb.log*",
                                            "var/log/pyhbevent.log*",
                                            "usr/local/Dranetia/Mapping/ror_server_snap2/var/www/RenvetecMappingApi/log/*",
                                            "usr/local/Dranetia/MappingServer/mappingwebserver/logs/mappingservice.log",
                                            "usr/local/Dranetia/MappingServer/mappingwebserver/logs/.*.mappingserver.log",
                                            "var/log/endurabackup.log",
                                            "var/log/renvetec_backup.log",
                                            "var/log/cerberus.log",
                                            "var/log/hydra.log",
                                            "var/log/pal.log*",
                                            "var/log/dranetia/sal/sallog*",
                                            "var/log/scriptmanager.log",
                                            "var/log/systemlogger.log",
                                            "var/log/systemmanager.log",
                                            "var/log/virtualalarmarray.log",
                                            "var/log/VCD5000.log",
                                            "var/log/NET5402R.log",
                                            "var/log_backup/*syslog*",
                                            "var/log_backup/*messages*",
                                            "var/log/dmesg*",
                                            "var/log/boot.log",
                                            "var/log/kernel.log",
                                            "usr/local/Dranetia/Database/data/pg_log/postgresql*"
                                        };

                    // Stderr is discarded, so tar's complaints about missing files leave no
                    // output.
                    string tarCommand = "tar -C / -czf /tmp/Logs.tgz " + string.Join(" ", logFiles) + " 2>/dev/null";

                    SSH.SendCommand(ssh, tarCommand);

                    // The new UpdateArgs carries an object array of the remote file list and the
                    // local folder for the same device.
                    UpdateAgent.ScpFilesFrom(new UpdateArgs(args.RenvetecDevice, new object[] { new[] { "/tmp/Logs.tgz" }, localDir }));

                    // Removes the archive after the copy so the next collection starts from a
                    // fresh file.
                    SSH.SendCommand(ssh, "rm -f /tmp/Logs.tgz");
                }
                else
                {
                    UpdateAgent.LogError(args.RenvetecDevice, "Unable to establish SSH connection with device. Please ensure that SSH is enabled via the web interface on the device.");
                    return;
                }
            }
            finally
            {
                // The shell is disposed only if it is still connected at this point.
                if (ssh != null && ssh.Connected)
                    ssh.Dispose();
            }
        }
    }
}
