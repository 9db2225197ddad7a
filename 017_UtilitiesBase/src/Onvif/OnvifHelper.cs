using System;
using System.Linq;
using System.Net;
using Renvetec.Core;
using Renvetec.Onvif.DeviceManagement;

namespace Renvetec.Onvif
{
	/// <summary>
	/// Reaches a device's ONVIF device service and changes its IPv4 settings.
	/// </summary>
	public static class OnvifHelper
	{
		/// <summary>
		/// The device service sits at the path the ONVIF core specification fixes.
		/// </summary>
		public static DeviceClient GetDeviceClient(IPAddress address, string username, string password)
		{
			ArgHelper.AssertNotNull(address, "address");
			var uri = new UriBuilder("http", address.ToString()) { Path = "/onvif/device_service" }.Uri;
			return new DeviceClient(uri, username, password);
		}

		/// <summary>
		/// Sets the default gateway first, while the device still answers at its old address,
		/// then the fixed address of its first interface; reboots it when it asks for that. A null
		/// gateway (or 0.0.0.0) leaves the gateway as it is.
		/// </summary>
		public static void ChangeAddress(this DeviceClient client, IPAddress address, IPAddress subnetMask, IPAddress defaultGateway)
		{
			ArgHelper.AssertNotNull(address, "address");
			ArgHelper.AssertNotNull(subnetMask, "subnetMask");

			var token = FirstInterface(client);
			if (defaultGateway != null && !defaultGateway.Equals(IPAddress.Any))
				client.SetNetworkDefaultGateway(defaultGateway);
			if (client.SetNetworkInterfaces(token, address, PrefixLength(subnetMask)))
				client.SystemReboot();
		}

		/// <summary>
		/// Switches the first interface to DHCP. The device is rebooted when it asks for that, or
		/// always when reboot is true.
		/// </summary>
		public static void MakeDhcp(this DeviceClient client, bool reboot)
		{
			var rebootNeeded = client.SetNetworkInterfaces(FirstInterface(client), null, 0);
			if (rebootNeeded || reboot)
				client.SystemReboot();
		}

		private static string FirstInterface(DeviceClient client)
		{
			var token = client.GetNetworkInterfaces().FirstOrDefault(t => !string.IsNullOrEmpty(t));
			if (token == null)
				throw new InvalidOperationException("The device reports no network interface.");
			return token;
		}

		/// <summary>
		/// The number of set bits of the mask: 255.255.255.0 gives 24.
		/// </summary>
		private static int PrefixLength(IPAddress subnetMask)
		{
			return subnetMask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
		}
	}
}
