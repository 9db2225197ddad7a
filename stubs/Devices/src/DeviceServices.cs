// Device stand-in for the test LAN: the SOAP services of cameras, encoders and recorders, with
// the argument names the program sends and reads (its RenvetecCommon, UpdateAgent, device actions
// and diagnostics). State stays in the unit, so a value the program sets reads back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using System.Xml.Linq;

namespace Devices
{
	public static class DeviceServices
	{
		private const int PageSize = 10;
		private static readonly ConcurrentDictionary<string, List<string>> Queries = new ConcurrentDictionary<string, List<string>>();
		private static int _queryCount;

		public static readonly Dictionary<string, SoapAction[]> Actions = new Dictionary<string, SoapAction[]>
		{
			{
				"DranetiaConfiguration", new[]
				{
					new SoapAction("GetConfiguration", "", "dranetiaConfig", c => c.Out["dranetiaConfig"] = Locked(c.Unit, () => c.Unit.DranetiaConfig.ToString(SaveOptions.DisableFormatting))),
					new SoapAction("SetConfiguration", "dranetiaConfig", "", c => { var doc = XDocument.Parse(c["dranetiaConfig"]); Locked(c.Unit, () => c.Unit.DranetiaConfig = doc); }),
					new SoapAction("GetVersion", "", "version", c => c.Out["version"] = c.Unit.Version),
					new SoapAction("IsRegistered", "", "isRegistered", c => c.Out["isRegistered"] = c.Unit.Registered ? "1" : "0"),
					new SoapAction("IsSynced", "", "isSynced", c => c.Out["isSynced"] = Config(c.Unit, "isSynced") == "1" ? "1" : "0"),
					new SoapAction("ResetSecurity", "", "", c => c.Unit.Registered = false),
					new SoapAction("ResetSynced", "", "", c => SetConfig(c.Unit, "isSynced", "0")),
					new SoapAction("Restart", "", "", c => Program.Restart(c.Unit, null)),
					new SoapAction("Identify", "", "", c => Program.Log(c.Unit, "identify: blinking the lights")),
					new SoapAction("GetTTL", "", "ttl", c => c.Out["ttl"] = Locked(c.Unit, () => (string)Ssdp(c.Unit).Attribute("ttl"))),
					new SoapAction("SetTTL", "ttl", "", c => Locked(c.Unit, () => Ssdp(c.Unit).SetAttributeValue("ttl", Number(c["ttl"], 1, 255)))),
					new SoapAction("SetDescription", "descriptionURL", "", SetDescription)
				}
			},
			{
				"CameraConfiguration", new[]
				{
					new SoapAction("GetConfiguration", "", "cameraConfig", c => c.Out["cameraConfig"] = Locked(c.Unit, () => c.Unit.CameraConfig)),
					new SoapAction("SetConfiguration", "cameraConfig", "", c => { var xml = Checked(c["cameraConfig"]); Locked(c.Unit, () => c.Unit.CameraConfig = xml); })
				}
			},
			{
				"EncoderConfiguration", new[]
				{
					new SoapAction("GetConfiguration", "", "encoderConfig", c => c.Out["encoderConfig"] = Locked(c.Unit, () => c.Unit.EncoderConfig)),
					new SoapAction("SetConfiguration", "encoderConfig", "", c => { var xml = Checked(c["encoderConfig"]); Locked(c.Unit, () => c.Unit.EncoderConfig = xml); })
				}
			},
			{
				"SoftwareUpdate", new[]
				{
					new SoapAction("Update", "manifestURL packageURL", "", Update),
					new SoapAction("GetModules", "", "moduleCatalog", c => c.Out["moduleCatalog"] = Locked(c.Unit, () => c.Unit.ModuleCatalog))
				}
			},
			{
				"VideoOutput", new[]
				{
					new SoapAction("Query", "streamQuery", "streamCatalog", Query),
					new SoapAction("GetStreamParameters", "sessionId", "streamParameters", c => c.Out["streamParameters"] = Streams(c.Unit).FirstOrDefault(s => s.Contains("<sessionId>" + SecurityElement.Escape(c["sessionId"]) + "</sessionId>")) ?? NoSession())
				}
			},
			{
				"AudioOutput", new[]
				{
					new SoapAction("GetActiveSessionIds", "", "sessionIds", c => c.Out["sessionIds"] = "<sessionIds>" + Locked(c.Unit, () => string.Concat(c.Unit.AudioSessions.Select(s => "<session>" + s + "</session>"))) + "</sessionIds>"),
					new SoapAction("GetStreamParameters", "sessionId", "streamParameters", AudioParameters),
					new SoapAction("Disconnect", "sessionId", "", c => { if (!Locked(c.Unit, () => c.Unit.AudioSessions.Remove(c["sessionId"]))) NoSession(); })
				}
			},
			{
				"StreamConfiguration", new[]
				{
					new SoapAction("GetPresets", "", "result", c => c.Out["result"] = "<presets>" + Preset("Current", Locked(c.Unit, () => c.Unit.StreamSettings)) +
						Preset("High Quality", "<stream><resolution>1920x1080</resolution><framerate>30</framerate><bitrate>6000</bitrate></stream>") +
						Preset("Low Bandwidth", "<stream><resolution>640x360</resolution><framerate>15</framerate><bitrate>512</bitrate></stream>") + "</presets>"),
					new SoapAction("SaveAllSettings", "streamType streamSettingsList", "", c => { Checked("<s>" + c["streamSettingsList"] + "</s>"); Locked(c.Unit, () => c.Unit.StreamSettings = c["streamSettingsList"]); }),
					// One stream at a time: the id is its place in the settings list, from 0.
					new SoapAction("GetStreams", "streamType", "streamList", c => c.Out["streamList"] = string.Concat(StreamList(c.Unit).Select(StreamXml))),
					new SoapAction("GetStream", "streamId", "stream", c => { var list = StreamList(c.Unit); c.Out["stream"] = StreamXml(list[Number(c["streamId"], 0, list.Count - 1)]); }),
					new SoapAction("SetStream", "stream", "", c => SetStream(c.Unit, XElement.Parse(c["stream"]))),
					new SoapAction("DeleteStream", "streamId", "", c => SetStream(c.Unit, new XElement("stream", new XElement("id", c["streamId"]), new XElement("encoding"))))
				}
			},
			{
				"MotionDetection", new[]
				{
					new SoapAction("GetGridSize", "", "columns rows", c => { c.Out["columns"] = "16"; c.Out["rows"] = "12"; }),
					// One region: the lower half of the 16 x 12 grid, one bit a cell.
					new SoapAction("GetMDRegions", "", "regionList", c => c.Out["regionList"] = "<regionList><region><id>1</id><mask>" +
						Convert.ToBase64String(Enumerable.Range(0, 24).Select(i => i < 12 ? (byte)0 : (byte)0xff).ToArray()) + "</mask></region></regionList>")
				}
			},
			{
				"RecordingSchedule", new[]
				{
					new SoapAction("QuerySchedule", "scheduleQuery", "recordSchedule", c => c.Out["recordSchedule"] = "<recordSchedule><scheduleEntries>" +
						string.Concat(c.Unit.Site.CamerasOf(c.Unit).Select((cam, i) => "<scheduleEntry><entryNumber>" + (i + 1) + "</entryNumber><entryGroup>Default</entryGroup>" +
							"<scheduleVideoOutputs><scheduleVideoOutput><outputURI>" + Recordings.VideoId(cam) + "</outputURI></scheduleVideoOutput></scheduleVideoOutputs></scheduleEntry>")) +
						"</scheduleEntries></recordSchedule>")
				}
			}
		};

		private static T Locked<T>(Unit unit, Func<T> get)
		{
			lock (unit.Lock)
				return get();
		}

		private static void Locked(Unit unit, Action set)
		{
			lock (unit.Lock)
				set();
		}

		private static XElement Ssdp(Unit unit)
		{
			return unit.DranetiaConfig.Descendants("ssdp").First();
		}

		private static string Config(Unit unit, string name)
		{
			return Locked(unit, () => (string)unit.DranetiaConfig.Descendants(name).FirstOrDefault());
		}

		private static void SetConfig(Unit unit, string name, string value)
		{
			Locked(unit, () => unit.DranetiaConfig.Descendants("configuration").First().SetElementValue(name, value));
		}

		/// <summary>
		/// The unit's stream settings (bitrate in kbit/s, as VideoOutput tells it), each as an element
		/// that knows its place.
		/// </summary>
		private static List<XElement> StreamList(Unit unit)
		{
			return Locked(unit, () => XElement.Parse("<s>" + unit.StreamSettings + "</s>").Elements().ToList());
		}

		/// <summary>
		/// A stream as StreamConfiguration gives it: id, settings (bitrate in bit/s; a stream set
		/// without an encoding sends H264, as VideoOutput says; a deleted one has an empty encoding)
		/// and the options the camera offers.
		/// </summary>
		private static string StreamXml(XElement stored)
		{
			var bitrate = (int?)stored.Element("bitrate");
			return new XElement("stream", new XElement("id", stored.ElementsBeforeSelf().Count()),
				new XElement("encoding", (string)stored.Element("encoding") ?? "H264"),
				stored.Elements().Where(e => e.Name != "encoding" && e.Name != "bitrate"),
				bitrate == null ? null : new XElement("bitrate", bitrate * 1000),
				XElement.Parse("<options><encoding>H264</encoding><encoding>MJPEG</encoding><resolution>1920x1080</resolution><resolution>1280x720</resolution>" +
				               "<resolution>640x360</resolution><framerate>30</framerate><framerate>15</framerate><framerate>7.5</framerate>" +
				               "<bitrate><min>256000</min><max>8000000</max></bitrate></options>")).ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// Stores one stream's settings in its place; the bitrate goes back to kbit/s.
		/// </summary>
		private static void SetStream(Unit unit, XElement stream)
		{
			lock (unit.Lock)
			{
				var list = StreamList(unit);
				var id = Number((string)stream.Element("id") ?? string.Empty, 0, list.Count - 1);
				list[id] = new XElement("stream", stream.Elements().Where(e => e.Name != "id" && e.Name != "options")
					.Select(e => e.Name == "bitrate" ? new XElement("bitrate", Number(e.Value, 1, int.MaxValue) / 1000) : e));
				unit.StreamSettings = string.Concat(list.Select(e => e.ToString(SaveOptions.DisableFormatting)));
			}
		}

		private static string Checked(string xml)
		{
			XDocument.Parse(xml);
			return xml;
		}

		private static int Number(string text, int min, int max)
		{
			int value;
			if (!int.TryParse(text.Trim(), out value) || value < min || value > max)
				throw new SoapFault(402, "Invalid Args");
			return value;
		}

		private static string NoSession()
		{
			throw new SoapFault(702, "No such session");
		}

		private static string Preset(string name, string settings)
		{
			return "<preset><descriptiveName>" + SecurityElement.Escape(name) + "</descriptiveName><streamSettings>" + settings + "</streamSettings></preset>";
		}

		/// <summary>
		/// The device fetches its new description from the program's web server, then restarts
		/// with it.
		/// </summary>
		private static void SetDescription(Call c)
		{
			var url = c["descriptionURL"];
			Uri uri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
				throw new SoapFault(402, "Invalid Args");
			Program.Restart(c.Unit, () =>
			{
				var xml = Fetch(uri);
				XDocument.Parse(xml);
				Locked(c.Unit, () => c.Unit.DescriptionOverride = xml);
				Program.Log(c.Unit, "new description from " + url);
			});
		}

		/// <summary>
		/// The device fetches the manifest and the package from the program, takes the manifest as
		/// its module catalog (and its package version) and restarts.
		/// </summary>
		private static void Update(Call c)
		{
			Uri manifest, package;
			if (!Uri.TryCreate(c["manifestURL"], UriKind.Absolute, out manifest) || !Uri.TryCreate(c["packageURL"], UriKind.Absolute, out package))
				throw new SoapFault(402, "Invalid Args");
			Program.Log(c.Unit, "update: manifest " + manifest + ", package " + package);
			// A unit on a loopback address reaches only loopback hosts.
			if (IPAddress.IsLoopback(IPAddress.Parse(c.Unit.Address)) && !(manifest.IsLoopback && package.IsLoopback))
				throw new SoapFault(501, "Action Failed: cannot reach " + manifest.Host);
			Program.Restart(c.Unit, () =>
			{
				var catalog = Fetch(manifest);
				var size = Fetch(package).Length;
				var version = (string)XDocument.Parse(catalog).Descendants("packageVersion").FirstOrDefault();
				Locked(c.Unit, () =>
				{
					c.Unit.ModuleCatalog = catalog;
					if (!string.IsNullOrEmpty(version))
						c.Unit.Version = version;
				});
				Program.Log(c.Unit, "updated from " + package + " (" + size + " characters), version " + c.Unit.Version);
			});
		}

		private static string Fetch(Uri uri)
		{
			using (var web = new WebClient())
				return web.DownloadString(uri);
		}

		/// <summary>
		/// Query pages: the first request carries the query, later ones a pageHeader with the
		/// queryId and nextEntry of the page before.
		/// </summary>
		private static void Query(Call c)
		{
			var query = XElement.Parse("<q>" + c["streamQuery"] + "</q>");
			var header = query.Element("pageHeader");
			List<string> items;
			string queryId;
			var next = 0;
			if (header != null)
			{
				queryId = (string)header.Element("queryId");
				next = (int?)header.Element("nextEntry") ?? 0;
				if (!Queries.TryGetValue(c.Unit.Address + "/" + queryId, out items))
					throw new SoapFault(703, "Unknown query");
			}
			else
			{
				var source = (string)query.Element("sourceURI");
				var eventUrn = (string)query.Element("eventURN");
				items = Streams(c.Unit).Where(s => (string.IsNullOrEmpty(source) || s.Contains("<sourceURI>" + SecurityElement.Escape(source) + "</sourceURI>")) &&
				                                   (string.IsNullOrEmpty(eventUrn) || s.Contains("<eventType>" + eventUrn + "</eventType>"))).ToList();
				queryId = "q" + Interlocked.Increment(ref _queryCount);
				Queries[c.Unit.Address + "/" + queryId] = items;
			}
			var end = Math.Min(next + PageSize, items.Count);
			c.Out["streamCatalog"] = string.Concat(items.Skip(next).Take(end - next)) + "<pageHeader><queryId>" + queryId + "</queryId><nextEntry>" +
			                         end + "</nextEntry><totalEntries>" + items.Count + "</totalEntries></pageHeader>";
		}

		/// <summary>
		/// A camera's live stream (its resolution, that of its first stream, also in the
		/// compatibility section), or a recorder's recordings, as streamParameters.
		/// </summary>
		private static IEnumerable<string> Streams(Unit unit)
		{
			if (unit.IsCamera)
			{
				var streams = StreamList(unit);
				return new[] { Stream("live-1", "Live", Recordings.VideoId(unit), DateTime.UtcNow.Date, null, "<compatibility><resolution>" +
				                                                                      SecurityElement.Escape((string)streams.FirstOrDefault()?.Element("resolution") ?? string.Empty) +
				                                                                      "</resolution></compatibility><videoQuality><format>H264</format>" +
				                                                                      string.Concat(streams.Select(s => s.ToString(SaveOptions.DisableFormatting))) + "</videoQuality>") };
			}
			return Recordings.Clips(unit).Select((clip, i) => Stream("clip-" + (i + 1), "AllRecord", clip.SourceId, clip.Start, clip.End, string.Empty));
		}

		private static string Stream(string session, string eventType, string source, DateTime start, DateTime? end, string more)
		{
			return "<streamParameters><eventType>" + eventType + "</eventType><streamSession><sessionId>" + session + "</sessionId><sourceURI>" +
			       SecurityElement.Escape(source) + "</sourceURI><startTime>" + start.ToString("yyyy-MM-ddTHH:mm:ssZ") + "</startTime>" +
			       (end.HasValue ? "<endTime>" + end.Value.ToString("yyyy-MM-ddTHH:mm:ssZ") + "</endTime>" : string.Empty) +
			       "<clients>0</clients></streamSession>" + more + "</streamParameters>";
		}

		private static void AudioParameters(Call c)
		{
			var session = c["sessionId"];
			if (!Locked(c.Unit, () => c.Unit.AudioSessions.Contains(session)))
				NoSession();
			// A unit on a loopback address streams to itself, so no multicast group is joined.
			var group = c.Unit.Address.StartsWith("127.") ? c.Unit.Address : "239.77.0." + c.Unit.Address.Split('.').Last();
			c.Out["streamParameters"] = "<streamParameters><eventType>Live</eventType><streamSession><sessionId>" + SecurityElement.Escape(session) +
			                            "</sessionId><transportURL>rtp://" + group + ":5004</transportURL><sourceURI>" +
			                            SecurityElement.Escape(Recordings.AudioId(c.Unit)) +
			                            "</sourceURI><clients>1</clients></streamSession></streamParameters>";
		}
	}
}
