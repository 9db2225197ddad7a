/*
 * Restores a local .tgz backup onto devices over an SSH root shell. PerformAction, also called by
 * SmRestoreAction, asks for the file and queues the devices with a RestoreData built by
 * CreateData, which pairs the file path with a script loaded from an embedded resource.
 * DoUnifiedRestore runs for each device. It uploads the archive to /root and, if that attempt does
 * not end with return code 0, to /tmp, running the script after each upload. It removes the
 * uploaded copy after each attempt, logs the outcome and then marks the device's address offline.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;
using Tamir.SharpSsh;

namespace UtilitiesBase.DeviceActions
{
    public class UnifiedRestore : DeviceMacro
    {
        private readonly SSH _ssh;
        private readonly IDeviceListBloated _deviceList;


        public UnifiedRestore(IUpdateAgent updateAgent, SSH ssh, IDeviceListBloated deviceList)
            : base(updateAgent)
        {
            _ssh = ssh;
            _deviceList = deviceList;
        }

        public override string Name
        {
            get { return "Restore Configuration..."; }
        }

        public override bool CanPerform(DevicePair device)
        {
            // Peregrine cameras are excluded before the base rules apply.
            if (RenvetecCommon.IsPeregrineCamera(device.Device)) return false;
            return base.CanPerform(device);
        }

        /// <summary>
        /// Carries the script and the local file path through the update's Data to
        /// DoUnifiedRestore.
        /// </summary>
        public class RestoreData
        {
            public RestoreData(Script script, string backupFile)
            {
                Script = script;
                BackupFile = backupFile;
            }

            public Script Script { get; set; }
            public string BackupFile { get; set; }
        }

        public override void PerformAction(DevicePair[] devices)
        {
            PerformAction(this, devices, _ssh, UpdateAgent, _deviceList);
        }

        public static void PerformAction(DeviceAction action, DevicePair[] devices, SSH ssh, IUpdateAgent updateAgent, IDeviceListBloated deviceList)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                dialog.Multiselect = false;
                dialog.DefaultExt = "tgz";
                dialog.Filter = "Gzip Files (*.tgz)| *.tgz";
                dialog.Title = "Please select the local file to restore from.";
                if (dialog.ShowDialog(action.MainWindow) != DialogResult.OK) return;

                action.MainWindow.UpdateDialog.Message = "Restoring databases and configuration files...";
                action.MainWindow.StartUpdate(
                    DevicePair.GetRenvetecDevices(devices),
                    x => DoUnifiedRestore(ssh, x, updateAgent, deviceList),
                    CreateData(dialog.FileName));
            }
        }

        public static RestoreData CreateData(string backupFile)
        {
            var s = new Script()
                    {
                        Name = "Unified Restore",
                    };

            // Both upload locations used by DoUnifiedRestore are registered as outputs with Delete
            // set.
            s.AddOutput(new ScriptOutput()
                        {
                            Delete = true,
                            RemotePath = "/tmp/UtilitiesBackup.tgz"
                        });

            s.AddOutput(new ScriptOutput()
                        {
                            Delete = true,
                            RemotePath = "/root/UtilitiesBackup.tgz"
                        });

            // The commands come from an embedded resource, not from user input.
            s.Contents = Resources.GetEmbeddedText("Scripts.UnifiedRestore.txt");

            return new RestoreData(s, backupFile);
        }

        public static void DoUnifiedRestore(SSH ssh, UpdateArgs args, IUpdateAgent updateAgent, IDeviceList deviceList)
        {
            var data = (RestoreData)args.Data;
            var output = string.Empty;
            // Starts at 0, so a shell that never connects leaves it at 0 with empty output, and
            // only the connection error is logged.
            var returnCode = 0;

            SshShell shell = null;
            try
            {
                shell = ssh.CreateShell(args.RenvetecDevice.IPAddress, "root");
                if (shell.Connected)
                {
                    SSH.LogMessage(shell, "-t \"Dranetia Utilities\"", "Restoring a previous backup");

                    // /root is tried first; /tmp is used only when the first attempt fails to
                    // transfer or returns a nonzero code.
                    foreach (var remoteBackupFile in new[] { "/root/UtilitiesBackup.tgz", "/tmp/UtilitiesBackup.tgz" })
                    {
                        try
                        {
                            //Pre-remove the UtilitiesBackup.tgz file to ensure we stay under size constraints.
                            SSH.SendCommand(shell, "rm -f " + remoteBackupFile);

                            SSH.SendFile(shell, data.BackupFile, remoteBackupFile);

                            // output and returnCode are passed by ref and keep the latest values
                            // written, which the logging after the loop reports even when the last
                            // attempt threw.
                            updateAgent.RunScript(args.RenvetecDevice, shell, data.Script.Contents, ref output, ref returnCode);

                            if (returnCode == 0)
                            {
                                updateAgent.LogInfo(args.RenvetecDevice, output);
                                break;
                            }
                        }
                        catch (SshTransferException) { returnCode = -1; }
                        finally
                        {
                            // Runs after success, failure and transfer errors alike, so the
                            // uploaded archive is removed after every attempt.
                            SSH.SendCommand(shell, "rm -f " + remoteBackupFile);
                        }
                    }

                    SSH.LogMessage(shell, "-t \"Dranetia Utilities\"", "Restore completed with return code {0}", returnCode);
                    if (returnCode != 0)
                    {
                        updateAgent.LogError(args.RenvetecDevice, output);
                    }
                }
                else
                    updateAgent.LogError(args.RenvetecDevice, "Unable to establish connection with the device.");
            }
            finally
            {
                // The shell is disposed only while it is still connected.
                if (shell != null && shell.Connected)
                    shell.Dispose();
            }

            if (!string.IsNullOrEmpty(output))
            {
                if (returnCode == 0)
                    updateAgent.LogInfo(args.RenvetecDevice, output.Replace(((char)7).ToString(), ""));
                else
                    updateAgent.LogError(args.RenvetecDevice, output.Replace(((char)7).ToString(), ""));
            }
            // Reached after both success and failure, but an exception other than
            // SshTransferException skips this line along with the output logging.
            deviceList.MakeDevicesOffline(args.RenvetecDevice.IPAddress);
        }
    }
}
