/*
 * Lets a user give exactly one selected device a new IP address, subnet mask and gateway.
 * ShouldPerformAction asks for credentials when the first device is Sarix ONVIF. PerformAction
 * shows the address dialog, warns if another listed device already has the chosen address, and
 * then defers to base.PerformAction. RealPerformAction starts the update with ChangeAddress as its
 * callback. ChangeAddress either calls the ONVIF client or, over SSH as root, rewrites whichever
 * interface config file exists and reboots the device. On success the device record takes the new
 * address and devices at the old address are marked offline.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using Renvetec.Core;
using Renvetec.Onvif;
using Renvetec.Onvif.DeviceManagement;
using SeldaVio;
using Tamir.SharpSsh;

namespace UtilitiesBase.DeviceActions
{
   using Renvetec = SeldaVio.Renvetec;

   [UsedImplicitly]
   public class ChangeIpAction : DeviceMacro
   {
      private readonly SSH _ssh;
      /// <summary>
      /// Used both to detect address clashes and to mark devices at the old address offline.
      /// </summary>
      private readonly IDeviceList _deviceList;
      private readonly Renvetec.ISmRegistrationInfo _smRegistrationInfo;

      public ChangeIpAction(IUpdateAgent updateAgent, SSH ssh, IDeviceList deviceList, Renvetec.ISmRegistrationInfo smRegistrationInfo)
       : base(updateAgent)
      {
         _ssh = ssh;
         _deviceList = deviceList;
         _smRegistrationInfo = smRegistrationInfo;
      }

      /// <summary>
      /// One dialog owned by the main window is reused, so RealPerformAction reads the same values
      /// that PerformAction collected.
      /// </summary>
      public ChangeAddress ChangeAddressDialog
      {
         get
         {
            var form = MainWindow.GetOwnedForm(typeof (ChangeAddress)) as ChangeAddress;
            if (form == null)
            {
               form = new ChangeAddress();
               MainWindow.AddOwnedForm(form);
            }
            return form;
         }
      }

      public override bool RequiresConfirmation
      {
         get { return true; }
      }

      public override string Name
      {
         get { return "Change IP Address..."; }
      }
      /// <summary>
      /// Set only for Sarix ONVIF devices, and read later by ChangeAddress, so they must be filled
      /// before the update runs.
      /// </summary>
      public string Username { get; set; }

      public string Password { get; set; }

      protected override bool ShouldPerformAction(Renvetec.DevicePair[] devices)
      {
         if (!base.ShouldPerformAction(devices))
            return false;

         // Only the first device decides whether credentials are requested.
         if (devices.FirstOrDefault().RenvetecDevice.IsSarixOnvif())
         {
            var userPassDialog = new UserPassDialog() { GroupName = Name };
            // Cancelling the credential prompt aborts the whole action.
            if (userPassDialog.ShowDialog(MainWindow) != DialogResult.OK)
               return false;

            Username = userPassDialog.User;
            Password = userPassDialog.Password;
         }
        
         return true;
      }

      public override void PerformAction(Renvetec.DevicePair[] devices)
      {
         if (devices != null && devices.Length == 1)
         {
            ChangeAddressDialog.DefaultGateway = IPAddress.Any;
            ChangeAddressDialog.IPAddress = devices[0].RenvetecDevice.IPAddress;
            ChangeAddressDialog.SubnetAddress = IPAddress.Parse("255.255.255.0");
            var dr = ChangeAddressDialog.ShowDialog(MainWindow);
            if (dr != DialogResult.OK)
               return;

            // A non-null result means some listed device already has the entered address. The user
            // may still go ahead.
            Renvetec.RenvetecDevice address = _deviceList.GetDevice(ChangeAddressDialog.IPAddress);
            if (address != null)
            {
               if (!MainWindow.Confirm(string.Format("The device '{0}' is already using the IP Address '{1}'. Would you like to proceed anyway?", _smRegistrationInfo.GetFriendlyName(address), address.IPAddress), "Are you sure?"))
                  return;
            }
            base.PerformAction(devices);
         }
         else if (devices == null || devices.Length == 0)
         {
            ShowNoDevicesMessage();
         }
         else
         {
            MainWindow.ShowInfo("You may only assign IP Addresses to one device at a time.", "Too many selected");
         }

      }

      protected override void RealPerformAction(Renvetec.DevicePair[] devices)
      {
         MainWindow.UpdateDialog.Message = "Changing the IP Address of the specified device...";
         // The three addresses are passed in the order address, mask, gateway, and ChangeAddress
         // unpacks them by that index.
         MainWindow.StartUpdate(Renvetec.DevicePair.GetRenvetecDevices(devices), ChangeAddress,
                                new[] { ChangeAddressDialog.IPAddress, ChangeAddressDialog.SubnetAddress, ChangeAddressDialog.DefaultGateway });
      }

      public override bool CanPerform(Renvetec.DevicePair[] devices)
      {
         return devices != null && devices.Length == 1;
      }

      private void ChangeAddress(UpdateArgs args)
      {
         var data = (IPAddress[])args.Data;
         IPAddress ipAddress = data[0];
         IPAddress subnetMask = data[1];
         IPAddress defaultGateway = data[2];

         // Network and broadcast fill template slots {2} and {4}. The address, mask and gateway
         // fill {0}, {1} and {3}.
         IPAddress network = Utilities.GetNetworkAddress(ipAddress, subnetMask);
         IPAddress broadcast = Utilities.GetBroadcastAddress(ipAddress, subnetMask);

         SshShell ssh = null;
         try
         {
            // The current address is kept to connect to the device and later to mark old entries
            // offline.
            IPAddress temp = args.RenvetecDevice.IPAddress;

            if (args.RenvetecDevice.IsSarixOnvif())
            {
               try
               {
               var client = OnvifHelper.GetDeviceClient(temp, Username, Password);
               client.ChangeAddress(ipAddress, subnetMask, defaultGateway);
               }
               catch (WebException ex)
               {
                  // A 400 protocol error is logged with a clock-sync hint. Every WebException is
                  // still rethrown.
                  if (ex.Status == WebExceptionStatus.ProtocolError)
                  {
                     var response = ex.Response as HttpWebResponse;
                     if(response != null && response.StatusCode == HttpStatusCode.BadRequest)
                     {
                        UpdateAgent.LogError(args.RenvetecDevice, ex, "Please ensure that your time on this device is in sync with your workstation.");
                     }
                  }
                  throw;
               }
            }
            else
            {
            // Logs in as root. If the shell is not connected, the error is logged and the device
            // record is left unchanged.
            ssh = _ssh.CreateShell(temp, "root");
            if (!ssh.Connected)
            {
               UpdateAgent.LogError(args.RenvetecDevice, "Unable to establish connection with the device.");
               return;
            }

            SSH.LogMessage(ssh, "-t \"Dranetia Utilities\"", "Changing the IP Address to {0} (Subnet: {1}, Gateway: {2})", ipAddress, subnetMask, defaultGateway);

            string contents;
            // The ifcfg-eth0 file is tried first, then /etc/network/interfaces. Writing either
            // file is followed by a forced reboot so the new settings take effect.
            if (SSH.FileExists(ssh, "/etc/sysconfig/network-scripts/ifcfg-eth0"))
            {
               contents = Resources.GetIfcfgStaticTemplate();
               contents = string.Format(contents, ipAddress, subnetMask, network, defaultGateway, broadcast);
               SSH.WriteFile(ssh, "/etc/sysconfig/network-scripts/ifcfg-eth0", contents);
               SSH.SendCommand(ssh, "shutdown -rf now");
            }
            else if (SSH.FileExists(ssh, "/etc/network/interfaces"))
            {
               contents = Resources.GetInterfacesStaticTemplate();
               contents = string.Format(contents, ipAddress, subnetMask, network, defaultGateway, broadcast);
               SSH.WriteFile(ssh, "/etc/network/interfaces", contents);
               SSH.SendCommand(ssh, "shutdown -rf now");
            }
            else
            {
               // With neither file present, the failure is logged both on the device and locally,
               // and the record keeps its old address.
               SSH.LogMessage(ssh, "-t \"Dranetia Utilities\"", "Failed to change the IP Address");
               UpdateAgent.LogError(args.RenvetecDevice, "Unable to find interface configuration file.");
               return;
            }
            }

            // Reached after either the ONVIF or the SSH path succeeds. The address change is
            // bracketed by BeginUpdate/EndUpdate.
            args.RenvetecDevice.BeginUpdate();
            IPAddress oldIp = temp;
            args.RenvetecDevice.IPAddress = ipAddress;
            _deviceList.MakeDevicesOffline(oldIp);
            args.RenvetecDevice.EndUpdate();
         }
         catch (Exception ex)
         {
            // Every exception is logged and then rethrown, so the update runner still sees the
            // failure.
            ErrorLog.WriteEntry(ex);
            throw;
         }
         finally
         {
            // The shell is disposed only if it is still connected.
            if (ssh != null && ssh.Connected)
               ssh.Dispose();
         }
      }
   }
}
