/*
 * Site answers for an NSM and an NVR from one HttpListener bound to four address:port prefixes,
 * and it builds their UPnP devices and two cameras from inline descriptions. Each test passes a
 * different n, so the sites never share addresses. The tests ask each strategy from
 * IQueryStrategyFactory for recordings. They run RecordingInfoController with a strategy chosen
 * through EU_RM_STRATEGY and drive the "Get NSM Contents Info" action through the program window.
 * They set Broken so that every answer fails. The expected counts and minutes follow from the
 * clips each endpoint returns.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using QuaviZa.Tests;
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;
using Xunit;

namespace QuaviZa.RecordingMonitor.Tests
{
	/// <summary>
	/// Recorders and cameras on 127.0.5.(n..n+11): an NSM at n (VideoOutput Query over SOAP on
	/// port 80, the NSM REST interface on 10000, its one member storage on 8080), a plain NVR at
	/// n+2, camera 1 at n+10 (recorded by the NSM) and camera 2 at n+11 (recorded by the NVR).
	/// The NSM's answers differ per path: one clip by SOAP, two in its contents, three in its
	/// member's. With Broken set every answer fails.
	/// </summary>
	public sealed class Site : IDisposable
	{
		private const string Dranetia = "urn:schemas-dranetia-com:";
		/// <summary>
		/// All clip times are measured from one fixed moment, so the durations in the answers are
		/// exact whole minutes.
		/// </summary>
		private static readonly DateTime Now = DateTime.UtcNow;
		private readonly HttpListener _listener = new HttpListener();
		public readonly string Nsm, Nvr;
		public readonly IDevice[] Units;
		/// <summary>
		/// The serving thread reads this flag on every request. Tests set it before any query is
		/// made.
		/// </summary>
		public bool Broken;

		public Site(int n)
		{
			Func<int, string> ip = i => "127.0.5." + (n + i);
			Nsm = ip(0);
			Nvr = ip(2);
			// Only the NSM's three ports and the NVR's port 80 are served, and the cameras'
			// addresses have no prefix.
			foreach (var prefix in new[] { Nsm + ":80", Nsm + ":10000", Nsm + ":8080", Nvr + ":80" })
				_listener.Prefixes.Add("http://" + prefix + "/");
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
			// The index order is used throughout: 0 is the NSM, 1 the NVR, 2 the camera at n+10,
			// and 3 the camera at n+11.
			Units = new[] { Unit(Nsm, "NSM5200", "NetworkVideoRecorder"), Unit(Nvr, "NVR5200", "NetworkVideoRecorder"),
				Unit(ip(10), "IPC-200", "Camera"), Unit(ip(11), "IPC-200", "Camera") };
		}

		/// <summary>The recorder or camera device of unit i.</summary>
		public string Udn(int i)
		{
			return Units[i].UDN + "-dev";
		}

		public void AddTo(DeviceList list)
		{
			foreach (var unit in Units)
				list.AddDevice(unit);
			// Devices are added directly, and then the test polls for up to 10 s until the list
			// holds every root UDN.
			Assert.True(SpinWait.SpinUntil(() => Units.All(u => list.HasDevice(u.UDN)), 10000));
		}

		public void Dispose()
		{
			_listener.Close();
		}

		private static IDevice Unit(string ip, string model, string type)
		{
			var udn = "uuid:rm-" + ip.Split('.').Last();
			var video = "<serviceList><service><serviceType>" + Dranetia + "service:VideoOutput:1</serviceType><serviceId>urn:dranetia-com:serviceId:VideoOutput</serviceId>"
				+ "<SCPDURL>/scpd</SCPDURL><controlURL>/ctl</controlURL><eventSubURL>/evt</eventSubURL></service></serviceList>";
			var xml = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><device>"
				+ "<deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType><friendlyName>" + type + "</friendlyName><modelName>" + model + "</modelName><UDN>" + udn + "</UDN>"
				+ "<deviceList><device><deviceType>" + Dranetia + "device:" + type + ":1</deviceType><friendlyName>" + type + "</friendlyName><modelName>" + model
				+ "</modelName><UDN>" + udn + "-dev</UDN>" + video + "</device></deviceList></device></root>";
			// The base URI is the unit's port 80, so the relative control URL /ctl resolves to
			// that host's SOAP endpoint.
			return new UpnpFactory().FromDescriptionXml(xml, new Uri("http://" + ip + ":80/d.xml")).RootDevice;
		}

		private string Source(int camera)
		{
			return Udn(camera) + "/urn:dranetia-com:serviceId:VideoOutput";
		}

		/// <summary>Clips of camera 1 (or 2) as minutes before now, e.g. (60, 30).</summary>
		private string Contents(params int[] minutes)
		{
			// Takes (start, end) pairs of minutes before Now, and a trailing unpaired value is
			// ignored. All clips belong to the camera at index 2. For example, (60, 30, 20, 1)
			// gives two clips with a 10 minute gap between them.
			var text = new StringBuilder("<contents>");
			for (var i = 0; i + 1 < minutes.Length; i += 2)
				text.Append("<content><sourceId>" + Source(2) + "</sourceId><type>video</type><startTime>" + Now.AddMinutes(-minutes[i]).ToEpoch() + "</startTime><endTime>"
					+ Now.AddMinutes(-minutes[i + 1]).ToEpoch() + "</endTime><eventType>AllRecord</eventType><priority>1</priority><locked>0</locked>"
					+ "<location>http://" + Nsm + ":8080/clip/" + i + "</location></content>");
			return text.Append("</contents>").ToString();
		}

		private string Stream(int camera, int from, int to)
		{
			// The stream catalogue is escaped because it is embedded as text inside the SOAP
			// reply. The times use the sortable "s" format, marked as UTC with Z.
			return SecurityElement.Escape("<streamParameters><eventType>AllRecord</eventType><streamSession><sessionId>s</sessionId><sourceURI>" + Source(camera)
				+ "</sourceURI><startTime>" + Now.AddMinutes(-from).ToString("s") + "Z</startTime><endTime>" + Now.AddMinutes(-to).ToString("s") + "Z</endTime></streamSession></streamParameters>");
		}

		private string Answer(HttpListenerContext ctx, string body)
		{
			var url = ctx.Request.Url;
			if (Broken)
			{
				ctx.Response.StatusCode = 500;
				// When Broken is set, SOAP requests on port 80 get UPnP fault 501. The REST and
				// member ports get an empty body with status 500.
				return url.Port != 80 ? "" : "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault><faultcode>s:Client</faultcode>"
					+ "<faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>501</errorCode><errorDescription>Action Failed</errorDescription>"
					+ "</UPnPError></detail></s:Fault></s:Body></s:Envelope>";
			}
			if (url.Port == 8080)
				return Contents(120, 90, 60, 30, 20, 1);
			if (url.Port == 10000)
				return url.PathAndQuery == "/contents" ? Contents(60, 30, 20, 1)
					: url.PathAndQuery == "/devices?type=NSD" ? "<devices><device id=\"nsd\"><attributes><attribute name=\"type\">NSD</attribute><attribute name=\"location\">http://"
						+ Nsm + ":8080/</attribute></attributes></device></devices>" : "<devices></devices>";
			// VideoOutput Query: the NVR gives all it holds, the NSM what it holds of the camera asked for.
			var streams = url.Host == Nvr ? Stream(3, 30, 2) : body.Contains(SecurityElement.Escape("<sourceURI>" + Source(2) + "</sourceURI>")) ? Stream(2, 60, 50) : "";
			return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:QueryResponse xmlns:u=\"" + Dranetia
				+ "service:VideoOutput:1\"><streamCatalog>" + streams + "</streamCatalog></u:QueryResponse></s:Body></s:Envelope>";
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try { ctx = _listener.GetContext(); }
				catch (Exception) { return; }
				string body;
				// The body must be read before Answer is called, because the NSM's reply depends
				// on it.
				using (var reader = new StreamReader(ctx.Request.InputStream)) body = reader.ReadToEnd();
				var bytes = Encoding.UTF8.GetBytes(Answer(ctx, body));
				try { ctx.Response.ContentType = "text/xml"; ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close(); }
				catch (Exception) { ctx.Response.Abort(); }
			}
		}
	}

	[Collection("Program")]
	public class RecordingMonitorTests
	{
		private const string Camera = "urn:schemas-dranetia-com:device:Camera:1";
		private readonly ProgramFixture _program;
		private readonly IQueryStrategyFactory _factory;

		public RecordingMonitorTests(ProgramFixture program)
		{
			_program = program;
			_factory = program.Bootstrapper.Kernel.Get<IQueryStrategyFactory>();
		}

		private static DeviceList NewList()
		{
			var network = RenvetecCommon.NetworkInfo;
			return new DeviceList(new SmartControlPoint(new UpnpFactory(), new SsdpProvider(network)), new UpnpFactory(), network);
		}

		/// <summary>
		/// Each of the site's cameras' count of recordings the strategy finds on the site's
		/// recorders, e.g. "rm-20:1 rm-21:1" (other devices a search finds meanwhile are left out).
		/// </summary>
		private string Query(string strategy, Site site, DeviceList list)
		{
			// Only this site's units are kept, because a search may add other devices to the list.
			Func<RenvetecDevice, bool> ours = d => site.Units.Any(u => u.UDN == d.UDN);
			var results = _factory.GetStrategy(strategy).GetRecorderFileResults(list.GetRenvetecDevices().Where(d => ours(d) && RenvetecCommon.IsRecorder(d)).ToArray(),
				list.GetDevicePairs(Camera).Where(p => ours(p.RenvetecDevice)).ToArray());
			// Characters 5 to 9 of "uuid:rm-20-dev" are "rm-20". This works because every n used
			// here gives two-digit last octets. No results gives an empty string.
			return string.Join(" ", results.GroupBy(r => r.Udn.Substring(5, 5)).OrderBy(g => g.Key).Select(g => g.Key + ":" + g.Count()));
		}

		/// <summary>The controller's report per camera, as its RecordingInfoUpdated events give it.</summary>
		private ConcurrentDictionary<string, RecordInfo> Monitor(string strategy, DeviceList list)
		{
			var reports = new ConcurrentDictionary<string, RecordInfo>();
			var done = new ManualResetEvent(false);
			// The controller picks its strategy from this variable. It is cleared in finally so
			// that later tests do not inherit it.
			Environment.SetEnvironmentVariable("EU_RM_STRATEGY", strategy);
			try
			{
				using (var controller = new RecordingInfoController(list, _factory, SmAttributes.Instance, new DeviceFilterFactory()))
				{
					// Later reports for the same camera overwrite earlier ones, so the final
					// report is the one checked.
					controller.RecordingInfoUpdated += (s, e) => reports[e.RecordInfo.Udn] = e.RecordInfo;
					controller.QueryComplete += (s, e) => done.Set();
					controller.StartQuery();
					Assert.True(done.WaitOne(30000), strategy + " did not complete");
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("EU_RM_STRATEGY", null);
			}
			return reports;
		}

		[Fact]
		public void Strategies_AskTheRecordersEachTheirOwnWay()
		{
			using (var site = new Site(10))
			using (var list = NewList())
			{
				site.AddTo(list);
				// The NVR answers every strategy over SOAP; the NSM by SOAP per camera (nvr), its
				// contents (nsm), or its members' contents (nsd, nsdt).
				Assert.Equal("rm-20:1 rm-21:1", Query("nvr", site, list));
				Assert.Equal("rm-20:2 rm-21:1", Query("nsm", site, list));
				Assert.Equal("rm-20:3 rm-21:1", Query("nsd", site, list));
				Assert.Equal("rm-20:3 rm-21:1", Query("nsdt", site, list));
				// A strategy name that is not known falls back to the same type as "nsdt".
				Assert.Equal(_factory.GetStrategy("nsdt").GetType(), _factory.GetStrategy("other").GetType());
			}
		}

		[Fact]
		public void Controller_ReportsEachCamerasRecording_WithEveryStrategy()
		{
			using (var site = new Site(30))
			using (var list = NewList())
			{
				site.AddTo(list);
				foreach (var strategy in new[] { "nvr", "nsm", "nsd", "nsdt" })
				{
					var reports = Monitor(strategy, list);
					// Reports are keyed by the embedded device UDN. Index 2 is the camera recorded
					// by the NSM, and index 3 is the camera recorded by the NVR.
					var nsmCamera = reports[site.Udn(2)];
					var nvrCamera = reports[site.Udn(3)];
					// By SOAP the NSM holds 10 minutes ending 50 minutes ago; its contents leave a
					// 10 minute gap, its member's a 30 and a 10 minute one.
					Assert.Equal(strategy == "nvr" ? "No" : "Yes", nsmCamera.IsRecording);
					Assert.Equal(strategy == "nvr" ? 0 : strategy == "nsm" ? 10 : 40, (int)Math.Round(nsmCamera.MissingVideo.TotalMinutes));
					// A gap counts toward the total time, so only a camera without one is always available.
					Assert.Equal(strategy == "nvr", nsmCamera.Availibility == 1);
					Assert.Equal(site.Udn(0), nsmCamera.NvrAssociationUdn);
					Assert.Equal(site.Udn(0) + " Yes", nsmCamera.Nvr.Device.GetDevice("urn:schemas-dranetia-com:device:NetworkVideoRecorder:1").UDN + " " + nsmCamera.HasVideo);
					// 28 minutes comes from the NVR's single clip, from 30 to 2 minutes ago.
					Assert.Equal(site.Udn(1) + " Yes 28", nvrCamera.NvrAssociationUdn + " " + nvrCamera.IsRecording + " " + (int)Math.Round(nvrCamera.TotalVideo.TotalMinutes));
				}
			}
		}

		[Fact]
		public void GetNsmContentsInfo_LogsEachStrategysCountAndTime()
		{
			using (var site = new Site(50))
			{
				var kernel = _program.Bootstrapper.Kernel;
				var list = kernel.Get<DeviceList>();
				site.AddTo(list);
				var action = kernel.GetAll<IDeviceAction>().Single(a => a.Name == "Get NSM Contents Info");
				// Without a licence the internal actions are not joined; it is called from behind that.
				Assert.Null(action.MainWindow);
				// The window is attached only for this test and reset to null in finally.
				action.MainWindow = _program.Window;
				var agent = kernel.Get<IUpdateAgent>();
				var log = new ConcurrentQueue<string>();
				EventHandler<EventArgs<LogEntry>> info = (s, e) => log.Enqueue(e.Value.Description);
				agent.UpdateInfo += info;
				try
				{
					var nsm = list.GetDevicePairs().First(p => p.RenvetecDevice.UDN == site.Units[0].UDN);
					// The action runs on the window's thread. The test waits for the log line that
					// begins with "Manager: ".
					_program.Window.BeginInvoke(new Action(() => action.PerformAction(new[] { nsm })));
					Assert.True(ProgramFixture.Pump(() => log.Any(m => m.StartsWith("Manager: "))));
					var dialog = _program.Window.UpdateDialog;
					Assert.True(ProgramFixture.Pump(() =>
					{
						// The update dialog is closed with OK whenever it is shown, and waiting
						// ends once it is hidden.
						if (dialog.Visible) dialog.DialogResult = DialogResult.OK;
						return !dialog.Visible;
					}));
				}
				finally
				{
					agent.UpdateInfo -= info;
					action.MainWindow = null;
				}
				var text = log.Single(m => m.StartsWith("Manager: "));
				// The log line names the NSM's REST address, then gives each strategy's clip count
				// and time in seconds on its own line. The counts 1, 2, 3 and 3 match what SOAP,
				// /contents and the member return.
				Assert.StartsWith("Manager: " + site.Nsm + ":10000", text);
				foreach (var count in new[] { "NvrQueryStrategy: 1", "NsmQueryStrategy: 2", "NsdQueryStrategy: 3", "BinaryQueryStrategy: 3" })
					Assert.Matches(count + @" in [0-9.]+s\r\n", text);
			}
		}

		[Fact]
		public void RecordersThatFail_GiveNoRecordings_AndEachCameraIsStillReported()
		{
			// Devices come from inline descriptions, so adding them works even though every HTTP
			// answer fails.
			using (var site = new Site(70) { Broken = true })
			using (var list = NewList())
			{
				site.AddTo(list);
				foreach (var strategy in new[] { "nvr", "nsm", "nsd", "nsdt" })
				{
					// With every recorder failing, no strategy finds anything, so the joined count
					// string is empty.
					Assert.Equal("", Query(strategy, site, list));
					var reports = Monitor(strategy, list);
					foreach (var camera in new[] { site.Udn(2), site.Udn(3) })
						Assert.Equal(" No Yes None", reports[camera].NvrAssociationUdn + " " + reports[camera].IsRecording + " " + reports[camera].HasVideo + " "
							+ (reports[camera].TotalVideo == TimeSpan.Zero ? "None" : "some"));
				}
			}
		}
	}
}
