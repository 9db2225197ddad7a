/*
 * Tests for the report generators and the reporting tab, all sharing one ReportingSite fixture.
 * The fixture starts an external sshd script for the SM's address and writes a psql script into
 * the state root; that script prints the first answers file whose name occurs in its last
 * argument. It then bootstraps the program with only the reporting module and runs the mount and
 * link commands over an SSH shell. Finally it serves two camera units over HTTP and adds them and
 * the SM to DeviceList.Instance. Tests write query answers with Answer and fetch a generator by
 * name with Generator, which also sets SM attributes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Renvetec.Core;
using Renvetec.Reporting;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase;
using UtilitiesBase.Reporting;
using Xunit;

namespace QuaviZa.Reporting.Tests
{
	/// <summary>
	/// The program bootstrapped with this module alone; two camera units answering SOAP on
	/// 127.0.2.10 and .11; the SM on 127.0.2.2, where the SSH stand-in runs with a psql stand-in
	/// at the SM's psql path (a tmpfs over /usr/local in the stand-in's own mount namespace,
	/// linking to its private /root), answering the queries from /root/answers.
	/// </summary>
	public sealed class ReportingSite : IDisposable
	{
		/// <summary>
		/// Random for each fixture; it is handed to the sshd start script and registered as root's
		/// SSH password.
		/// </summary>
		public readonly string Password = "t" + Guid.NewGuid().ToString("N");
		/// <summary>
		/// A unique state folder. Start writes into its root subfolder, so the start script must
		/// leave that folder in place.
		/// </summary>
		public readonly string State = Path.Combine("/var/tmp", "reporting-tests-" + Guid.NewGuid().ToString("N"));
		private readonly string _sshd;
		private readonly HttpListener _cameras = new HttpListener();

		public ReportingSite()
		{
			// Walks up from the test assembly's folder until stubs/sshd/start is found. If no
			// parent has it, the walk ends in an exception at the filesystem root.
			var dir = Path.GetDirectoryName(new Uri(typeof(ReportingSite).Assembly.CodeBase).LocalPath);
			while (!File.Exists(Path.Combine(dir, "stubs", "sshd", "start")))
				dir = Path.GetDirectoryName(dir);
			_sshd = Path.Combine(dir, "stubs", "sshd");
			// The start script must exit with 0.
			Assert.Equal(0, Run("start", "127.0.2.2", Password, State));
			// If setup fails partway, Dispose tears down whatever did start before the exception
			// is rethrown; Dispose tolerates a null Window or Bootstrapper.
			try
			{
				Start();
			}
			catch (Exception)
			{
				Dispose();
				throw;
			}
		}

		private void Start()
		{
			File.WriteAllText(Path.Combine(State, "root", "psql"), "#!/bin/bash\n"
				+ "for f in /root/answers/*; do [[ ${!#} == *\"${f##*/}\"* ]] && exec cat \"$f\"; done\n"
				+ "echo 'ERROR:  relation \"x\" does not exist' >&2; exit 1\n");
			Directory.CreateDirectory(Path.Combine(State, "root", "answers"));

			var modules = Path.Combine(State, "Modules");
			Directory.CreateDirectory(modules);
			// Only this assembly is copied into the modules folder, so the bootstrapper loads the
			// reporting module alone.
			File.Copy(typeof(SystemReportModule).Assembly.Location, Path.Combine(modules, "QuaviZa.Reporting.dll"));
			AppConfig.Init();
			Bootstrapper = new Bootstrapper(modules);
			Bootstrapper.Initialize();
			Window = (MainWindow)Bootstrapper.GetUtilities();

			// The login must be registered before the shell is opened. The shell commands make the
			// script executable and mount a tmpfs at /usr/local, then link the script to the path
			// where the SM's psql is expected.
			Bootstrapper.Kernel.Get<SSH>().AddLogins(new[] { new SshLogin("root", new[] { Password }) });
			using (var shell = Bootstrapper.Kernel.Get<SSH>().CreateShell(IPAddress.Parse("127.0.2.2"), "root"))
				shell.SendCommand("chmod +x /root/psql && mount -t tmpfs tmpfs /usr/local && mkdir -p /usr/local/pgsql/bin && ln -s /root/psql /usr/local/pgsql/bin/psql");

			// One listener serves both camera addresses; ServeCameras tells them apart by host.
			_cameras.Prefixes.Add("http://127.0.2.10:80/");
			_cameras.Prefixes.Add("http://127.0.2.11:80/");
			_cameras.Start();
			new Thread(ServeCameras) { IsBackground = true }.Start();
			var list = DeviceList.Instance;
			// Only camera A has an AudioOutput service, which is why the Audio column reads Yes
			// for A and No for B.
			list.AddDevice(Unit("uuid:rpt-a", "127.0.2.10", "Camera A", "RPT-CAM", "Camera", Svc("VideoOutput") + Svc("CameraConfiguration") + Svc("AudioOutput")));
			list.AddDevice(Unit("uuid:rpt-b", "127.0.2.11", "Camera B", "RPT-CAM", "Camera", Svc("VideoOutput") + Svc("CameraConfiguration")));
			var sm = Unit("uuid:rpt-sm", "127.0.2.2", "System Manager", "RPT-SM", "SystemManagerDevice", "");
			// The SM is registered as system manager before it is added, so the list can report it
			// as SystemManager.
			DeviceRegistration.SetSystemManager(sm);
			list.AddDevice(sm);
			// Waits up to ten seconds for the SM and both cameras to appear.
			Assert.True(SpinWait.SpinUntil(() => list.SystemManager != null && list.HasDevice("uuid:rpt-a") && list.HasDevice("uuid:rpt-b"), 10000));
		}

		public Bootstrapper Bootstrapper { get; private set; }
		public MainWindow Window { get; private set; }

		public IReportGenerator Generator(string name)
		{
			// The SM's attributes, as its registry gives them.
			var attributes = SmAttributes.Instance;
			// The keys are the camera UDNs Unit builds: "uuid:rpt-a" plus "-camera".
			attributes.SetAttributeValue("friendlyName", "uuid:rpt-a-camera", "Lobby");
			attributes.SetAttributeValue("CameraNumber", "uuid:rpt-a-camera", "7");
			attributes.SetAttributeValue("SYS_NvrAssoc", "uuid:rpt-a-camera", "uuid:rpt-nvr");
			// Single throws unless exactly one generator has the name.
			return Bootstrapper.Kernel.GetAll<IReportGenerator>().Single(g => g.Name == name);
		}

		public void Answer(string key, params string[] records)
		{
			// Fields marked with '|' become ASCII unit separators, and records are joined with
			// record separators. For example, ("k", "a|b", "c|d") writes a, US, b, RS, c, US, d
			// and a newline to answers/k.
			File.WriteAllText(Path.Combine(State, "root", "answers", key), string.Join("\x1e", records.Select(r => r.Replace('|', '\x1f'))) + "\n");
		}

		public void Dispose()
		{
			// Teardown runs in the reverse order of setup.
			_cameras.Close();
			if (Window != null) Window.Dispose();
			if (Bootstrapper != null) Bootstrapper.Dispose();
			Run("stop", "127.0.2.2", State);
			// An IOException while deleting is ignored, so leftover files do not fail the run.
			try { Directory.Delete(State, true); } catch (IOException) { }
		}

		private int Run(string script, params string[] args)
		{
			// The script path is quoted but the arguments are joined unquoted, so each argument
			// must be free of spaces; Password and State are.
			using (var process = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(_sshd, script) + "\" " + string.Join(" ", args)) { UseShellExecute = false }))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// A unit as it describes itself: a Basic root holding the Dranetia device, which holds the
		/// camera (with the services given) or the SM device.
		/// </summary>
		private static IDevice Unit(string udn, string ip, string name, string model, string type, string services)
		{
			// The serial number and MAC field end with the UDN's last character, so "uuid:rpt-a"
			// gives "SN-a".
			var fields = "<friendlyName>" + name + "</friendlyName><modelName>" + model + "</modelName><serialNumber>SN-" + udn.Last() + "</serialNumber><MAC>02-00-00-00-02-" + udn.Last() + "</MAC>";
			Func<string, string, string, string> device = (t, suffix, inner) => "<device><deviceType>urn:schemas-" + (t == "Basic" ? "upnp-org" : "dranetia-com") + ":device:" + t
				+ ":1</deviceType>" + fields + "<UDN>" + udn + suffix + "</UDN>" + inner + "</device>";
			// Three levels: the root takes the UDN unchanged, the middle device gets a fixed
			// suffix, and the inner one gets "-" plus its lowercased type, such as
			// "uuid:rpt-sm-systemmanagerdevice".
			var xml = device("Basic", "", "<deviceList>" + device("Dranetia", "-dranetia", "<deviceList>" + device(type, "-" + type.ToLowerInvariant(), "<serviceList>" + services
				+ "</serviceList>") + "</deviceList>") + "</deviceList>");
			return new UpnpFactory().FromDescriptionXml("<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>"
				+ xml + "</root>", new Uri("http://" + ip + ":80/d.xml")).RootDevice;
		}

		private static string Svc(string name)
		{
			return "<service><serviceType>urn:schemas-dranetia-com:service:" + name + ":1</serviceType><serviceId>urn:dranetia-com:serviceId:" + name
				+ "</serviceId><SCPDURL>/scpd/" + name + "</SCPDURL><controlURL>/ctl/" + name + "</controlURL><eventSubURL>/evt/" + name + "</eventSubURL></service>";
		}

		/// <summary>
		/// Camera A gives two stream profiles and a PTZ configuration; camera B faults every call.
		/// </summary>
		private void ServeCameras()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try { ctx = _cameras.GetContext(); }
				catch (Exception) { return; }
				var path = ctx.Request.Url.AbsolutePath;
				string output = null;
				// Camera A's stream catalog has two profiles. The second gives a custom width and
				// height instead of a resolution, which the report shows as 640x480.
				if (ctx.Request.Url.Host == "127.0.2.10" && path == "/ctl/VideoOutput")
					output = "<streamCatalog>" + SecurityElement.Escape("<streamParameters><videoQuality><format>H264</format><framerate>30</framerate><bitrate>4000</bitrate></videoQuality>"
						+ "<compatibility><resolution>1920x1080</resolution></compatibility></streamParameters><streamParameters><videoQuality><format>MJPEG</format>"
						+ "<framerate>15</framerate><bitrate>900</bitrate><customResWidth>640</customResWidth><customResHeight>480</customResHeight></videoQuality></streamParameters>") + "</streamCatalog>";
				else if (ctx.Request.Url.Host == "127.0.2.10" && path == "/ctl/CameraConfiguration")
					output = "<cameraConfig>" + SecurityElement.Escape("<cameraConfig><ptz>1</ptz></cameraConfig>") + "</cameraConfig>";
				// The action name comes from the last path segment: VideoOutput answers
				// QueryResponse and any other service GetConfigurationResponse.
				var service = path.Substring(path.LastIndexOf('/') + 1);
				var action = service == "VideoOutput" ? "Query" : "GetConfiguration";
				// A request with no output, which includes every request to camera B, gets HTTP
				// 500 with UPnP error 401.
				ctx.Response.StatusCode = output == null ? 500 : 200;
				ctx.Response.ContentType = "text/xml";
				var body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + (output == null
					? "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>401</errorCode><errorDescription>Invalid Action</errorDescription></UPnPError></detail></s:Fault>"
					: "<u:" + action + "Response xmlns:u=\"urn:schemas-dranetia-com:service:" + service + ":1\">" + output + "</u:" + action + "Response>") + "</s:Body></s:Envelope>");
				// A failed write aborts the response and the loop carries on.
				try { ctx.Response.OutputStream.Write(body, 0, body.Length); ctx.Response.Close(); }
				catch (Exception) { ctx.Response.Abort(); }
			}
		}
	}

	/// <summary>
	/// xUnit creates one ReportingSite for every test in the class; the constructor rewrites the
	/// answers before each test.
	/// </summary>
	public class ReportingTests : IClassFixture<ReportingSite>
	{
		/// <summary>
		/// The attribute expression that the answers give Operator for live video.
		/// </summary>
		private const string Terms = "<attrexpr>\n<terms><tpTerm><name>SYS_PERM_Group</name><value>Entrances</value></tpTerm>"
			+ "<tpTerm><name>SYS_PERM_DeviceUdn</name><value>uuid:rpt-b-camera</value></tpTerm></terms>\n"
			+ "<ops><op><type>1</type><terms><term>1</term></terms></op><op><type>3</type><terms><term>2</term></terms></op></ops></attrexpr>";
		private readonly ReportingSite _site;

		public ReportingTests(ReportingSite site)
		{
			_site = site;
			// Each key only has to occur somewhere in the psql command's last argument; the first
			// row of each answer is its header.
			site.Answer("roletouser", "username|role", "alice|Admin", "alice|Operator", "bob|Operator");
			site.Answer("<> '_SearchPlayback'", "role|permissions|attrexpr", "Admin|PTZ|", "Operator|MonitorLiveVideo|" + Terms);
			site.Answer("d.name = 'MonitorLiveVideo'", "role|extra", "Admin|", "Operator|" + Terms);
			// These token sets get a header and no rows, so their pages list no roles.
			foreach (var tokenSet in new[] { "MonitorLiveAudio", "ConfigCamera", "PTZ", "SearchPlayback" })
				site.Answer("d.name = '" + tokenSet + "'", "role|extra");
			// Group values per camera UDN, used to evaluate the Entrances term.
			site.Answer("a.name = 'SYS_PERM_Group'", "values|udn", "Entrances|uuid:rpt-a-camera", "Entrances/Outside|uuid:rpt-b-camera");
		}

		[Fact]
		public void SystemReport_ListsTheDevicesByModel()
		{
			var report = _site.Generator("System Report").Generate(DeviceList.Instance);

			Assert.Equal("Settings and Totals", report.Pages.First().Title);
			var cameras = report.Pages.Single(p => p.Title == "RPT-CAM");
			Assert.StartsWith("Friendly Name (Device Count 2,", cameras.Header["Friendly Name"].Text);
			var a = cameras.Rows["uuid:rpt-a"];
			Assert.Equal("Camera A|127.0.2.10|02-00-00-00-02-a|SN-a", string.Join("|", new[] { "Friendly Name", "IP Address", "MAC Address", "Serial #" }.Select(c => a[c].Text)));
			// The column with an empty title gives an empty cell.
			Assert.Equal("", a[""].Text);
			Assert.Equal("uuid:rpt-sm", report.Pages.Single(p => p.Title == "RPT-SM").Rows.Single()["UDN"].Text);
		}

		[Fact]
		public void CameraReport_ReadsTheCamerasStreams_AndTheSmAttributes()
		{
			var page = _site.Generator("Camera Report").Generate(DeviceList.Instance).Pages.Single();

			var a = page.Rows["uuid:rpt-a-camera"];
			Assert.Equal("Lobby|7|Yes|Yes|H264|30|4000|1920x1080|MJPEG|15|900|640x480|uuid:rpt-nvr", string.Join("|", new[] { "Name", "Number", "PTZ", "Audio",
				"Format", "Framerate", "Bitrate", "Resolution", "Format2", "Framerate2", "Bitrate2", "Resolution2", "Recorder UDN" }.Select(c => a[c].Text)));
			// Camera B faults every call: no PTZ, and blank stream columns.
			var b = page.Rows["uuid:rpt-b-camera"];
			// Camera B has no CameraNumber attribute, so its number reads 0. Its configuration
			// call faults, so PTZ reads No, and it has no audio service. Without an NVR
			// association its Recorder UDN is blank.
			Assert.Equal("Camera B|0|No|No||", b["Name"].Text + "|" + b["Number"].Text + "|" + b["PTZ"].Text + "|" + b["Audio"].Text + "|" + b["Format"].Text + "|" + b["Recorder UDN"].Text);
		}

		[Fact]
		public void CameraAndRolesReport_GivesEachTokenSetsRolesPerCamera()
		{
			var report = _site.Generator("Camera and Roles Report").Generate(DeviceList.Instance);

			// One page per token set, in this order.
			Assert.Equal(new[] { "Monitor Live Video", "Monitor Live Audio", "Configure Cameras", "PTZ Control", "Search and Playback" }, report.Pages.Select(p => p.Title));
			var live = report.Pages.First();
			// Admin has no terms; Operator has the Entrances group less camera B.
			Assert.Equal("Admin, Operator", live.Rows["uuid:rpt-a-camera"]["Roles"].Text);
			Assert.Equal("Admin", live.Rows["uuid:rpt-b-camera"]["Roles"].Text);
			Assert.Equal("", report.Pages.Last().Rows["uuid:rpt-a-camera"]["Roles"].Text);
		}

		[Fact]
		public void ReportingTab_GeneratesIntoTheBrowser_AndExportsHtmlTextAndCsv()
		{
			var settings = _site.Bootstrapper.Kernel.Get<ISettings>();
			// Startup searching is switched off so showing the window does not start a device
			// search.
			settings.SearchOnStartup = settings.SmSearchOnStartup = false;
			var module = _site.Window.GetModule<SystemReportModule>();
			Assert.NotNull(module);
			_site.Window.Show();
			_site.Window.SetActiveModule(module);
			// Private controls are reached by reflection. The combo box fills asynchronously, so
			// messages are pumped until all four report types are listed.
			var types = Field<ComboBox>(module, "cboReportType");
			Pump(() => types.Items.Count == 4);
			types.SelectedItem = _site.Generator("System Report");

			Call(module, "btnGenerate_Click", null, EventArgs.Empty);
			// Generation runs in the background; the Generate button is enabled again once it
			// ends.
			Pump(() => Field<Button>(module, "btnGenerate").Enabled);
			var html = module.GetReportHtmlPath(Field<Report>(module, "_report"));
			Assert.Equal(Path.Combine(Configuration.PublicPath, "SystemReport.html"), html);
			Assert.Contains("<td>127.0.2.10</td>", File.ReadAllText(html));

			// Each entry is "export combo label|file extension|text the exported file must
			// contain".
			foreach (var format in new[] { "Web page|html|<h1>RPT-CAM</h1>", "Plain text|txt|RPT-CAM\n-------", "Comma Separated (CSV)|csv|Camera A,127.0.2.10," })
			{
				var parts = format.Split('|');
				Field<ComboBox>(module, "cboExportType").SelectedItem = parts[0];
				module.ExportDialog.FileName = Path.Combine(_site.State, "export." + parts[1]);
				Call(module, "ExportReport");
				Assert.Contains(parts[2], File.ReadAllText(module.ExportDialog.FileName));
			}
			_site.Window.Hide();
		}

		[Fact]
		public void Errors_NoSm_NoShell_AndPsqlFailing_StopTheDatabaseReports()
		{
			var netInfo = RenvetecCommon.NetworkInfo;
			var users = _site.Generator("User and Role Report");
			using (var list = new DeviceList(new SmartControlPoint(new UpnpFactory(), new SsdpProvider(netInfo)), new UpnpFactory(), netInfo))
			{
				// This generator is given a list with no SM, so it must refuse before any SSH or
				// psql work.
				var alone = (IReportGenerator)Activator.CreateInstance(users.GetType(), _site.Bootstrapper.Kernel.Get<IUpdateAgent>(), list);
				Assert.Equal("System Manager not available.", Assert.Throws<InvalidOperationException>(() => alone.Generate(list)).Message);

				using (var agent = new UpdateAgent(netInfo, new SSH(), list, new SmAttributes(), new IniConfig(), new UpnpFactory()))
				{
					// A new SSH object has no logins registered, so opening a shell on the SM
					// fails.
					var noLogin = (IReportGenerator)Activator.CreateInstance(users.GetType(), agent, DeviceList.Instance);
					Assert.Equal("Could not open an SSH shell on 127.0.2.2.", Assert.Throws<InvalidOperationException>(() => noLogin.Generate(list)).Message);
				}
			}

			var answers = Path.Combine(_site.State, "root", "answers");
			// With the answers folder moved away, the psql script finds no match and fails;
			// finally puts the folder back even when the assertion fails.
			Directory.Move(answers, answers + ".off");
			try
			{
				Assert.Contains("relation \"x\" does not exist", Assert.Throws<InvalidOperationException>(() => users.Generate(DeviceList.Instance)).Message);
			}
			finally
			{
				Directory.Move(answers + ".off", answers);
			}
			// A header of "name" where the report reads "username" must be rejected as invalid
			// data. The constructor restores the normal answer before the next test.
			_site.Answer("roletouser", "name|role", "alice|Admin");
			Assert.Equal("Unexpected or invalid data returned.", Assert.Throws<ArgumentException>(() => users.Generate(DeviceList.Instance)).Message);
		}

		/// <summary>
		/// Pumps WinForms messages every 20 ms until done returns true, and fails after 30 seconds.
		/// </summary>
		private static void Pump(Func<bool> done)
		{
			var watch = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		private static T Field<T>(object target, string name)
		{
			// Reads a private instance field by name; a missing name leaves GetField with null, so
			// the read throws.
			return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}

		private static void Call(object target, string name, params object[] args)
		{
			// Invokes a private instance method by name with the given arguments.
			target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
		}
	}
}
