/*
 * Resets each selected device to DHCP addressing after the user confirms. ShouldPerformAction runs
 * first: it applies the base check and, if needed, asks once for credentials. RealPerformAction
 * then passes the devices to MainWindow.StartUpdate, which calls MakeDhcp for each one.
 * Standards-based devices are reset through an ONVIF client using the stored Username and
 * Password. Other devices are reset over a root SSH shell, where a DHCP template is written into
 * the network configuration file and the device is rebooted. Each device that is reset is marked
 * offline in the device list.
 */
using System.Linq;
using System.Net;
using System.Windows.Forms;

using Renvetec.Onvif;
using Renvetec.Onvif.DeviceManagement;
using SeldaVio;
using Tamir.SharpSsh;

namespace UtilitiesBase.DeviceActions
{
    [Renvetec.Core.UsedImplicitly]
    public class ResetToDhcpAction : DeviceMacro
    {
        /// <summary>
        /// Opens the root shells used for devices that are not standards-based.
        /// </summary>
        private readonly SSH _ssh;
        /// <summary>
        /// Told to mark a device offline once its reset has been sent.
        /// </summary>
        private readonly IDeviceList _deviceList;

        public ResetToDhcpAction(IUpdateAgent updateAgent, SSH ssh, IDeviceList deviceList)
            : base(updateAgent)
        {
            _ssh = ssh;
            _deviceList = deviceList;
        }

        public override bool RequiresConfirmation
        {
            get { return true; }
        }

        public override string Name
        {
            get { return "Reset to DHCP"; }
        }

        /// <summary>
        /// Set by ShouldPerformAction and read by MakeDhcp; keeps its previous value when no
        /// standards-based device is selected.
        /// </summary>
        public string Username { get; set; }

        public string Password { get; set; }

        protected override bool ShouldPerformAction(SeldaVio.Renvetec.DevicePair[] devices)
        {
            if (!base.ShouldPerformAction(devices))
                return false;

            // Credentials are requested when any selected device is standards-based, and the
            // entered pair is then used for every standards-based device in the selection.
            if (devices.Any(d => RenvetecCommon.IsSarixOnvif(d.RenvetecDevice)))
            {
                var dlg = new UserPassDialog
                          {
                              GroupName = Name,
                          };
                // Cancelling the dialog aborts the action for every selected device, not only the
                // standards-based ones.
                if (dlg.ShowDialog(MainWindow) != DialogResult.OK)
                    return false;

                Username = dlg.User;
                Password = dlg.Password;
            }

            return true;
        }

        protected override void RealPerformAction(SeldaVio.Renvetec.DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Resetting selected devices to DHCP...";
            // The credentials must already be stored before this runs, because MakeDhcp reads them
            // for each device.
            MainWindow.StartUpdate(SeldaVio.Renvetec.DevicePair.GetRenvetecDevices(devices), MakeDhcp);
        }

        private void MakeDhcp(UpdateArgs args)
        {
            var ip = args.RenvetecDevice.IPAddress;

            if (RenvetecCommon.IsSarixOnvif(args.RenvetecDevice))
            {
                var client = OnvifHelper.GetDeviceClient(ip, Username, Password);
                client.MakeDhcp(false);
                _deviceList.MakeDevicesOffline(ip);
            }
            else
            {
                SshShell shell = null;
                try
                {
                    shell = _ssh.CreateShell(ip, "root");
                    // A failed connection logs an error for this device only and skips it; the
                    // finally block still runs.
                    if (!shell.Connected)
                    {
                        UpdateAgent.LogError(args.RenvetecDevice, "Unable to establish connection with the device.");
                        return;
                    }

                    SSH.LogMessage(shell, "-t \"Dranetia Utilities\"", "Resetting the device to use DHCP");
                    string ifcfgContent;
                    // ifcfg-eth0 is checked before /etc/network/interfaces, and only the first
                    // file found is overwritten before the reboot.
                    if (SSH.FileExists(shell, "/etc/sysconfig/network-scripts/ifcfg-eth0"))
                    {
                        ifcfgContent = Resources.GetIfcfgDhcpTemplate();
                        SSH.WriteFile(shell, "/etc/sysconfig/network-scripts/ifcfg-eth0", ifcfgContent);
                        SSH.SendCommand(shell, "shutdown -rf now");
                    }
                    else if (SSH.FileExists(shell, "/etc/network/interfaces"))
                    {
                        ifcfgContent = Resources.GetInterfacesDhcpTemplate();
                        SSH.WriteFile(shell, "/etc/network/interfaces", ifcfgContent);
                        SSH.SendCommand(shell, "shutdown -rf now");
                    }
                    else
                    {
                        // Neither file was found, so the device is not rebooted and stays online
                        // in the list.
                        SSH.LogMessage(shell, "-t \"Dranetia Utilities\"", "Failed to reset to DHCP");
                        UpdateAgent.LogError(args.RenvetecDevice, "Unable to find interface configuration file.");
                        return;
                    }

                    _deviceList.MakeDevicesOffline(ip);
                }
                finally
                {
                    // The shell is disposed only if it is still connected.
                    if (shell != null && shell.Connected)
                        shell.Dispose();
                }
            }
        }
    }
}
