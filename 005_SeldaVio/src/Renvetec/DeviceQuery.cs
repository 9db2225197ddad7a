/*
 * Builds the devQuery argument of a DeviceRegistry search from four criteria lists and a flags
 * value. A query starts empty or from one factory method, is adjusted through Flags,
 * SetDeviceStates and the attribute methods, then turned into XML by ToXml.
 */
using System.Collections.Generic;
using System.Text;
using static Renvetec.Core.Xml;

namespace SeldaVio.Renvetec
{
	/// <summary>
	/// A DeviceRegistry search: the devices it matches (by UDN, type and state, the state as its
	/// number; an empty list matches all) and what is returned of each (Flags, and the attributes
	/// named).
	/// Sent as the "devQuery" argument of GetPage:
	/// &lt;devQuery&gt;&lt;flags/&gt;&lt;udns&gt;&lt;udn/&gt;&lt;/udns&gt;&lt;types&gt;&lt;type/&gt;&lt;/types&gt;&lt;states&gt;&lt;state/&gt;&lt;/states&gt;&lt;attrs&gt;&lt;name/&gt;&lt;/attrs&gt;&lt;/devQuery&gt;
	/// </summary>
	public class DeviceQuery
	{
		private readonly List<string> _udns = new List<string>();
		private readonly List<string> _types = new List<string>();
		private readonly List<DeviceState> _states = new List<DeviceState>();
		private readonly List<string> _attributes = new List<string>();

		public DeviceQuery()
		{
			// Unless a caller changes Flags, type, state and attributes are returned; ToXml writes
			// the combined flags as one integer.
			Flags = GetDevicesFlags.Type | GetDevicesFlags.State | GetDevicesFlags.Attributes;
		}

		public static DeviceQuery CreateDeviceStateSearch(params DeviceState[] states)
		{
			var query = new DeviceQuery();
			query.SetDeviceStates(states);
			return query;
		}

		public static DeviceQuery CreateDeviceTypeSearch(params string[] deviceTypes)
		{
			var query = new DeviceQuery();
			query._types.AddRange(deviceTypes);
			return query;
		}

		public static DeviceQuery CreateUDNSearch(params string[] udns)
		{
			var query = new DeviceQuery();
			query._udns.AddRange(udns);
			return query;
		}

		public GetDevicesFlags Flags { get; set; }

		public void SetDeviceStates(params DeviceState[] states)
		{
			// Replaces rather than adds, so calling it twice keeps only the second set of states.
			_states.Clear();
			_states.AddRange(states);
		}

		public void ClearDeviceAttributes()
		{
			_attributes.Clear();
		}

		public void AddDeviceAttribute(string name)
		{
			// Duplicates are skipped, so each attribute name is requested once.
			if (!_attributes.Contains(name))
				_attributes.Add(name);
		}

		public string ToXml()
		{
			var xml = new StringBuilder("<devQuery>");
			xml.Append("<flags>").Append((int) Flags).Append("</flags>");
			AppendList(xml, "udns", "udn", _udns);
			AppendList(xml, "types", "type", _types);
			// States are sent as their enum numbers, not their names.
			AppendList(xml, "states", "state", _states.ConvertAll(state => ((int) state).ToString()));
			AppendList(xml, "attrs", "name", _attributes);
			return xml.Append("</devQuery>").ToString();
		}

		private static void AppendList(StringBuilder xml, string list, string item, List<string> values)
		{
			// An empty list writes no element at all: a query holding only one UDN gives flags
			// followed by a single udns list with one udn item.
			if (values.Count == 0)
				return;

			xml.Append('<').Append(list).Append('>');
			foreach (var value in values)
				xml.Append('<').Append(item).Append('>').Append(value.XmlEncode()).Append("</").Append(item).Append('>');
			xml.Append("</").Append(list).Append('>');
		}
	}
}
