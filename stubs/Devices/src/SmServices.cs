// Device stand-in for the test LAN: the System Manager. Its DeviceRegistry (registry pages of the
// site's devices with their attributes, keys, system config, alive/byebye), the locator's
// GetLocation and the plain-text key registration on TCP port 60000, with the element and
// argument names the program's SystemManager, SysCfg, SmAttributes and DeviceRegistration use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Devices
{
	/// <summary>
	/// One registry entry; State is the number the program reads as its DeviceState
	/// (1 Synced, 2 Online, 3 Offline, 4 NotSynced).
	/// </summary>
	public class Entry
	{
		public string Udn, Type;
		public int State = 1;
		public readonly Dictionary<string, string> Attrs = new Dictionary<string, string>();
	}

	public class SmState
	{
		public const int KeyPort = 60000;
		public readonly object Lock = new object();
		public int Sequence = 1;
		public int QueryCount;
		public readonly List<Entry> Entries = new List<Entry>();
		public readonly Dictionary<string, bool> Keys = new Dictionary<string, bool>();
		public readonly Dictionary<string, string> SysCfg = new Dictionary<string, string>();
		public readonly Dictionary<string, List<XElement>> Queries = new Dictionary<string, List<XElement>>();
		public RSAParameters LocatorKey = NewKey(), ServerKey = NewKey();

		private static RSAParameters NewKey()
		{
			// A new 512-bit key pair is made for each SmState, and only its public modulus and
			// exponent are kept. GetLocation and the key-registration reply send these as Base64.
			using (var rsa = new RSACryptoServiceProvider(512))
				return rsa.ExportParameters(false);
		}

		/// <summary>
		/// The SM knows every device of the site, synced, with the attributes it keeps of each.
		/// </summary>
		public static SmState Create(Unit sm)
		{
			var state = new SmState();
			state.SysCfg["SYS_CFG_TzInfo"] = "0,60,0";
			state.SysCfg["SYS_CFG_SiteName"] = "Test LAN";
			foreach (var unit in sm.Site.Units)
				state.Enter(unit);
			return state;
		}

		/// <summary>
		/// Registers a unit's devices with the attributes the SM keeps of each.
		/// </summary>
		public void Enter(Unit unit)
		{
			Keys[unit.Udn] = true;
			var recorder = unit.IsCamera ? unit.Site.Find(unit.Recorder) : null;
			var cameraNumber = unit.Site.Units.Where(u => u.IsCamera).ToList().IndexOf(unit) + 1;
			foreach (var node in unit.Root.All())
			{
				var entry = new Entry { Udn = node.Udn, Type = node.Type };
				// As the program gives it (DeviceAlive): the URL without the default port.
				entry.Attrs["SYS_UpnpDevDescUrl"] = new Uri(unit.DescriptionUrl).ToString();
				entry.Attrs["SYS_UpnpDeviceType"] = node.Type;
				entry.Attrs["SYS_UpnpFriendlyName"] = node.Name;
				entry.Attrs["friendlyName"] = node.Name;
				entry.Attrs["SYS_UpnpModelName"] = unit.Model;
				entry.Attrs["SYS_UpnpModelNumber"] = unit.Model;
				entry.Attrs["SYS_UpnpModelDesc"] = unit.Model + " (" + unit.Kind + ")";
				entry.Attrs["SYS_UpnpDranetiaDeviceUdn"] = unit.Node("dranetia").Udn;
				if (node.Parent != null)
					entry.Attrs["SYS_UpnpParentDeviceUdn"] = node.Parent.Udn;
				if (unit.Location.Length > 0)
					entry.Attrs["SYS_PERM_Location"] = unit.Location;
				if (unit.Group.Length > 0)
					entry.Attrs["SYS_PERM_Group"] = unit.Group;
				if (node.Key == "camera")
				{
					entry.Attrs["CameraNumber"] = cameraNumber.ToString();
					if (recorder != null)
						entry.Attrs["SYS_NvrAssoc"] = recorder.Node("nvr").Udn;
				}
				Entries.Add(entry);
			}
		}

		public Entry Find(string udn)
		{
			var entry = Entries.FirstOrDefault(e => e.Udn == udn);
			if (entry == null)
				throw new SoapFault(720, "No such device: " + udn);
			return entry;
		}

		/// <summary>
		/// The entry and those below it (through SYS_UpnpParentDeviceUdn) when recurse is set.
		/// </summary>
		public IEnumerable<Entry> Tree(Entry entry, bool recurse)
		{
			yield return entry;
			if (!recurse)
				yield break;
			foreach (var child in Entries.Where(e => e.Attrs.ContainsKey("SYS_UpnpParentDeviceUdn") && e.Attrs["SYS_UpnpParentDeviceUdn"] == entry.Udn).ToList())
				foreach (var below in Tree(child, true))
					yield return below;
		}
	}

	public static class SmServices
	{
		private const int PageSize = 25;

		public static readonly Dictionary<string, SoapAction[]> Actions = new Dictionary<string, SoapAction[]>
		{
			{
				"DeviceRegistry", new[]
				{
					new SoapAction("GetPage", "devQuery pageReq", "page seqNum", c => Sm(c, sm =>
					{
						c.Out["page"] = Page(sm, c["pageReq"], () => DeviceItems(sm, XElement.Parse(c["devQuery"])));
						c.Out["seqNum"] = sm.Sequence.ToString();
					})),
					new SoapAction("GetKeys", "keyQuery pageReq", "page", c => Sm(c, sm => c.Out["page"] = Page(sm, c["pageReq"], () => Keys(sm, XElement.Parse(c["keyQuery"]))))),
					new SoapAction("SetDeviceAttributeValue", "deviceUdn attrName attrValue create", "", c => Change(c, sm => sm.Find(c["deviceUdn"]).Attrs[c["attrName"]] = c["attrValue"])),
					new SoapAction("DeleteDeviceAttribute", "deviceUdn attrName", "", c => Change(c, sm => sm.Find(c["deviceUdn"]).Attrs.Remove(c["attrName"]))),
					new SoapAction("DeleteDevice", "deviceUdn", "", c => Change(c, sm => { sm.Entries.Remove(sm.Find(c["deviceUdn"])); sm.Keys.Remove(c["deviceUdn"]); })),
					new SoapAction("DeviceAlive", "deviceUdn deviceDescUrl timeout recurse synch sync sysCfgQuery pageReq", "", c => Change(c, sm =>
					{
						// A unit of the site that was deleted registers again when it comes alive.
						var unit = c.Unit.Site.Find(c["deviceUdn"]);
						if (unit != null && sm.Entries.All(e => e.Udn != unit.Udn))
							sm.Enter(unit);
						var entry = sm.Find(c["deviceUdn"]);
						foreach (var e in sm.Tree(entry, c["recurse"] == "1"))
						{
							e.State = c["sync"] == "1" ? 1 : 2;
							if (c["deviceDescUrl"].Length > 0)
								e.Attrs["SYS_UpnpDevDescUrl"] = c["deviceDescUrl"];
						}
					})),
					new SoapAction("DeviceByeBye", "deviceUdn", "", c => Change(c, sm =>
					{
						foreach (var e in sm.Tree(sm.Find(c["deviceUdn"]), true))
							e.State = 3;
					})),
					new SoapAction("GetSystemConfig", "sysCfgQuery pageReq", "page", c => Sm(c, sm => c.Out["page"] = Page(sm, c["pageReq"], () => SysCfg(sm, XElement.Parse(c["sysCfgQuery"]))))),
					new SoapAction("SetSystemConfig", "name value", "", c => Change(c, sm => sm.SysCfg[c["name"]] = c["value"]))
				}
			},
			{
				"SystemManagerLocator", new[]
				{
					new SoapAction("GetLocation", "", "key address port", c =>
					{
						var sm = c.Unit.Sm;
						c.Out["key"] = "<key><ebuff>" + Convert.ToBase64String(sm.LocatorKey.Exponent) + "</ebuff><nbuff>" +
						               Convert.ToBase64String(sm.LocatorKey.Modulus) + "</nbuff></key>";
						c.Out["address"] = c.Unit.Address;
						c.Out["port"] = SmState.KeyPort.ToString();
					})
				}
			}
		};

		private static void Sm(Call c, Action<SmState> read)
		{
			lock (c.Unit.Sm.Lock)
				read(c.Unit.Sm);
		}

		private static void Change(Call c, Action<SmState> change)
		{
			lock (c.Unit.Sm.Lock)
			{
				change(c.Unit.Sm);
				c.Unit.Sm.Sequence++;
				Database.Store(c.Unit);
			}
		}

		/// <summary>
		/// A page of a query: the first request runs it, a pageReq (queryId, next) goes on with it.
		/// </summary>
		private static string Page(SmState sm, string pageReq, Func<List<XElement>> run)
		{
			List<XElement> items;
			string queryId;
			var next = 0;
			if (pageReq.Trim().Length > 0)
			{
				var header = XElement.Parse("<r>" + pageReq + "</r>");
				queryId = (string)header.Element("queryId");
				next = (int?)header.Element("next") ?? 0;
				if (queryId == null || !sm.Queries.TryGetValue(queryId, out items))
					throw new SoapFault(703, "Unknown query");
			}
			else
			{
				// Held queries are all dropped at once when more than 200 are kept, so a pageReq
				// naming an older queryId then gets fault 703.
				if (sm.Queries.Count > 200)
					sm.Queries.Clear();
				queryId = "q" + ++sm.QueryCount;
				sm.Queries[queryId] = items = run();
			}
			// For example, with 60 items the first call returns items 0 to 24 with next 25 and
			// total 60. A pageReq with next 50 returns the last 10 items with next 60.
			var end = Math.Min(next + PageSize, items.Count);
			return new XElement("list", items.Skip(next).Take(end - next),
				new XElement("pageResp", new XElement("next", end), new XElement("total", items.Count), new XElement("queryId", queryId)))
				.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// devQuery: flags, udns/udn, types/type, states/state (numbers), attrs/name; an empty list
		/// matches all, and no attribute names with the attributes flag gives every attribute.
		/// </summary>
		private static List<XElement> DeviceItems(SmState sm, XElement query)
		{
			Func<string, string, List<string>> list = (outer, inner) =>
				query.Elements(outer).Elements(inner).Select(e => e.Value).ToList();
			var flags = (int?)query.Element("flags") ?? 0;
			var udns = list("udns", "udn");
			var types = list("types", "type");
			var states = list("states", "state");
			var names = list("attrs", "name");
			return sm.Entries
				.Where(e => (udns.Count == 0 || udns.Contains(e.Udn)) && (types.Count == 0 || types.Contains(e.Type)) &&
				            (states.Count == 0 || states.Contains(e.State.ToString())))
				.Select(e =>
				{
					var attrs = (flags & 16) == 0 ? new KeyValuePair<string, string>[0] : e.Attrs.Where(a => names.Count == 0 || names.Contains(a.Key)).ToArray();
					return new XElement("item", new XElement("udn", e.Udn), new XElement("type", e.Type), new XElement("state", e.State),
						attrs.Length == 0 ? null : new XElement("attrs", attrs.Select(a => new XElement("item", new XElement("name", a.Key), new XElement("value", a.Value)))));
				}).ToList();
		}

		/// <summary>
		/// keyQuery: flags, allKeys (pending keys too), udn.
		/// </summary>
		private static List<XElement> Keys(SmState sm, XElement query)
		{
			var all = (string)query.Element("allKeys") == "1";
			var udn = (string)query.Element("udn");
			return sm.Keys.Where(k => (all || k.Value) && (udn == null || k.Key == udn))
				.Select(k => new XElement("item", new XElement("udn", k.Key), new XElement("accepted", k.Value ? 1 : 0))).ToList();
		}

		/// <summary>
		/// sysCfgQuery: name (a regular expression when regex is 1), caseSensitive.
		/// </summary>
		private static List<XElement> SysCfg(SmState sm, XElement query)
		{
			var name = (string)query.Element("name") ?? string.Empty;
			var regex = (string)query.Element("regex") == "1";
			var comparison = (string)query.Element("caseSensitive") == "0" ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			var options = comparison == StringComparison.Ordinal ? RegexOptions.None : RegexOptions.IgnoreCase;
			return sm.SysCfg.Where(p => name.Length == 0 || (regex ? Regex.IsMatch(p.Key, name, options) : string.Equals(p.Key, name, comparison)))
				.Select(p => new XElement("item", new XElement("name", p.Key), new XElement("value", p.Value))).ToList();
		}

		/// <summary>
		/// Key registration on port 60000: a "[keyRegRequest]" of name=value lines in, the SM's
		/// "[keyRegResponse]" out; the sender's key is then held as accepted.
		/// </summary>
		public static void ListenForKeys(Unit unit)
		{
			var listener = new TcpListener(IPAddress.Parse(unit.Address), SmState.KeyPort);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					var client = listener.AcceptTcpClient();
					ThreadPool.QueueUserWorkItem(_ => Register(unit, client));
				}
			}) { IsBackground = true, Name = "keys " + unit.Address }.Start();
		}

		private static void Register(Unit unit, TcpClient client)
		{
			using (client)
				try
				{
					var stream = client.GetStream();
					stream.ReadTimeout = 10000;
					var reader = new StreamReader(stream, Encoding.UTF8);
					var fields = new Dictionary<string, string>();
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						var at = line.IndexOf('=');
						if (at > 0)
							fields[line.Substring(0, at)] = line.Substring(at + 1);
						if (line.StartsWith("pubKeyNBuff="))
							break;
					}
					string udn;
					if (!fields.TryGetValue("devUdn", out udn) || !fields.ContainsKey("pubKeyNBuff"))
						throw new InvalidDataException("incomplete key registration request");
					var sm = unit.Sm;
					lock (sm.Lock)
					{
						// Only the UDN is kept, and it is marked accepted at once. The key fields
						// in the request are needed to end the read loop and pass the check above,
						// but their values are not stored.
						sm.Keys[udn] = true;
						sm.Sequence++;
					}
					var reply = Encoding.UTF8.GetBytes("[keyRegResponse]\ndmPubKeyEBuff=" + Convert.ToBase64String(sm.ServerKey.Exponent) +
					                                   "\ndmPubKeyNBuff=" + Convert.ToBase64String(sm.ServerKey.Modulus) +
					                                   "\ndmUdn=" + unit.Node("sm").Udn + "\ndmUrl=http://" + unit.Address +
					                                   ":60001/SystemManagerDevice.xml\nsecurityMode=1\n");
					stream.Write(reply, 0, reply.Length);
					Program.Log(unit, "key registered for " + udn + " (" + (fields.ContainsKey("deviceName") ? fields["deviceName"] : "?") + ")");
				}
				catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is SocketException)
				{
					Program.Log(unit, "key registration failed: " + ex.Message);
				}
		}
	}
}
