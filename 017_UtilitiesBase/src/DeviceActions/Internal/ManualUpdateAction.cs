/*
 * Implements an internal-only update action that pushes the selected package file to each device
 * over SSH and then runs an embedded update script there. RealPerformAction sets up the update
 * dialog and passes the devices, the public ManualUpdate(UpdateArgs) callback and the selected
 * package to MainWindow.StartUpdate. The callback opens a root shell, removes old copies of
 * update.ppm, and calls the private ManualUpdate, first with a path under /root and, if that exits
 * non-zero, again with /tmp. Afterwards it logs the script output as info or error depending on
 * the exit code and marks the device offline.
 */
using System.Net;
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.UPnP;
using Renvetec.Core;
using Tamir.SharpSsh;

namespace UtilitiesBase.DeviceActions.Internal
{
    /// <summary>
    /// Action to manually update a device by simply executing the SHA checker script and sending the update.ppm.
    /// NOT available in the UI.
    /// </summary>
    [UsedImplicitly]
    public class ManualUpdateAction : UpdateAction
    {
        private readonly SSH _ssh;
        private readonly IDeviceList _deviceList;
        private readonly ISettings _settings;

        public ManualUpdateAction(IUpdateAgent updateAgent, SSH ssh, IDeviceList deviceList,
            ISettings settings, Packages packages) : base(updateAgent, deviceList, settings, packages)
        {
            _ssh = ssh;
            _deviceList = deviceList;
            _settings = settings;
        }

        public override System.Type ParentActionType
        {
            get
            {
                return typeof(InternalDeviceActions);
            }
        }

        public override bool InternalOnly
        {
            get
            {
                return true;
            }
        }

        public override bool CanPerform(DevicePair device)
        {
            if (RenvetecCommon.IsSarixCamera(device.Device))
                return false;
            return base.CanPerform(device);
        }

        public override string Name
        {
            get
            {
                return "Manual update...";
            }
        }

        protected override Package[] GetAvailablePackages(DevicePair device)
        {
            // Virtual devices get the full UpdatePackages list in place of the base class's
            // selection.
            if (device.RenvetecDevice != null && device.RenvetecDevice.IsVirtualDevice())
                return _packages.UpdatePackages;
            return base.GetAvailablePackages(device);
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.ShowCompletionMessage = true;
            MainWindow.UpdateDialog.CompletionMessage = "Update is complete. Please verify that the selected devices were updated successfully when they come back online.";
            MainWindow.UpdateDialog.Message = "Manually updating selected devices...";
            // SelectedPackage travels as update data; the callback reads it back from args.Data as
            // a Package.
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), ManualUpdate, SelectedPackage);
        }

        /// <summary>
        /// Sends the package to remotePath and then runs the script. A transfer failure gives
        /// exitCode 1 with the exception message as result, and any other exception propagates. The
        /// finally removes remotePath whether or not the update succeeded.
        /// </summary>
        private void ManualUpdate(RenvetecDevice device, SshShell shell, string script, string ppm, string remotePath, ref string result, ref int exitCode)
        {
            try
            {
                SSH.LogMessage(shell, "-t \"Dranetia Utilities\"", "Starting manual update");

                SSH.SendFile(shell, ppm, remotePath);
                // RunScript fills result by ref; the caller treats an exit code of 0 as success.
                exitCode = UpdateAgent.RunScript(device, script, ref result);

                SSH.LogMessage(shell, "-t \"Dranetia Utilities\"", "Manual update completed with return code {0}", exitCode);
            }
            catch (SshTransferException ex)
            {
                exitCode = 1;
                result = ex.Message;
            }
            finally
            {
                SSH.SendCommand(shell, "rm -f " + remotePath);
            }
        }

        public void ManualUpdate(UpdateArgs args)
        {
            // Data must be a Package, or this cast throws InvalidCastException.
            var package = (Package)args.Data;

            string result = string.Empty;
            int exitCode = 0;

            string script = Resources.GetEmbeddedText("Scripts.ManualUpdate.txt");

            SshShell shell = null;
            try
            {
                shell = _ssh.CreateShell(args.RenvetecDevice.IPAddress, "root");
                if (shell.Connected)
                {
                    // remove the adjust update file if it is there
                    SSH.SendCommand(shell, "rm -f /root/update.ppm");
                    // Both candidate paths are cleared, so neither location holds a file from an
                    // earlier run when the transfer starts.
                    SSH.SendCommand(shell, "rm -f /tmp/update.ppm");

                    ManualUpdate(args.RenvetecDevice, shell, script, package.PpmPath, "/root/update.ppm", ref result, ref exitCode);

                    // Retries with /tmp on any non-zero code, for example 1 after a failed
                    // transfer to /root; the second attempt's result and exitCode replace the
                    // first's.
                    if (exitCode != 0)
                        ManualUpdate(args.RenvetecDevice, shell, script, package.PpmPath, "/tmp/update.ppm", ref result, ref exitCode);
                }
                else
                    UpdateAgent.LogError(args.RenvetecDevice, "Unable to establish connection with the device.");
            }
            finally
            {
                if (shell != null && shell.Connected)
                    shell.Dispose();
            }

            // An empty result logs nothing; otherwise bell characters (\a) are removed from the
            // output before it is logged.
            if (!string.IsNullOrEmpty(result))
            {
                if (exitCode == 0)
                    UpdateAgent.LogInfo(args.RenvetecDevice, result.Replace("\a",""));
                else
                    UpdateAgent.LogError(args.RenvetecDevice, result.Replace("\a", ""));
            }

            // intentionally mark the device as offline so the UI doesn't send additional commands to it, since we will know it will be rebooting.
            _deviceList.MakeDevicesOffline(args.RenvetecDevice.IPAddress);
        }
    }
}
