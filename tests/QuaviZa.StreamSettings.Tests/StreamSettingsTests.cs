/*
 * Runs StreamSettingsViewModel against an in-process camera unit and checks its grid, filters and
 * commands. Ui keeps one message-loop thread, and the tests marshal view-model work to it.
 * CameraSite publishes a camera in a parsed UPnP description and answers its SOAP calls over an
 * HttpListener. It keeps two streams as XML that those calls read and change, and it records each
 * call so tests can check what the view model sent. A UnitList hands the view model that unit
 * alone and can announce its removal. Tests activate the tab, change rows on the UI thread, then
 * poll with Ui.Until for the asynchronous results.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Subjects;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using Xunit;

namespace QuaviZa.StreamSettings.Tests
{
	/// <summary>
	/// The view models as the module runs them: built on a UI thread of their own that runs its
	/// messages (their ObserveOn(Control) and the main-thread scheduler post there).
	/// </summary>
	public static class Ui
	{
		/// <summary>
		/// Created on the loop thread; Invoke on it runs a delegate there and blocks the caller
		/// until it returns.
		/// </summary>
		private static readonly Control Control;

		static Ui()
		{
			var ready = new ManualResetEvent(false);
			Control control = null;
			// The thread creates the control itself, so the control's handle belongs to this
			// thread's message loop.
			new Thread(() =>
			{
				control = new Control();
				// Forces the handle to exist, since Invoke needs a handle before it can post to
				// the thread.
				control.CreateControl();
				ready.Set();
				Application.Run();
			}) { IsBackground = true }.Start();
			// The field is set only after the handle exists, so Run never sees a null or
			// handle-less control.
			ready.WaitOne();
			Control = control;
			// Reads ReactiveUI's main-thread scheduler on the loop thread before any view model is
			// built.
			Run(() => ReactiveUI.RxApp.MainThreadScheduler);
		}

		/// <summary>
		/// Synchronous, so whatever the action changed is visible to the caller once Run returns.
		/// </summary>
		public static void Run(Action action) => Control.Invoke(action);

		/// <summary>
		/// The cast is needed because Control.Invoke returns object.
		/// </summary>
		public static T Run<T>(Func<T> function) => (T)Control.Invoke(function);

		/// <summary>Waits (at most 20 s) until the condition, read on the UI thread, holds.</summary>
		public static bool Until(Func<bool> condition) => SpinWait.SpinUntil(() => Run(condition), 20000);
	}

	/// <summary>
	/// The device list as the view model reads it, holding only the test's unit. (The program's
	/// DeviceList listens for SSDP on port 2901 and would take in the units other test runs
	/// announce.)
	/// </summary>
	public sealed class UnitList : IDeviceList
	{
		/// <summary>
		/// The stream behind Changed, pushed to only by Remove.
		/// </summary>
		private readonly Subject<DeviceListNotificationEventArgs> _changed = new Subject<DeviceListNotificationEventArgs>();
		public RenvetecDevice Unit;

		public IObservable<DeviceListNotificationEventArgs> Changed => _changed;
		public event EventHandler<DeviceListNotificationEventArgs> CollectionChanged;
		/// <summary>
		/// A fresh array on each call, empty once Remove has swapped the field to null with
		/// Interlocked.Exchange; the Removed notification carries the old value, so a second Remove
		/// would send null.
		/// </summary>
		public IEnumerable<RenvetecDevice> GetRenvetecDevices() => Unit == null ? new RenvetecDevice[0] : new[] { Unit };

		/// <summary>The unit leaves, as a device the list drops.</summary>
		public void Remove() => _changed.OnNext(new DeviceListNotificationEventArgs(Interlocked.Exchange(ref Unit, null), DeviceListNotificationAction.Removed));

		public IEnumerator<RenvetecDevice> GetEnumerator() => GetRenvetecDevices().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		/// <summary>
		/// The remaining lookups throw NotSupportedException, so a view-model path that needs them
		/// fails the test at once.
		/// </summary>
		public IEnumerable<RenvetecDevice> GetRenvetecDevices(IDeviceFilter filter) => throw new NotSupportedException();
		public IEnumerable<DevicePair> GetDevicePairs() => throw new NotSupportedException();
		public IEnumerable<DevicePair> GetDevicePairs(IDeviceFilter filter, string deviceType) => throw new NotSupportedException();
		public IEnumerable<DevicePair> GetDevicePairs(string deviceType) => throw new NotSupportedException();
		public RenvetecDevice GetDevice(string udn) => throw new NotSupportedException();
		public void MakeDevicesOffline(IPAddress address) => throw new NotSupportedException();
	}

	/// <summary>
	/// A camera unit on one 127.0.7.x address: a Basic root holding a device:Camera:1 whose
	/// StreamConfiguration:1 (SOAP on port 80) keeps two streams in memory, each with the options it
	/// offers. The view model runs over a list holding only this unit. With a second camera, that
	/// one's control URL is gone (HTTP 404).
	/// </summary>
	public sealed class CameraSite : IDisposable
	{
		/// <summary>
		/// Bound to port 80 of the site's own 127.0.7.x address, so sites of tests running at the
		/// same time use different prefixes.
		/// </summary>
		private readonly HttpListener _listener = new HttpListener();
		/// <summary>
		/// One "action argument" string per SOAP call, in arrival order, such as "GetStream 0" or
		/// "DeleteStream 1".
		/// </summary>
		public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
		/// <summary>
		/// Stream ids 0 and 1 are also indexes into this array; each options block lists what that
		/// stream accepts, with the bitrate as a min–max range.
		/// </summary>
		public readonly XElement[] Streams =
		{
			XElement.Parse("<stream><id>0</id><encoding>H264</encoding><resolution>1920x1080</resolution><framerate>30</framerate><bitrate>4000000</bitrate>" +
			               "<options><encoding>H264</encoding><encoding>MJPEG</encoding><resolution>1920x1080</resolution><resolution>1280x720</resolution>" +
			               "<framerate>30</framerate><framerate>15</framerate><bitrate><min>1000000</min><max>6000000</max></bitrate></options></stream>"),
			XElement.Parse("<stream><id>1</id><encoding>MJPEG</encoding><resolution>640x360</resolution><framerate>30</framerate><bitrate>1000000</bitrate>" +
			               "<options><encoding>MJPEG</encoding><resolution>640x360</resolution><framerate>30</framerate><framerate>25</framerate>" +
			               "<bitrate><min>500000</min><max>2000000</max></bitrate></options></stream>")
		};
		public readonly UnitList List = new UnitList();
		public readonly StreamSettingsViewModel ViewModel;
		/// <summary>
		/// The one action name answered with a fault; tests set it before the call is made.
		/// </summary>
		public string Faults = "";

		public CameraSite(string ip, bool secondCamera = false)
		{
			// Listening starts before the view model exists, so its first calls are answered.
			_listener.Prefixes.Add("http://" + ip + ":80/");
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();

			var udn = "uuid:ss-" + ip.Split('.').Last();
			// Builds one camera device whose control URL is "/" plus control; only "/ctl" is
			// answered, so the "gone" camera's calls get 404.
			Func<string, string, string> camera = (name, control) => "<device><deviceType>urn:schemas-dranetia-com:device:Camera:1</deviceType><friendlyName>" + name
				+ "</friendlyName><modelName>IPC-300S</modelName><UDN>" + udn + "-" + control + "</UDN><serviceList><service><serviceType>urn:schemas-dranetia-com:service:"
				+ "StreamConfiguration:1</serviceType><serviceId>urn:dranetia-com:serviceId:StreamConfiguration</serviceId><SCPDURL>/scpd</SCPDURL><controlURL>/" + control
				+ "</controlURL><eventSubURL>/evt</eventSubURL></service></serviceList></device>";
			var xml = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><device><deviceType>"
				+ "urn:schemas-upnp-org:device:Basic:1</deviceType><friendlyName>Unit</friendlyName><UDN>" + udn + "</UDN><deviceList>" + camera("Gate", "ctl")
				+ (secondCamera ? camera("Gate 2", "gone") : "") + "</deviceList></device></root>";
			// The description is parsed from the string above, not fetched; the Uri is given as
			// its location on the site's address and port.
			List.Unit = new RenvetecDevice(new UpnpFactory().FromDescriptionXml(xml, new Uri("http://" + ip + ":80/d.xml")).RootDevice);
			// Built on the UI thread, like later view-model work in these tests.
			ViewModel = Ui.Run(() => new StreamSettingsViewModel(List, SmAttributes.Instance));
		}

		/// <summary>Becomes the active tab and waits for the grid and the filters to fill.</summary>
		public CameraStreamViewModel[] Activate()
		{
			// Activation starts the reads; the wait needs two rows, two channel filters and two
			// filtered rows before it returns.
			Ui.Run(() => ViewModel.IsActive = true);
			Assert.True(Ui.Until(() => ViewModel.StreamViewModels.Count == 2 && ViewModel.ChannelFilters?.Count == 2 && ViewModel.FilteredStreamViewModels.Count == 2));
			// Sorted by StreamNumber, so index 0 is the row of stream id 0, which the first test
			// expects as number 1.
			return Ui.Run(() => ViewModel.StreamViewModels.OrderBy(s => s.StreamNumber).ToArray());
		}

		public void Dispose()
		{
			// The view model goes first, then the listener, whose Close ends Serve.
			ViewModel.Dispose();
			_listener.Close();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext ctx;
				// Close makes GetContext throw, which ends the loop and the thread.
				try { ctx = _listener.GetContext(); }
				catch (Exception) { return; }
				string body;
				// The body is read in full before the path is checked or any answer is written.
				using (var reader = new StreamReader(ctx.Request.InputStream)) body = reader.ReadToEnd();
				// Any path but /ctl, including the camera at /gone, gets 404 with an empty body.
				if (ctx.Request.Url.AbsolutePath != "/ctl") ctx.Response.StatusCode = 404;
				var bytes = Encoding.UTF8.GetBytes(ctx.Response.StatusCode == 404 ? "" : Answer(ctx, body));
				// If the client has gone, the write throws and Abort drops the connection.
				try { ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close(); }
				catch (Exception) { ctx.Response.Abort(); }
			}
		}

		/// <summary>
		/// GetStreams and GetStream give the streams as kept; SetStream takes a stream's settings,
		/// DeleteStream empties its encoding. An action named in Faults answers a UPnP fault.
		/// </summary>
		private string Answer(HttpListenerContext ctx, string body)
		{
			// The first element inside the SOAP Body is the action, and its first child's text is
			// the only argument used.
			var call = XElement.Parse(body).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
			// Null for an action without arguments, so its logged call ends in a space.
			var arg = call.Elements().Select(e => e.Value).FirstOrDefault();
			var action = call.Name.LocalName;
			// Logged before any fault, so a faulted call still shows in Calls.
			Calls.Enqueue(action + " " + arg);
			const string envelope = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{0}</s:Body></s:Envelope>";
			ctx.Response.ContentType = "text/xml";
			// Answers HTTP 500 with UPnP error 501 and leaves the kept streams untouched.
			if (Faults == action)
			{
				ctx.Response.StatusCode = 500;
				return string.Format(envelope, "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">"
					+ "<errorCode>501</errorCode><errorDescription>Action Failed</errorDescription></UPnPError></detail></s:Fault>");
			}
			var output = "";
			// Within Answer, reads and changes of the kept XML happen under this lock;
			// DeleteStream only empties the indexed stream's encoding, which later GetStream
			// answers then show.
			lock (Streams)
			{
				// GetStreams escapes the streams into text, so they travel as one string value,
				// not as child elements; GetStream's argument is the index, e.g. "0".
				if (action == "GetStreams")
					output = "<streamList>" + SecurityElement.Escape(string.Concat(Streams.Select(s => s.ToString(SaveOptions.DisableFormatting)))) + "</streamList>";
				else if (action == "GetStream")
					output = "<stream>" + SecurityElement.Escape(Streams[int.Parse(arg)].ToString(SaveOptions.DisableFormatting)) + "</stream>";
				else if (action == "SetStream")
				{
					// The argument is a whole stream element sent as text, and its id picks the
					// kept stream.
					var stream = XElement.Parse(arg);
					var kept = Streams[(int)stream.Element("id")];
					// Drops the kept settings but keeps id and options, then puts the sent
					// settings after id, so options stays last; after SaveAll, stream 0 reads id,
					// H264, 1280x720, 30, 4000000, then options.
					kept.Elements().Where(e => e.Name != "id" && e.Name != "options").Remove();
					kept.Element("id").AddAfterSelf(stream.Elements().Where(e => e.Name != "id"));
				}
				else if (action == "DeleteStream")
					Streams[int.Parse(arg)].Element("encoding").Value = "";
			}
			// Every answered action gets a <Action>Response in the service's namespace, empty
			// unless it returned streams.
			return string.Format(envelope, "<u:" + action + "Response xmlns:u=\"urn:schemas-dranetia-com:service:StreamConfiguration:1\">" + output + "</u:" + action + "Response>");
		}
	}

	public class StreamSettingsTests
	{
		[Fact]
		public void Activate_ReadsEveryStreamOfTheCamera_AndBuildsTheFilters()
		{
			using (var site = new CameraSite("127.0.7.10"))
			{
				var first = site.Activate()[0];

				// Stream id 0 is row number 1, and its values come straight from the kept XML.
				Assert.Equal(new object[] { 1, "Gate", "IPC-300S", "127.0.7.10", "H264", "1920x1080", 30f, 4000000, false },
					Ui.Run(() => new object[] { first.StreamNumber, first.CameraName, first.Model, first.Hostname, first.CurrentEncoding, first.CurrentResolution.ToString(),
						first.CurrentFramerate, first.CurrentBitrate, first.SettingsChanged }));
				// The empty encoding comes first, ahead of the encodings the stream offers.
				Assert.Equal(new[] { "", "H264", "MJPEG" }, first.Encodings);
				// Bitrates run from the options' min to max in 100000 steps: 1000000, 1100000, …,
				// 5900000 at index 49, ending at 6000000, 51 entries in all.
				Assert.Equal(new[] { 1000000, 1100000, 5900000, 6000000 }, new[] { first.Bitrates[0], first.Bitrates[1], first.Bitrates[49], first.Bitrates.Last() });
				// The filters hold both streams' resolutions without repeats, smallest first:
				// 640x360 from stream id 1, the other two from stream id 0.
				Assert.Equal("640x360 1280x720 1920x1080", Ui.Run(() => string.Join(" ", site.ViewModel.ResolutionFilters.Select(f => f.ValueText))));
				// Stream id 0 gives 15 and 30, and stream id 1 adds 25, sorted as numbers.
				Assert.Equal("15 25 30", Ui.Run(() => string.Join(" ", site.ViewModel.FramerateFilters.Select(f => f.ValueText))));

				Ui.Run(() => site.ViewModel.IsActive = false);
				// Leaving the tab empties the grid.
				Assert.True(Ui.Until(() => site.ViewModel.StreamViewModels.Count == 0));
			}
		}

		[Fact]
		public void Filters_KeepTheStreamsThatMatchEveryCategory()
		{
			using (var site = new CameraSite("127.0.7.11"))
			{
				site.Activate();

				// Only stream id 1 offers 640x360, so it alone stays.
				Ui.Run(() => site.ViewModel.ResolutionFilters.Single(f => f.ValueText == "640x360").Enabled = true);

				Assert.True(Ui.Until(() => site.ViewModel.FilteredStreamViewModels.Count == 1 && site.ViewModel.TotalSelectedCameras == 1));
				Assert.Equal(2, Ui.Run(() => site.ViewModel.FilteredStreamViewModels[0].StreamNumber));
				// The global framerate choices follow the filtered rows: stream id 1 offers 25 and
				// 30.
				Assert.Equal(new[] { 25f, 30f }, Ui.Run(() => site.ViewModel.GlobalFramerates));

				// A channel filter for number 1 excludes the remaining row, number 2, so filters
				// of different categories must all match.
				Ui.Run(() => site.ViewModel.ChannelFilters.Single(f => f.Value == 1).Enabled = true);
				Assert.True(Ui.Until(() => site.ViewModel.FilteredStreamViewModels.Count == 0));
			}
		}

		[Fact]
		public void ApplyToGrid_GivesTheGlobalValueToTheRowsThatOfferIt()
		{
			using (var site = new CameraSite("127.0.7.12"))
			{
				var rows = site.Activate();

				// Only rows[1] offers 25; rows[0] offers 30 and 15.
				Ui.Run(() => { site.ViewModel.ApplyGlobalFramerate = true; site.ViewModel.GlobalFramerate = 25; site.ViewModel.ApplyToGrid.Execute(null); });

				Assert.True(Ui.Until(() => rows[1].CurrentFramerate == 25 && rows[1].SettingsChanged && rows[1].MatchesGlobals));
				Assert.Equal(30f, rows[0].CurrentFramerate);
				Assert.False(rows[0].SettingsChanged);
				// Applying to the grid edits the rows only; nothing is written to the camera.
				Assert.DoesNotContain(site.Calls, c => c.StartsWith("SetStream"));
			}
		}

		[Fact]
		public void SaveAll_WritesTheChangedStreams_AndDeletesOneWithNoEncoding()
		{
			using (var site = new CameraSite("127.0.7.13"))
			{
				var rows = site.Activate();

				// rows[0] takes 1280x720, and rows[1]'s encoding becomes the empty choice, which
				// makes SaveAll delete it.
				Ui.Run(() => { rows[0].CurrentResolution = rows[0].Resolutions.Single(r => r.Width == 1280); rows[1].CurrentEncoding = ""; });
				Assert.True(Ui.Until(() => rows.All(r => r.SettingsChanged)));
				Ui.Run(() => site.ViewModel.SaveAll.Execute(null));

				// "GetStream " with a trailing space leaves out GetStreams; two read-backs means
				// each saved stream was read again.
				Assert.True(Ui.Until(() => rows.All(r => !r.SettingsChanged) && site.Calls.Count(c => c.StartsWith("GetStream ")) == 2));
				// Only the part before options is compared, as the SetStream handler left it.
				Assert.Equal("<stream><id>0</id><encoding>H264</encoding><resolution>1280x720</resolution><framerate>30</framerate><bitrate>4000000</bitrate>",
					site.Streams[0].ToString(SaveOptions.DisableFormatting).Split(new[] { "<options>" }, StringSplitOptions.None)[0]);
				Assert.Contains("DeleteStream 1", site.Calls);
				// The deleted stream reads back with an empty encoding, and its resolution choice
				// is disabled.
				Assert.Equal("", Ui.Run(() => rows[1].CurrentEncoding));
				Assert.False(Ui.Run(() => rows[1].ResolutionsEnabled));
			}
		}

		[Fact]
		public void ResetGrid_ReadsTheChangedStreamsBack()
		{
			using (var site = new CameraSite("127.0.7.14"))
			{
				var rows = site.Activate();
				// 15 is among stream id 0's options.
				Ui.Run(() => rows[0].CurrentFramerate = 15);
				Assert.True(Ui.Until(() => rows[0].SettingsChanged));

				Ui.Run(() => site.ViewModel.ResetGrid.Execute(null));

				Assert.True(Ui.Until(() => rows[0].CurrentFramerate == 30 && !rows[0].SettingsChanged));
				// Only the changed row is read back; stream 1 is not asked for.
				Assert.Equal(new[] { "GetStream 0" }, site.Calls.Where(c => c.StartsWith("GetStream ")));
			}
		}
	}

	public class StreamSettingsErrorTests
	{
		[Fact]
		public void ACameraThatCannotListItsStreams_GivesNoRows()
		{
			using (var site = new CameraSite("127.0.7.20"))
			{
				// Set before activation, so the first listing already faults.
				site.Faults = "GetStreams";
				Ui.Run(() => site.ViewModel.IsActive = true);

				// Waits on the call itself rather than the grid, since no row is expected; the
				// argument logged is "video".
				Assert.True(SpinWait.SpinUntil(() => site.Calls.Contains("GetStreams video"), 20000));
				// Leaves time for rows to appear if any were going to, before the count is
				// checked.
				Thread.Sleep(1500);
				Assert.Equal(0, Ui.Run(() => site.ViewModel.StreamViewModels.Count));
			}
		}

		[Fact]
		public void ACameraThatCannotBeReached_LeavesTheOtherCamerasRows()
		{
			// The second camera's /gone answers 404, while the first camera still gives both rows,
			// both named Gate.
			using (var site = new CameraSite("127.0.7.23", true))
				Assert.Equal(new[] { "Gate", "Gate" }, site.Activate().Select(r => r.CameraName));
		}

		[Fact]
		public void AFailedApply_KeepsTheEdit_AndReportsTheFault()
		{
			using (var site = new CameraSite("127.0.7.21"))
			{
				var rows = site.Activate();
				// Set after activation, so the reads succeed and only the write faults.
				site.Faults = "SetStream";
				Exception error = null;
				// Subscribed before Execute so the fault is not missed.
				rows[0].Apply.ThrownExceptions.Subscribe(e => error = e);

				Ui.Run(() => { rows[0].CurrentFramerate = 15; rows[0].Apply.Execute(null); });

				Assert.True(Ui.Until(() => error != null));
				Assert.IsType<SoapException>(error);
				// The row keeps 15 and stays marked as changed.
				Assert.True(Ui.Run(() => rows[0].SettingsChanged && rows[0].CurrentFramerate == 15));
				// The kept stream still holds 30, since the fault is answered before any change.
				Assert.Equal("30", (string)site.Streams[0].Element("framerate"));
			}
		}

		[Fact]
		public void ACameraThatLeavesTheList_LeavesTheGrid()
		{
			using (var site = new CameraSite("127.0.7.22"))
			{
				site.Activate();

				// Pushes Removed on Changed from the test thread; the wait then reads the row
				// count on the UI thread.
				site.List.Remove();

				Assert.True(Ui.Until(() => site.ViewModel.StreamViewModels.Count == 0));
			}
		}
	}
}
