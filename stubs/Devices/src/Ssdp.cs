// Device stand-in for the test LAN: SSDP for every unit. It answers M-SEARCH (ssdp:all,
// upnp:rootdevice, a UDN, a device or service type) sent to 239.255.255.250 on port 1900 or 2901
// with a unicast reply from the unit's address, and announces each root (alive now and every few
// seconds, byebye when a unit stops or restarts) on both ports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Devices
{
	public class Ssdp
	{
		private static readonly IPAddress Group = IPAddress.Parse("239.255.255.250");
		private static readonly int[] Ports = { 1900, 2901 };
		private const string Server = "Linux/5 UPnP/1.0 TestLanStandIn/1.0";

		private readonly Site _site;
		private readonly Dictionary<Unit, UdpClient> _senders = new Dictionary<Unit, UdpClient>();

		public Ssdp(Site site)
		{
			_site = site;
			foreach (var unit in site.Units)
			{
				var address = IPAddress.Parse(unit.Address);
				var sender = new UdpClient(new IPEndPoint(address, 0));
				sender.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
				sender.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
				_senders[unit] = sender;
			}
			foreach (var port in Ports)
			{
				var listener = new UdpClient();
				listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				listener.Client.Bind(new IPEndPoint(IPAddress.Any, port));
				// All units share one interface; joining it again for another address is refused.
				foreach (var address in site.Units.Select(u => u.Address).Distinct())
					try
					{
						listener.JoinMulticastGroup(Group, IPAddress.Parse(address));
					}
					catch (SocketException)
					{
					}
				new Thread(() => Receive(listener)) { IsBackground = true, Name = "ssdp " + port }.Start();
			}
			new Thread(Announce) { IsBackground = true, Name = "ssdp alive" }.Start();
		}

		/// <summary>
		/// Announces the unit's root on both ports: its device type first, then upnp:rootdevice
		/// and its UDN. A listener takes one announcement a location in ten seconds, and the
		/// program's listeners on 2901 want the root's type (Basic:1); they read on two threads,
		/// so the type goes a moment ahead of the rest.
		/// </summary>
		public void Notify(Unit unit, bool alive)
		{
			var location = unit.DescriptionUrl;
			var targets = Targets(unit);
			foreach (var target in new[] { targets[2], targets[0], targets[1] })
			{
				if (target.Key == targets[0].Key)
					Thread.Sleep(100);
				foreach (var port in Ports)
				{
					var message = "NOTIFY * HTTP/1.1\r\nHOST: " + Group + ":" + port + "\r\n" +
					              (alive ? "CACHE-CONTROL: max-age=1800\r\nLOCATION: " + location + "\r\n" : string.Empty) +
					              "NT: " + target.Key + "\r\nNTS: " + (alive ? "ssdp:alive" : "ssdp:byebye") + "\r\nSERVER: " + Server +
					              "\r\nUSN: " + target.Value + "\r\n\r\n";
					Send(unit, message, new IPEndPoint(Group, port));
				}
			}
		}

		private void Announce()
		{
			while (true)
			{
				Thread.Sleep(TimeSpan.FromSeconds(Math.Max(1, _site.AnnounceSeconds)));
				foreach (var unit in _site.Units.Where(u => u.Online))
					Notify(unit, true);
			}
		}

		private void Send(Unit unit, string message, IPEndPoint to)
		{
			var bytes = Encoding.ASCII.GetBytes(message);
			try
			{
				_senders[unit].Send(bytes, bytes.Length, to);
			}
			catch (SocketException ex)
			{
				Program.Log(unit, "ssdp send to " + to + " failed: " + ex.Message);
			}
		}

		private void Receive(UdpClient listener)
		{
			while (true)
			{
				var from = new IPEndPoint(IPAddress.Any, 0);
				string text;
				try
				{
					text = Encoding.ASCII.GetString(listener.Receive(ref from));
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				catch (SocketException)
				{
					continue;
				}
				var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
				if (!lines[0].StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase))
					continue;
				var st = lines.Where(l => l.StartsWith("ST:", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(3).Trim()).FirstOrDefault();
				if (string.IsNullOrEmpty(st))
					continue;
				Console.WriteLine("{0:HH:mm:ss} ssdp M-SEARCH {1} from {2}", DateTime.Now, st, from);
				foreach (var unit in _site.Units.Where(u => u.Online))
					foreach (var target in Targets(unit).Where(t => st == "ssdp:all" || t.Key == st))
						Send(unit, "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nDATE: " + DateTime.UtcNow.ToString("r") + "\r\nEXT:\r\nLOCATION: " +
						           unit.DescriptionUrl + "\r\nSERVER: " + Server + "\r\nST: " + target.Key + "\r\nUSN: " + target.Value + "\r\n\r\n", from);
			}
		}

		/// <summary>
		/// NT/ST and USN of everything the unit's current description holds: upnp:rootdevice,
		/// then per device (the root first) its UDN, its type and its services' types.
		/// </summary>
		private static List<KeyValuePair<string, string>> Targets(Unit unit)
		{
			Func<XContainer, string, IEnumerable<XElement>> children = (e, name) => e.Elements().Where(c => c.Name.LocalName == name);
			Func<XElement, string, string> text = (e, name) => children(e, name).Select(c => c.Value.Trim()).FirstOrDefault();
			var devices = XDocument.Parse(unit.Description()).Descendants().Where(e => e.Name.LocalName == "device").ToList();
			var targets = new List<KeyValuePair<string, string>>();
			Action<string, string> add = (nt, usn) => targets.Add(new KeyValuePair<string, string>(nt, usn));
			add("upnp:rootdevice", text(devices[0], "UDN") + "::upnp:rootdevice");
			foreach (var device in devices)
			{
				var udn = text(device, "UDN");
				add(udn, udn);
				add(text(device, "deviceType"), udn + "::" + text(device, "deviceType"));
				foreach (var service in children(device, "serviceList").SelectMany(l => children(l, "service")))
					add(text(service, "serviceType"), udn + "::" + text(service, "serviceType"));
			}
			return targets;
		}
	}
}
