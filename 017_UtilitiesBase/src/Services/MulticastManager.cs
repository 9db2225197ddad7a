using System.Net;
using System.Net.Sockets;
using Renvetec.Core;
using Renvetec.Net;

namespace UtilitiesBase
{
	/// <summary>
	/// Tells the network that this computer no longer wants a multicast group, so switches and
	/// routers stop sending a stream nobody here listens to.
	/// </summary>
	public class MulticastManager
	{
		private readonly INetworkInfo _networkInfo;

		public MulticastManager(INetworkInfo networkInfo)
		{
			_networkInfo = networkInfo;
		}

		/// <summary>
		/// Joins and leaves the IPv4 group on every local IPv4 address: the leave sends the IGMP
		/// leave message for that interface. Addresses that are not IPv4 multicast are ignored.
		/// </summary>
		public void Drop(IPAddress group)
		{
			ArgHelper.AssertNotNull(group, "group");
			if (group.AddressFamily != AddressFamily.InterNetwork || (group.GetAddressBytes()[0] & 0xF0) != 0xE0)
				return;

			foreach (var local in _networkInfo.AddressList)
			{
				if (local.AddressFamily != AddressFamily.InterNetwork)
					continue;

				try
				{
					using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
					{
						var membership = new MulticastOption(group, local);
						socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, membership);
						socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, membership);
					}
				}
				catch (SocketException ex)
				{
					ErrorLog.WriteEntry(string.Format("Unable to drop multicast group {0} on {1}.", group, local), ex);
				}
			}
		}
	}
}
