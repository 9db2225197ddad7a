// Device stand-in for the test LAN: the site read from site.xml, each unit's tree of UPnP devices
// with its services, the description and SCPD XML served for it, and the state a unit keeps in
// memory so that what the program sets reads back. Written from the calls the program makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Devices
{
	public class Site
	{
		public string ProgramAddress;
		public int AnnounceSeconds = 20;
		public string Password;
		// The site element, for what only the databases read (its roles and users).
		public XElement Element;
		public readonly List<Unit> Units = new List<Unit>();

		public static Site Load(string path)
		{
			var doc = XDocument.Load(path);
			var site = new Site
			{
				ProgramAddress = (string)doc.Root.Attribute("program"),
				AnnounceSeconds = (int?)doc.Root.Attribute("announce") ?? 20,
				Password = Environment.GetEnvironmentVariable("STANDIN_ROOT_PASSWORD"),
				Element = doc.Root
			};
			foreach (var e in doc.Root.Elements("device"))
			{
				Func<string, string> a = name => (string)e.Attribute(name) ?? string.Empty;
				var unit = new Unit
				{
					Site = site, Kind = a("kind"), Address = a("address"), Udn = a("udn"), Model = a("model"),
					Name = a("name"), Mac = a("mac"), Version = a("version"), Recorder = a("recorder"),
					Location = a("location"), Group = a("group"),
					Members = a("members").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
				};
				unit.Build();
				site.Units.Add(unit);
			}
			return site;
		}

		public Unit Find(string rootUdn)
		{
			return Units.FirstOrDefault(u => u.Udn == rootUdn);
		}

		/// <summary>
		/// The cameras a recorder records, in site order.
		/// </summary>
		public List<Unit> CamerasOf(Unit recorder)
		{
			return Units.Where(u => u.IsCamera && u.Recorder == recorder.Udn).ToList();
		}

		public Unit SystemManager
		{
			get { return Units.FirstOrDefault(u => u.Kind == "sm"); }
		}
	}

	/// <summary>
	/// One UPnP device of a unit; Key names it in control URLs (/ctl/{Key}/{Service}).
	/// </summary>
	public class Node
	{
		public const string Dranetia = "urn:schemas-dranetia-com:";

		public Unit Unit;
		public Node Parent;
		public string Key, Type, Udn, Name;
		public readonly List<string> Services = new List<string>();
		public readonly List<Node> Children = new List<Node>();

		public Node Add(string key, string type, string name, params string[] services)
		{
			var node = new Node { Unit = Unit, Parent = this, Key = key, Type = Dranetia + "device:" + type + ":1", Udn = Unit.Udn + "-" + key, Name = name };
			node.Services.AddRange(services);
			Children.Add(node);
			return node;
		}

		public IEnumerable<Node> All()
		{
			return new[] { this }.Concat(Children.SelectMany(c => c.All()));
		}

		public static string ServiceType(string service)
		{
			return Dranetia + "service:" + service + ":1";
		}

		public static string ServiceId(string service)
		{
			return "urn:dranetia-com:serviceId:" + service + "-1";
		}
	}

	/// <summary>
	/// One unit on the LAN (a camera, recorder, storage or SM) with its state.
	/// </summary>
	public class Unit
	{
		public Site Site;
		public string Kind, Address, Udn, Model, Name, Mac, Version, Recorder, Location, Group;
		public string[] Members;
		public Node Root;
		public volatile bool Online = true;
		public readonly object Lock = new object();

		// State the program sets and reads back.
		public XDocument DranetiaConfig;
		public string CameraConfig, EncoderConfig, StreamSettings, ModuleCatalog, DescriptionOverride;
		public bool Registered = true;
		public readonly List<string> AudioSessions = new List<string>();
		public readonly Dictionary<string, Dictionary<string, string>> RestDevices = new Dictionary<string, Dictionary<string, string>>();
		public SmState Sm;

		public bool IsCamera
		{
			get { return Kind == "camera" || Kind == "sarix"; }
		}

		public bool HasRest
		{
			get { return Kind == "nsm" || Kind == "nsd"; }
		}

		public int[] HttpPorts
		{
			get { return HasRest ? new[] { 80, 10000 } : Kind == "sm" ? new[] { 80, 60001 } :
				Kind == "sarix" ? new[] { 80 }.Concat(Push.Ports).ToArray() : new[] { 80 }; }
		}

		public string DescriptionUrl
		{
			get { return "http://" + Address + ":80/description.xml"; }
		}

		public Node Node(string key)
		{
			return Root.All().FirstOrDefault(n => n.Key == key);
		}

		public void Build()
		{
			Root = new Node { Unit = this, Key = "root", Type = "urn:schemas-upnp-org:device:Basic:1", Udn = Udn, Name = Name };
			// Updates go to the root: the program looks for the service on the unit's root device.
			Root.Services.Add("SoftwareUpdate");
			var unit = Root.Add("dranetia", "Dranetia", Name + " Unit", "DranetiaConfiguration");
			switch (Kind)
			{
				case "camera":
				case "sarix":
					var camera = unit.Add("camera", "Camera", Name, "VideoOutput", "AudioOutput", "CameraConfiguration", "MotionDetection");
					if (Kind == "sarix")
						camera.Services.Add("StreamConfiguration");
					// The encoder is the camera's: the program looks for it under the unit's main device.
					camera.Add("encoder", "Encoder", Name + " Encoder", "EncoderConfiguration");
					AudioSessions.Add("audio-" + Address);
					break;
				case "nvr":
					unit.Add("nvr", "NetworkVideoRecorder", Name, "VideoOutput", "RecordingSchedule");
					unit.Add("nsd", "NSD", Name + " Storage");
					break;
				case "nsm":
					unit.Add("nvr", "NetworkVideoRecorder", Name, "VideoOutput", "RecordingSchedule");
					break;
				case "nsd":
					unit.Add("nsd", "NSD", Name, "VideoOutput");
					break;
				case "sm":
					// The registry is on the root: the program's mark online/offline asks the root
					// device itself for it (the other callers search the whole unit).
					Root.Services.Add("DeviceRegistry");
					unit.Add("sm", "SystemManagerDevice", Name);
					unit.Add("locator", "SystemManagerLocatorDevice", Name + " Locator", "SystemManagerLocator");
					break;
				default:
					throw new InvalidDataException("Unknown device kind '" + Kind + "' for " + Address);
			}
			DranetiaConfig = XDocument.Parse(
				"<configurations><configuration section=\"Dranetia\"><renewInterval latency=\"5\">300</renewInterval>" +
				"<startupInterval>10</startupInterval><ssdp ttl=\"4\"><port in=\"1\" out=\"1\" search=\"1\">1900</port>" +
				"<port in=\"1\" out=\"1\" search=\"1\">2901</port></ssdp><threadPool><minThreads>2</minThreads>" +
				"<maxThreads>20</maxThreads><threadIdleTimeout>60000</threadIdleTimeout></threadPool>" +
				"<ntpAddress>" + Site.ProgramAddress + "</ntpAddress><isDefault>0</isDefault><allowSystemUpdate>1</allowSystemUpdate>" +
				"<dstChangeTime>0</dstChangeTime><dstOffset>60</dstOffset><gmtOffset>0</gmtOffset><isSynced>1</isSynced>" +
				"</configuration></configurations>");
			CameraConfig = "<cameraConfig><cameraType>0</cameraType><controlMode>0</controlMode><cameraAddress>1</cameraAddress>" +
			               "<coaxMode>0</coaxMode><audioEnable>1</audioEnable><motionDetectionEnable>1</motionDetectionEnable>" +
			               "<termination>1</termination><distinguishers><dome>0</dome><ptz>0</ptz><fixed>1</fixed></distinguishers></cameraConfig>";
			EncoderConfig = "<encoderConfig><serial><bps>2400</bps><parity>none</parity></serial></encoderConfig>";
			StreamSettings = "<stream><resolution>1920x1080</resolution><framerate>30</framerate><bitrate>4000</bitrate></stream>";
			// The catalog always names one module. Its major number is the version's first
			// dot-separated field, and its minor and build are fixed at 0, so version 2.4.1 gives
			// major 2, minor 0, build 0.
			ModuleCatalog = "<moduleCatalog><packageName>firmware</packageName><modelName>" + Model + "</modelName><packageVersion>" +
			                Version + "</packageVersion><modules><module><name>core</name><major>" + Version.Split('.')[0] +
			                "</major><minor>0</minor><build>0</build></module></modules></moduleCatalog>";
		}

		public string Description()
		{
			lock (Lock)
				if (DescriptionOverride != null)
					return DescriptionOverride;
			XNamespace ns = "urn:schemas-upnp-org:device-1-0";
			var root = new XElement(ns + "root",
				new XElement(ns + "specVersion", new XElement(ns + "major", 1), new XElement(ns + "minor", 0)),
				DeviceXml(ns, Root));
			return "<?xml version=\"1.0\"?>\n" + root;
		}

		private XElement DeviceXml(XNamespace ns, Node node)
		{
			return new XElement(ns + "device",
				new XElement(ns + "deviceType", node.Type),
				new XElement(ns + "friendlyName", node.Name),
				new XElement(ns + "manufacturer", "Test LAN stand-in"),
				new XElement(ns + "modelName", Model),
				new XElement(ns + "modelNumber", Model),
				new XElement(ns + "modelDescription", Model + " (" + Kind + ")"),
				new XElement(ns + "serialNumber", Mac.Replace(":", "")),
				new XElement(ns + "UDN", node.Udn),
				node.Parent == null ? new XElement(ns + "MAC", Mac) : null,
				node.Parent == null ? new XElement(ns + "presentationURL", "/") : null,
				new XElement(ns + "serviceList", node.Services.Select(s => new XElement(ns + "service",
					new XElement(ns + "serviceType", Devices.Node.ServiceType(s)),
					new XElement(ns + "serviceId", Devices.Node.ServiceId(s)),
					new XElement(ns + "SCPDURL", "/scpd/" + s + ".xml"),
					new XElement(ns + "controlURL", "/ctl/" + node.Key + "/" + s),
					new XElement(ns + "eventSubURL", "/evt/" + node.Key + "/" + s)))),
				new XElement(ns + "deviceList", node.Children.Select(c => DeviceXml(ns, c))));
		}

		/// <summary>
		/// The SCPD of a service: its actions and their arguments from the action table.
		/// </summary>
		public static string Scpd(string service)
		{
			XNamespace ns = "urn:schemas-upnp-org:service-1-0";
			SoapAction[] actions;
			if (!Soap.Services.TryGetValue(service, out actions))
				return null;
			// Every argument refers to the one string state variable, so the SCPD gives each
			// action's argument names and directions but no other data types.
			Func<string, string, XElement> arg = (name, direction) => new XElement(ns + "argument",
				new XElement(ns + "name", name), new XElement(ns + "direction", direction),
				new XElement(ns + "relatedStateVariable", "A_ARG_TYPE_string"));
			var scpd = new XElement(ns + "scpd",
				new XElement(ns + "specVersion", new XElement(ns + "major", 1), new XElement(ns + "minor", 0)),
				new XElement(ns + "actionList", actions.Select(a => new XElement(ns + "action",
					new XElement(ns + "name", a.Name),
					new XElement(ns + "argumentList", a.In.Select(n => arg(n, "in")).Concat(a.Out.Select(n => arg(n, "out"))))))),
				new XElement(ns + "serviceStateTable", new XElement(ns + "stateVariable", new XAttribute("sendEvents", "no"),
					new XElement(ns + "name", "A_ARG_TYPE_string"), new XElement(ns + "dataType", "string"))));
			return "<?xml version=\"1.0\"?>\n" + scpd;
		}
	}
}
