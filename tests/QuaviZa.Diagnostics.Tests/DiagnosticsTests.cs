using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using QuaviZa.Diagnostics;
using QuaviZa.Diagnostics.Controllers;
using QuaviZa.Diagnostics.DiagnosticsClasses;
using QuaviZa.Diagnostics.Interfaces;
using QuaviZa.Diagnostics.Services;
using QuaviZa.Tests;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using Xunit;

namespace QuaviZa.Diagnostics.Tests
{
	/// <summary>
	/// A recorder unit on 127.0.4.2: the SSH stand-in (stubs/sshd) and its description and SOAP
	/// (DranetiaConfiguration with SSDP port 2901, RecordingSchedule with two entries).
	/// </summary>
	public sealed class RecorderUnit : IDisposable
	{
		private const string Address = "127.0.4.2";
		private const string Dranetia = "urn:schemas-dranetia-com:";
		/// <summary>
		/// A fresh random password for each fixture is given to both the SshLogin and the start
		/// script, so the login matches only this server.
		/// </summary>
		private readonly string _password = "t" + Guid.NewGuid().ToString("N");
		private readonly string _sshd = FindUp(Path.Combine("stubs", "sshd"));
		/// <summary>
		/// The same folder is passed to both the start and the stop script, and Dispose deletes it
		/// at the end.
		/// </summary>
		private readonly string _state = Path.Combine("/var/tmp", "diagnostics-tests-sshd-" + Guid.NewGuid().ToString("N"));
		private readonly HttpListener _http = new HttpListener();

		public RecorderUnit()
		{
			Login = new SshLogin("root", new[] { _password });
			// A non-zero exit from the start script aborts the fixture, and the message points to
			// the state folder for diagnosis.
			if (Run("start", Address, _password, _state, "nvr") != 0)
				throw new InvalidOperationException("The SSH stand-in did not start; see " + _state);
			// Binding to port 0 makes the OS choose a free port on this address. The probe stops
			// at once so that HttpListener can take that port.
			var probe = new TcpListener(IPAddress.Parse(Address), 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			_http.Prefixes.Add("http://" + Address + ":" + port + "/");
			_http.Start();
			// The thread is a background thread so it cannot keep the test process alive. Serve
			// returns once Close makes GetContext throw.
			new Thread(Serve) { IsBackground = true }.Start();
			// The description is fetched over HTTP, so the listener and its thread must already be
			// running at this point.
			Device = new RenvetecDevice(new UpnpFactory().FromDescription(new Uri("http://" + Address + ":" + port + "/desc.xml")).RootDevice);
		}

		public SshLogin Login { get; private set; }

		public RenvetecDevice Device { get; private set; }

		/// <summary>
		/// Each manager gets a new SSH with only this unit's login, and the caller disposes it.
		/// </summary>
		public SshManager NewSshManager()
		{
			var ssh = new SSH();
			ssh.AddLogins(new[] { Login });
			return new SshManager(ssh);
		}

		public void Dispose()
		{
			_http.Close();
			Run("stop", Address, _state);
			// Leftover files in the state folder are ignored, so cleanup cannot fail a test run.
			try { Directory.Delete(_state, true); } catch (IOException) { }
		}

		/// <summary>
		/// Walks up from the build folder until the relative path exists beneath it. For example,
		/// from /r/tests/bin/Debug/ it checks Debug, then bin, then tests, then /r. Past the root,
		/// GetDirectoryName returns null, and a DirectoryNotFoundException is thrown.
		/// </summary>
		public static string FindUp(string relative)
		{
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, relative)))
				dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new DirectoryNotFoundException(relative);
			return Path.Combine(dir, relative);
		}

		private int Run(string script, params string[] args)
		{
			// The script path is quoted, but the arguments are joined with plain spaces. Every
			// argument passed here is a space-free address, password, path or word.
			using (var process = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(_sshd, script) + "\" " + string.Join(" ", args)) { UseShellExecute = false }))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Only the "Basic" type uses the standard UPnP namespace, and every other type uses the
		/// Dranetia one. Child devices are nested inside the deviceList.
		/// </summary>
		private static string Dev(string type, string udn, string name, string services, string children = "")
		{
			return "<device><deviceType>" + (type == "Basic" ? "urn:schemas-upnp-org:" : Dranetia) + "device:" + type + ":1</deviceType><friendlyName>" + name
				+ "</friendlyName><modelName>NVR-100</modelName><UDN>" + udn + "</UDN><serviceList>" + services + "</serviceList><deviceList>" + children + "</deviceList></device>";
		}

		/// <summary>
		/// All three URLs come from the service name, so a request to /ctl/RecordingSchedule
		/// belongs to the RecordingSchedule service.
		/// </summary>
		private static string Svc(string name)
		{
			return "<service><serviceType>" + Dranetia + "service:" + name + ":1</serviceType><serviceId>urn:dranetia-com:serviceId:" + name + "-1</serviceId>"
				+ "<SCPDURL>/scpd/" + name + "</SCPDURL><controlURL>/ctl/" + name + "</controlURL><eventSubURL>/evt/" + name + "</eventSubURL></service>";
		}

		private static string Answer(HttpListenerContext ctx)
		{
			// The tree is a Basic root with the configuration and locator services. Under it sits
			// a Dranetia device whose children are a recorder with RecordingSchedule and a camera
			// with VideoOutput.
			if (ctx.Request.Url.AbsolutePath == "/desc.xml")
				return "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>"
					+ Dev("Basic", "uuid:diag", "Unit", Svc("DranetiaConfiguration") + Svc("SystemManagerLocator"),
						Dev("Dranetia", "uuid:diag-dranetia", "Unit", "", Dev("NetworkVideoRecorder", "uuid:diag-nvr", "Recorder", Svc("RecordingSchedule"))
							+ Dev("Camera", "uuid:diag-camera", "Lobby", Svc("VideoOutput")))) + "</root>";
			// The SOAPACTION header has the form "serviceType#Action" inside quotes. The part
			// before '#' becomes the namespace of the reply. A header with no '#' makes Substring
			// throw, and Serve then aborts that response.
			var action = (ctx.Request.Headers["SOAPACTION"] ?? "").Trim('"');
			var service = action.Substring(0, action.IndexOf('#'));
			action = action.Substring(action.IndexOf('#') + 1);
			string output;
			// The inner XML is escaped so it travels as text inside the output element. It lists
			// SSDP ports 1900 and 2901.
			if (action == "GetConfiguration")
				output = "<dranetiaConfig>" + SecurityElement.Escape("<configurations><configuration section=\"Dranetia\"><ssdp ttl=\"2\">"
					+ "<port in=\"1\" out=\"1\" search=\"1\">1900</port><port in=\"1\" out=\"1\" search=\"1\">2901</port></ssdp></configuration></configurations>") + "</dranetiaConfig>";
			else if (action == "QuerySchedule")
				output = "<recordSchedule>" + SecurityElement.Escape("<recordSchedule><scheduleEntries><scheduleEntry>1</scheduleEntry>"
					+ "<scheduleEntry>2</scheduleEntry></scheduleEntries></recordSchedule>") + "</recordSchedule>";
			else
			{
				// Any action other than the two handled ones gets HTTP 500 with a UPnP fault
				// carrying error code 401.
				ctx.Response.StatusCode = 500;
				return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault><faultcode>s:Client</faultcode>"
					+ "<faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>401</errorCode>"
					+ "<errorDescription>Invalid Action</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>";
			}
			ctx.Response.ContentType = "text/xml";
			return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:" + action + "Response xmlns:u=\""
				+ service + "\">" + output + "</u:" + action + "Response></s:Body></s:Envelope>";
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try { ctx = _http.GetContext(); }
				catch (Exception) { return; }
				try
				{
					// The request body is read and discarded before the reply is written.
					new StreamReader(ctx.Request.InputStream).ReadToEnd();
					var bytes = Encoding.UTF8.GetBytes(Answer(ctx));
					// The length is taken from the UTF-8 bytes, not from the string, because the
					// two counts differ for any non-ASCII text.
					ctx.Response.ContentLength64 = bytes.Length;
					ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
					ctx.Response.Close();
				}
				catch (Exception) { ctx.Response.Abort(); }
			}
		}
	}

	/// <summary>
	/// Classes in the same xUnit collection share ProgramFixture and never run in parallel, so they
	/// cannot disturb each other's kernel state.
	/// </summary>
	[Collection("Program")]
	public class DiagnosticsTests : IClassFixture<RecorderUnit>
	{
		private readonly ProgramFixture _program;
		private readonly RecorderUnit _unit;

		public DiagnosticsTests(ProgramFixture program, RecorderUnit unit)
		{
			_program = program;
			_unit = unit;
			// Diagnostics taken from the kernel reach the unit through the kernel's shared SSH, so
			// that SSH needs this unit's login.
			_program.Bootstrapper.Kernel.Get<SSH>().AddLogins(new[] { _unit.Login });
		}

		private IDiagnostic Check(string name)
		{
			// Single throws if no diagnostic, or more than one, has this name.
			return _program.Bootstrapper.Kernel.GetAll<IDiagnostic>().Single(d => d.Name == name);
		}

		private static string HtmlLog(DiagnosticResult result)
		{
			var text = new StringWriter();
			using (var writer = new Html5LogWriter(text))
				result.ReportPage.Accept(writer);
			return text.ToString();
		}

		/// <summary>
		/// Counts non-overlapping occurrences from the length removed. For example, "&lt;tr
		/// class=a&gt;&lt;tr class=b&gt;" (24 characters) with part "&lt;tr class=" (10) leaves
		/// "a&gt;b&gt;" (4), and (24-4)/10 gives 2. The part must not be empty.
		/// </summary>
		private static int Count(string text, string part)
		{
			return (text.Length - text.Replace(part, "").Length) / part.Length;
		}

		[Fact]
		public void Controller_RunsTheApplicableChecksOnTheDevice_EachResultWithItsPageAndHtmlLog()
		{
			var kernel = _program.Bootstrapper.Kernel;
			var checks = kernel.Get<DiagnosticsController>().ApplicableDiagnostics(_unit.Device).ToList();
			var controller = kernel.Get<DiagnosticResultsController>();
			// Completions arrive on other threads, and the blocking collection lets the test wait
			// for each one with a timeout.
			var done = new BlockingCollection<DiagnosticResult>();
			controller.OneCompleted += (s, e) => done.Add(e.DiagnosticResult);

			checks.ForEach(check => controller.Create(_unit.Device, check));

			DiagnosticResult result;
			// Waits for exactly one completion per check, up to 120 s each. The message reports
			// how many checks finished before the wait gave up.
			for (var i = 0; i < checks.Count; i++)
				Assert.True(done.TryTake(out result, 120000), "Only " + i + " of " + checks.Count + " checks finished.");
			var results = controller.All(_unit.Device);
			// Both sides are sorted by name, so the order in which the checks finish does not
			// matter.
			Assert.Equal(checks.OrderBy(c => c.Name), results.Select(r => r.Diagnostic).OrderBy(c => c.Name));
			foreach (var r in results)
			{
				var html = HtmlLog(r);
				Assert.Contains("<h1>" + r.Diagnostic.Name + "</h1>", html);
				// Each row of the report page must appear as exactly one table row in the HTML.
				Assert.Equal(r.ReportPage.Rows.Count, Count(html, "<tr class="));
			}
			Func<string, DiagnosticOverallResult> resultOf = name => results.Single(r => r.Diagnostic.Name == name).Result;
			Assert.Equal(DiagnosticOverallResult.Pass, resultOf("recorder has schedule"));
			Assert.Equal(DiagnosticOverallResult.Pass, resultOf("has correct ssdp config"));
			Assert.Equal(DiagnosticOverallResult.Fail, resultOf("cameras have nvr associations"));
			// The unit's recorder service runs, and its PostgreSQL knows its users but holds no
			// recorder database.
			Assert.Equal(DiagnosticOverallResult.Pass, resultOf("all services running"));
			Assert.Equal(DiagnosticOverallResult.Pass, resultOf("postgres check"));
			Assert.Equal(DiagnosticOverallResult.Fail, resultOf("recorder has database entries"));
		}

		[Fact]
		public void ShellChecks_ReadTheUnitsAnswers_NotItsShellErrors()
		{
			using (var ssh = _unit.NewSshManager())
			{
				// The unit has no rc file and no config folder, so nothing is wrong.
				Assert.Equal(DiagnosticOverallResult.Pass, new LocatorBypass(ssh).Run(_unit.Device).Result);
				Assert.Equal(DiagnosticOverallResult.Pass, new ValidateConfig(ssh).Run(_unit.Device).Result);
			}
			// Today's kernels give shmmax as an unsigned value above Int64.MaxValue.
			var enough = ulong.Parse(File.ReadAllText("/proc/sys/kernel/shmmax").Trim()) >= 8000000000;
			Assert.Equal(enough ? DiagnosticOverallResult.Pass : DiagnosticOverallResult.Fail, Check("sm has insufficient shared memory").Run(_unit.Device).Result);
		}

		[Fact]
		public void TimeZoneCheck_WithoutASystemManager_IsIndeterminate()
		{
			var result = Check("has consistent time zones").Run(_unit.Device);
			Assert.Equal(DiagnosticOverallResult.Indeterminate, result.Result);
			// Only the last row of the report is checked, and it must carry the reason for the
			// indeterminate result.
			Assert.Equal("Could not find time zone settings for System Manager", result.ReportPage.Rows.Last()["message"].Text);
		}

		[Fact]
		public void HtmlLog_ShowsTheDescriptionOnce()
		{
			var check = Check("has non typical service ids");
			var html = HtmlLog(check.Run(_unit.Device));
			// The description must appear exactly once in the HTML.
			Assert.Equal(1, Count(html, check.Description));
		}
	}
}
