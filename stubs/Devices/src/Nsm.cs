// Device stand-in for the test LAN: the NSM recorders' REST interface (port 10000, also answered
// on port 80 so that an NSD member reached at its description's host:port answers too) and the
// recordings every recorder reports, made up from the site: each camera has recorded the last
// three hours with a ten-minute gap, up to now while its recording is on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml.Linq;

namespace Devices
{
	public class Clip
	{
		public string SourceId;
		public DateTime Start, End;
		public Unit Storage;
	}

	public static class Recordings
	{
		public static string VideoId(Unit camera)
		{
			return camera.Node("camera").Udn + "/" + Node.ServiceId("VideoOutput");
		}

		public static string AudioId(Unit camera)
		{
			return camera.Node("camera").Udn + "/" + Node.ServiceId("AudioOutput");
		}

		/// <summary>
		/// The storage unit a camera's video goes to: for an NSM one of its members in turn,
		/// otherwise the recorder itself.
		/// </summary>
		public static Unit StorageOf(Unit recorder, Unit camera)
		{
			var members = recorder.Members.Select(udn => recorder.Site.Find(udn)).Where(u => u != null).ToList();
			if (members.Count == 0)
				return recorder;
			// Cameras are split over the members by their place in the recorder's camera list,
			// round-robin. With two members, the first, third and fifth cameras go to the first
			// member and the others to the second.
			return members[recorder.Site.CamerasOf(recorder).IndexOf(camera) % members.Count];
		}

		/// <summary>
		/// The clips a recorder (nvr, nsm) or storage unit (nsd) holds.
		/// </summary>
		public static List<Clip> Clips(Unit unit)
		{
			var recorders = unit.Kind == "nsd" ? unit.Site.Units.Where(u => u.Members.Contains(unit.Udn)) : new[] { unit };
			var now = DateTime.UtcNow;
			// Now is cut to the whole minute, so every clip edge falls on a whole minute, and the
			// clips come from the clock, not from anything stored. At 12:34:56 UTC the clips run
			// 09:34 to 10:34 and 10:44 to 12:34. The second clip ends at 11:34 instead when the
			// NSM's record attribute for that stream is not "1".
			now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
			var clips = new List<Clip>();
			foreach (var recorder in recorders)
				foreach (var camera in recorder.Site.CamerasOf(recorder))
				{
					var storage = StorageOf(recorder, camera);
					if (unit.Kind == "nsd" && storage != unit)
						continue;
					var id = VideoId(camera);
					var live = recorder.Kind != "nsm" || Attribute(recorder, id, "record") == "1";
					clips.Add(new Clip { SourceId = id, Start = now.AddHours(-3), End = now.AddHours(-2), Storage = storage });
					clips.Add(new Clip { SourceId = id, Start = now.AddHours(-2).AddMinutes(10), End = live ? now : now.AddHours(-1), Storage = storage });
				}
			return clips;
		}

		private static string Attribute(Unit nsm, string id, string name)
		{
			lock (nsm.Lock)
			{
				Dictionary<string, string> attributes;
				string value;
				return nsm.RestDevices.TryGetValue(id, out attributes) && attributes.TryGetValue(name, out value) ? value : null;
			}
		}
	}

	public static class Rest
	{
		/// <summary>
		/// What an NSM knows at start: its members, the cameras it records (with their audio),
		/// its defaults and its link to the SM ("webconfig").
		/// </summary>
		public static void Seed(Unit nsm)
		{
			var site = nsm.Site;
			var sm = site.SystemManager;
			nsm.RestDevices["webconfig"] = new Dictionary<string, string> { { "sm_address", sm == null ? string.Empty : sm.Address }, { "sequence", "0" } };
			nsm.RestDevices["default"] = new Dictionary<string, string> { { "networkMode", "unicast" }, { "multicast", "0" } };
			foreach (var member in nsm.Members.Select(site.Find).Where(u => u != null))
				nsm.RestDevices[member.Node("nsd").Udn] = Describe(member, "NSD");
			foreach (var camera in site.CamerasOf(nsm))
			{
				var storage = Recordings.StorageOf(nsm, camera);
				var video = Describe(camera, "Camera");
				video["record"] = "1";
				video["guimode"] = "1";
				video["curNSD"] = (storage.Node("nsd") ?? storage.Root).Udn + "@" + storage.Address;
				nsm.RestDevices[Recordings.VideoId(camera)] = video;
				nsm.RestDevices[Recordings.AudioId(camera)] = Describe(camera, "Microphone");
			}
		}

		private static Dictionary<string, string> Describe(Unit unit, string type)
		{
			return new Dictionary<string, string>
			{
				{ "type", type }, { "friendly-name", unit.Name }, { "location", unit.DescriptionUrl }, { "ip", unit.Address }, { "version", unit.Version }
			};
		}

		/// <summary>
		/// GET/PUT/DELETE /devices[/{id}[/attributes/{name}]] and GET /contents.
		/// </summary>
		public static string Answer(Unit unit, HttpListenerRequest request, string body, ref int status)
		{
			var raw = request.RawUrl;
			var at = raw.IndexOf('?');
			var query = at < 0 ? string.Empty : raw.Substring(at + 1);
			var parts = (at < 0 ? raw : raw.Substring(0, at)).Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
			var method = request.HttpMethod;
			if (parts[0] == "contents")
				return Contents(unit, Parse(query));

			lock (unit.Lock)
			{
				var sm = unit.Site.SystemManager;
				if (unit.RestDevices.ContainsKey("webconfig") && sm != null && sm.Sm != null)
					unit.RestDevices["webconfig"]["sequence"] = sm.Sm.Sequence.ToString();

				// A device goes with its streams ("udn/serviceId"): the program deletes a camera by its UDN.
				if (parts.Length == 2 && method == "DELETE")
				{
					var ids = unit.RestDevices.Keys.Where(id => id == parts[1] || id.StartsWith(parts[1] + "/")).ToList();
					ids.ForEach(id => unit.RestDevices.Remove(id));
					status = ids.Count == 0 ? 404 : 200;
					return ids.Count == 0 ? "<error>no such device</error>" : string.Empty;
				}
				Dictionary<string, string> attributes = null;
				if (parts.Length > 1 && !unit.RestDevices.TryGetValue(parts[1], out attributes) && method != "PUT")
				{
					status = 404;
					return "<error>no such device</error>";
				}
				if (parts.Length == 1)
				{
					var filter = Parse(query);
					return DevicesXml(unit.RestDevices.Where(d => (!filter.ContainsKey("type") || Get(d.Value, "type") == filter["type"]) &&
					                                              (!filter.ContainsKey("id") || d.Key == filter["id"])));
				}
				if (parts.Length == 2)
				{
					if (method == "PUT")
						unit.RestDevices[parts[1]] = XDocument.Parse(body).Descendants("attribute")
							.GroupBy(a => (string)a.Attribute("name")).ToDictionary(g => g.Key, g => g.First().Value);
					else
						return DevicesXml(unit.RestDevices.Where(d => d.Key == parts[1]));
					return string.Empty;
				}
				if (parts.Length != 4 || parts[2] != "attributes")
				{
					status = 404;
					return "<error>unknown path</error>";
				}
				if (attributes == null)
					unit.RestDevices[parts[1]] = attributes = new Dictionary<string, string>();
				var name = parts[3];
				if (method == "PUT")
					attributes[name] = XDocument.Parse(body).Root.Value;
				else if (method == "DELETE")
					attributes.Remove(name);
				else if (attributes.ContainsKey(name))
					return "<attribute name=\"" + SecurityElement.Escape(name) + "\">" + SecurityElement.Escape(attributes[name]) + "</attribute>";
				else
				{
					status = 404;
					return "<error>no such attribute</error>";
				}
				return string.Empty;
			}
		}

		private static string Get(Dictionary<string, string> attributes, string name)
		{
			string value;
			return attributes.TryGetValue(name, out value) ? value : null;
		}

		private static Dictionary<string, string> Parse(string query)
		{
			return query.Split('&').Where(p => p.Length > 0).Select(p => p.Split(new[] { '=' }, 2))
				.GroupBy(p => Uri.UnescapeDataString(p[0])).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().Length > 1 ? g.First()[1] : string.Empty));
		}

		private static string DevicesXml(IEnumerable<KeyValuePair<string, Dictionary<string, string>>> devices)
		{
			return new XElement("devices", devices.Select(d => new XElement("device", new XAttribute("id", d.Key),
				new XElement("attributes", d.Value.Select(a => new XElement("attribute", new XAttribute("name", a.Key), a.Value)))))).ToString();
		}

		/// <summary>
		/// The clips held here, narrowed by sourceId and by startTime/endTime; times are epoch
		/// milliseconds, both asked and answered.
		/// </summary>
		private static string Contents(Unit unit, Dictionary<string, string> filter)
		{
			Func<string, DateTime?> time = name =>
			{
				long value;
				if (!filter.ContainsKey(name) || !long.TryParse(filter[name], out value))
					return null;
				return Epoch.AddMilliseconds(value);
			};
			var start = time("startTime");
			var end = time("endTime");
			var clips = Recordings.Clips(unit).Where(c => (!filter.ContainsKey("sourceId") || c.SourceId == filter["sourceId"]) &&
			                                             (start == null || c.End >= start) && (end == null || c.Start <= end));
			return new XElement("contents", clips.Select((c, i) => new XElement("content",
				new XElement("sourceId", c.SourceId), new XElement("type", "video"),
				new XElement("startTime", (long)(c.Start - Epoch).TotalMilliseconds), new XElement("endTime", (long)(c.End - Epoch).TotalMilliseconds),
				new XElement("eventType", "AllRecord"), new XElement("priority", 1), new XElement("locked", 0),
				new XElement("location", "http://" + c.Storage.Address + ":10000/clips/" + (i + 1))))).ToString();
		}

		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
	}
}
