/*
 * Tests for the recording-schedule view model, run against an in-process HTTP listener that
 * answers as one recorder unit. Site parses a description of that unit into a private DeviceList
 * and builds the view model over it. Its listener answers RecordingSchedule SOAP calls and, for
 * NSM models, REST requests, and queues every change request into Soap or Rest for tests to
 * inspect. Tests set Schedule through Entries before Load, because QuerySchedule answers from that
 * field; they then edit the view models and call Save. Dispose waits for the reload that follows a
 * save before it closes the listener and the list.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec.Nsm;
using SeldaVio.Renvetec.Recording;
using UtilitiesBase;
using Xunit;

namespace QuaviZa.RecordingSchedules.Tests
{
	/// <summary>
	/// A recorder unit on one 127.0.6.x address: a Basic root holding the NetworkVideoRecorder
	/// (RecordingSchedule:2 over SOAP on port 80) and a camera; as an NSM (its model name) it also
	/// answers the NSM REST interface on port 10000. The view models run over a device list of
	/// their own holding only this unit.
	/// </summary>
	public sealed class Site : IDisposable
	{
		/// <summary>
		/// One listener serves the SOAP port and, for NSM models, the REST port; Serve chooses the
		/// handler by the request's port.
		/// </summary>
		private readonly HttpListener _listener = new HttpListener();
		/// <summary>
		/// Each entry is "action firstArgument" for one SOAP call other than QuerySchedule, in
		/// arrival order. Reloads therefore never add to it, so Assert.Single sees only the change.
		/// </summary>
		public readonly ConcurrentQueue<string> Soap = new ConcurrentQueue<string>();
		/// <summary>
		/// Each entry is "METHOD url body" for one non-GET REST request; GETs are not recorded.
		/// </summary>
		public readonly ConcurrentQueue<string> Rest = new ConcurrentQueue<string>();
		/// <summary>
		/// Both are derived from the last octet of the address: an address ending in ".10" gives
		/// "uuid:rs-10-nvr" and "uuid:rs-10-camera".
		/// </summary>
		public readonly string Nvr, Camera;
		public readonly DeviceList List;
		public readonly RecordingSchedulesViewModel ViewModel;
		/// <summary>
		/// Read again on every QuerySchedule, so a change shows on the next load. Left empty, it
		/// gives an empty recordSchedule element.
		/// </summary>
		public string Schedule = "";
		/// <summary>
		/// When set, every action except QuerySchedule answers HTTP 500 with a UPnP fault, so
		/// loading still works while saving fails.
		/// </summary>
		public bool Faults;

		public Site(string ip, string model)
		{
			// The tests use different addresses, so UDNs and listener prefixes differ from one
			// Site to the next.
			var udn = "uuid:rs-" + ip.Split('.').Last();
			Nvr = udn + "-nvr"; Camera = udn + "-camera";
			_listener.Prefixes.Add("http://" + ip + ":80/");
			// Only models whose name starts with "NSM" get the REST prefix; for other models this
			// listener does not take requests on port 10000.
			if (model.StartsWith("NSM"))
				_listener.Prefixes.Add("http://" + ip + ":10000/");
			_listener.Start();
			// A background thread, so a test that never disposes does not keep the process alive.
			// It starts before the device is added, so the view model's first calls find a
			// listener.
			new Thread(Serve) { IsBackground = true }.Start();

			// Builds one device element: the Basic type uses the upnp-org schema and every other
			// type the vendor schema. Each device carries the same model name.
			Func<string, string, string, string> device = (type, id, inner) => "<device><deviceType>urn:schemas-" + (type == "Basic" ? "upnp-org" : "dranetia-com")
				+ ":device:" + type + ":1</deviceType><friendlyName>" + type + "</friendlyName><modelName>" + model + "</modelName><UDN>" + id + "</UDN>" + inner + "</device>";
			// The root holds two devices: the NVR, with RecordingSchedule version 2, and the
			// camera, with video, audio and motion services at version 1.
			var xml = device("Basic", udn, "<deviceList>" + device("NetworkVideoRecorder", Nvr, "<serviceList>" + Svc("RecordingSchedule", 2) + "</serviceList>")
				+ device("Camera", Camera, "<serviceList>" + Svc("VideoOutput", 1) + Svc("AudioOutput", 1) + Svc("MotionDetection", 1) + "</serviceList>") + "</deviceList>");
			// The description is parsed from text rather than fetched. Its base URI on port 80
			// makes control URLs such as /ctl/RecordingSchedule resolve to this listener.
			var root = new UpnpFactory().FromDescriptionXml("<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor>"
				+ "</specVersion>" + xml + "</root>", new Uri("http://" + ip + ":80/d.xml")).RootDevice;

			var netInfo = RenvetecCommon.NetworkInfo;
			// A fresh DeviceList rather than the shared instance, so the view model sees only this
			// unit.
			List = new DeviceList(new SmartControlPoint(new UpnpFactory(), new SsdpProvider(netInfo)), new UpnpFactory(), netInfo);
			List.AddDevice(root);
			// Adding may finish on another thread; wait up to ten seconds for the root UDN to
			// appear.
			Assert.True(SpinWait.SpinUntil(() => List.HasDevice(udn), 10000));

			// The view model makes a WinForms control; without a message loop here, its context must
			// not become this thread's, or the main-thread scheduler would wait for a loop that never runs.
			System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
			var nsm = new NsmActionProvider();
			var recorders = new RecorderList(List, SmAttributes.Instance, nsm);
			// Scheduler.Default keeps the view model's background work on pool threads, so nothing
			// depends on a UI message loop.
			ViewModel = new RecordingSchedulesViewModel(new ScheduleProvider(recorders, List, nsm, recorders), List, SmAttributes.Instance, new Filter(),
				new EventProvider(List), Scheduler.Default, recorders, new Authorization());
			// Tests may touch the view model only after it has picked up exactly the one recorder
			// and the one camera.
			Assert.True(Until(() => ViewModel.RecorderList.Count == 1 && ViewModel.CameraList.Count == 1));
		}

		/// <summary>The recorder's schedule as QuerySchedule gives it.</summary>
		public void Entries(params ScheduleEntry[] entries) =>
			Schedule = new XElement("recordSchedule", new XElement("deviceUDN", Nvr), entries.Select(e => e.ToXElement())).ToString();

		/// <summary>Makes the view model load the recorder's schedules, as becoming the active tab does.</summary>
		public void Load(int count)
		{
			// Setting IsActive starts the load. The title returning to "Reload Schedules" marks
			// the end of loading, so the count is checked only once loading is done.
			ViewModel.IsActive = true;
			Assert.True(Until(() => ViewModel.Schedules.Count == count && ViewModel.ReloadSchedulesTitle == "Reload Schedules"));
		}

		/// <summary>Saves every schedule; gives the one change the recorder was asked for.</summary>
		public XElement Save(string action)
		{
			// Blocks until the save command finishes. A failed report puts its log into the
			// assertion message.
			var report = ViewModel.SaveSchedules.ExecuteAsyncTask().Result;
			Assert.True(report.IsSuccessful, string.Join("; ", report.Log));
			// Exactly one change must reach the recorder. The text after "action " is the argument
			// XML: "ModifyScheduleEntry <...>" parses to the entry element.
			var call = Assert.Single(Soap);
			Assert.StartsWith(action + " ", call);
			return XElement.Parse(call.Substring(action.Length + 1));
		}

		/// <summary>
		/// Polls for up to ten seconds and returns false on timeout, so callers wrap it in
		/// Assert.True.
		/// </summary>
		public static bool Until(Func<bool> condition) => SpinWait.SpinUntil(condition, 10000);

		public void Dispose()
		{
			// A save ends with a reload: let it finish before the recorder goes.
			Until(() => ViewModel.ReloadSchedulesTitle == "Reload Schedules");
			// Closing the listener makes GetContext throw in Serve, which ends that thread.
			_listener.Close();
			List.Dispose();
		}

		/// <summary>
		/// The service type carries the given version; the SCPD, control and event paths are the
		/// name under /scpd, /ctl and /evt.
		/// </summary>
		private static string Svc(string name, int version) => "<service><serviceType>urn:schemas-dranetia-com:service:" + name + ":" + version + "</serviceType><serviceId>urn:dranetia-com:serviceId:" + name
				+ "</serviceId><SCPDURL>/scpd/" + name + "</SCPDURL><controlURL>/ctl/" + name + "</controlURL><eventSubURL>/evt/" + name + "</eventSubURL></service>";

		private void Serve()
		{
			// The loop stops once the listener is no longer listening; a GetContext that throws
			// after Close also returns.
			for (HttpListenerContext ctx; _listener.IsListening;)
			{
				try { ctx = _listener.GetContext(); }
				catch (Exception) { return; }
				// Any failure while answering aborts the response, so the client sees a failed
				// request rather than a half-written one.
				try
				{
					// Port 10000 goes to the REST handler and a POST on any other port to the SOAP
					// handler. Anything else, such as a GET for the description path, gets an
					// empty 200 body.
					var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
					var reply = Encoding.UTF8.GetBytes((ctx.Request.Url.Port == 10000 ? AnswerRest(ctx, body) : ctx.Request.HttpMethod == "POST" ? AnswerSoap(ctx, body) : null) ?? "");
					ctx.Response.OutputStream.Write(reply, 0, reply.Length);
					ctx.Response.Close();
				}
				catch (Exception) { ctx.Response.Abort(); }
			}
		}

		/// <summary>
		/// RecordingSchedule:2: QuerySchedule gives Schedule, AddScheduleEntry numbers the entry 41,
		/// the other actions answer empty; with Faults set every change faults.
		/// </summary>
		private string AnswerSoap(HttpListenerContext ctx, string body)
		{
			var doc = new XmlDocument();
			doc.LoadXml(body);
			// The action is the first child of the SOAP Body. Its argument is the inner text of
			// the action's first element, or null when there is none.
			var call = doc.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
			var arg = call.ChildNodes.OfType<XmlElement>().Select(e => e.InnerText).FirstOrDefault();
			var action = call.LocalName;
			if (action != "QuerySchedule") Soap.Enqueue(action + " " + arg);
			// QuerySchedule returns Schedule escaped into text, AddScheduleEntry always returns
			// 41, and ModifyScheduleEntry echoes the entry number from its argument (modifying
			// entry 7 answers 7). Every other action returns an empty response.
			var output = action == "QuerySchedule" ? "<recordSchedule>" + SecurityElement.Escape(Schedule) + "</recordSchedule>"
				: action == "AddScheduleEntry" ? "<entryNumber>41</entryNumber>"
				: action == "ModifyScheduleEntry" ? "<entryNumber>" + XElement.Parse(arg).Element("entryNumber").Value + "</entryNumber>" : "";
			ctx.Response.ContentType = "text/xml";
			// Faults never apply to QuerySchedule, so a failed save can still be followed by a
			// reload.
			var fault = Faults && action != "QuerySchedule";
			ctx.Response.StatusCode = fault ? 500 : 200;
			return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + (fault
				? "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>501</errorCode>"
					+ "<errorDescription>Action Failed</errorDescription></UPnPError></detail></s:Fault>"
				: "<u:" + action + "Response xmlns:u=\"urn:schemas-dranetia-com:service:RecordingSchedule:2\">" + output + "</u:" + action + "Response>") + "</s:Body></s:Envelope>";
		}

		/// <summary>
		/// The NSM: it records the camera's video (and knows nothing else); every change is taken.
		/// </summary>
		private string AnswerRest(HttpListenerContext ctx, string body)
		{
			// The URL is unescaped so that paths holding schedule names with spaces, such as
			// "Untitled Schedule", compare as plain text.
			var url = Uri.UnescapeDataString(ctx.Request.RawUrl);
			ctx.Response.ContentType = "application/xml";
			if (ctx.Request.HttpMethod != "GET")
				Rest.Enqueue(ctx.Request.HttpMethod + " " + url + " " + body);
			var video = Camera + "/urn:dranetia-com:serviceId:VideoOutput";
			// A non-GET gets an empty body. A GET for the camera list, or for this camera's video
			// output, returns that one output with record set to 1; any other GET gets an empty
			// device list.
			return ctx.Request.HttpMethod != "GET" ? null : url == "/devices?type=Camera" || url == "/devices/" + video
				? "<devices><device id=\"" + video + "\"><attributes><attribute name=\"type\">Camera</attribute><attribute name=\"record\">1</attribute></attributes></device></devices>"
				: "<devices></devices>";
		}

		/// <summary>The main window's filter, letting every device through.</summary>
		private sealed class Filter : IDeviceFilterProvider
		{
			/// <summary>
			/// AcceptAll lets every device through, and Changed never emits, so the filter stays
			/// fixed for the whole test.
			/// </summary>
			public IDeviceFilter DeviceFilter { get; } = new DeviceFilter { FilterMethod = FilterMethod.AcceptAll };
			public IObservable<IDeviceFilter> Changed { get; } = Observable.Never<IDeviceFilter>();
		}

		/// <summary>An administrator, not in IP camera mode.</summary>
		private sealed class Authorization : IAuthorization
		{
			/// <summary>
			/// An administrator, so the view model allows saving and deleting.
			/// </summary>
			public bool IsAdmin => true;
			public bool InternalVersion => false;
			public bool IPCameraMode => false;
			/// <summary>
			/// Neither event is ever raised.
			/// </summary>
			public event EventHandler UserLogin, UserLogout;
		}
	}

	public class ScheduleTests
	{
		/// <summary>
		/// A fixed UTC start shared by the entries and by the date assertions.
		/// </summary>
		private static readonly DateTime Start = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>A continuous entry over every camera, 22:00 to 06:00 daily.</summary>
		private static ScheduleEntry Continuous(string group, int number)
		{
			return new ScheduleEntry
			{
				EntryNumber = number, EntryGroup = group, StartDate = Start, EndDate = ScheduleEntry.MaxEndDate,
				DailyStartTime = new DateTime(1, 1, 1, 22, 0, 0, DateTimeKind.Utc), DailyEndTime = new DateTime(1, 1, 2, 6, 0, 0, DateTimeKind.Utc),
				ScheduleVideoOutputs = { new ScheduleVideoOutput { OutputURI = "*/*", DeletionPriority = DevicePriorityLevel.Low } }
			};
		}

		[Fact]
		public void Load_GroupsTheRecordersEntriesIntoSchedules()
		{
			using (var site = new Site("127.0.6.10", "NVR-5000"))
			{
				var day = Continuous("Day", 3);
				// Adding days of the week turns this entry into a weekly pattern, shown as "Mon
				// Fri".
				day.DaysOfWeek.AddRange(new[] { DayOfWeek.Monday, DayOfWeek.Friday });
				// Entries 7 and 3 belong to two groups, so Load expects two schedules.
				site.Entries(Continuous("Night", 7), day);

				site.Load(2);

				var time = Assert.Single(site.ViewModel.Schedules.Single(s => s.Name == "Night").TimeConfigViewModels);
				Assert.True(time.RecordContinuousAllCameras);
				// The start date is formatted with the current culture's short date; MaxEndDate is
				// shown as "No End Date".
				Assert.Equal(new[] { Start.ToString("d"), "No End Date" }, new[] { time.StartDateString, time.EndDateString });
				var weekly = Assert.Single(site.ViewModel.Schedules.Single(s => s.Name == "Day").TimeConfigViewModels);
				Assert.Equal(RecurrencePatternMode.Weekly, weekly.RecurrencePatternMode);
				Assert.Equal("Mon Fri", weekly.RecurrencePatternString);
			}
		}

		[Fact]
		public void Edit_ModifiesTheLoadedEntryOnTheRecorder()
		{
			using (var site = new Site("127.0.6.12", "NVR-5000"))
			{
				site.Entries(Continuous("Night", 7));
				site.Load(1);

				var time = site.ViewModel.Schedules[0].TimeConfigViewModels[0];
				// Moving the start from 22:00 to 21:30 must turn into a ModifyScheduleEntry that
				// keeps entry number 7.
				time.DailyStartTime = new DateTime(1, 1, 1, 21, 30, 0, DateTimeKind.Utc);
				var entry = site.Save("ModifyScheduleEntry");

				Assert.Equal("7", entry.Element("entryNumber").Value);
				Assert.StartsWith("0001-01-01T21:30:00", entry.Element("dailyStartTime").Value);
			}
		}

		[Fact]
		public void AddAndSave_RecordsTheSelectedCameraOnItsMotion()
		{
			using (var site = new Site("127.0.6.11", "NVR-5000"))
			{
				// Sets the camera's NVR association in the shared SM attributes, so the camera is
				// offered under this recorder.
				SmAttributes.Instance.SetAttributeValue("SYS_NvrAssoc", site.Camera, site.Nvr);
				site.Load(0);
				var schedule = site.ViewModel.AddNewSchedule.ExecuteAsyncTask().Result;
				Assert.Same(schedule, Assert.Single(site.ViewModel.Schedules));
				Assert.Equal("Untitled Schedule", schedule.Name);
				schedule.Name = "Weekend";
				var time = Assert.Single(schedule.TimeConfigViewModels);
				var camera = Assert.Single(time.CameraInfos);
				// The association reaches the camera view model asynchronously.
				Assert.True(Site.Until(() => camera.NvrAssociation == site.Nvr));

				time.IsSelected = true;
				camera.IsSelected = true;
				Assert.Same(time, schedule.SelectedTimeConfigViewModel);
				var panel = schedule.CamerasConfigViewModel;
				Assert.Same(camera, Assert.Single(panel.ViewModels));
				panel.EventMode = EventMode.Motion;
				// Motion events are loaded asynchronously; the one event expected is the camera's
				// motion detection service.
				Assert.True(Site.Until(() => panel.Events != null && panel.Events.Length == 1));
				panel.SelectedEvent = panel.Events[0];
				Assert.True(panel.RecordUntilAlarmIsReset);
				// Turning this off makes the entry carry a pre-alarm and a duration, which the
				// assertions expect as PT5M and PT20M.
				panel.RecordUntilAlarmIsReset = false;
				var entry = site.Save("AddScheduleEntry");

				Assert.Equal("Weekend", entry.Element("entryGroup").Value);
				// The event URI is the camera UDN, a slash, and the motion service id.
				Assert.Equal(site.Camera + "/urn:dranetia-com:serviceId:MotionDetection", entry.Element("scheduleEvent").Element("eventURI").Value);
				var output = entry.Element("scheduleVideoOutputs").Element("scheduleVideoOutput");
				Assert.Equal(new[] { site.Camera + "/*", "PT5M", "PT20M" }, new[] { "outputURI", "preAlarm", "duration" }.Select(n => output.Element(n).Value));
			}
		}

		[Fact]
		public void Delete_RemovesTheSelectedScheduleFromTheRecorder()
		{
			using (var site = new Site("127.0.6.13", "NVR-5000"))
			{
				site.Entries(Continuous("Night", 7), Continuous("Day", 3));
				site.Load(2);
				var night = site.ViewModel.Schedules.Single(s => s.Name == "Night");

				// Selecting a schedule makes it the ActiveSchedule that the delete command acts
				// on.
				night.IsSelected = true;
				Assert.Same(night, site.ViewModel.ActiveSchedule);
				// The command behind the confirmation dialog's Yes. Its result is the recorder's
				// answer; what follows it (AfterDeleteSelectedSchedule: out of the list on success, a
				// dialog on failure) names WPF's MessageBox, so it runs only where WPF does.
				var deleted = site.ViewModel.ExecuteDeleteSelectedSchedule.ExecuteAsync().FirstAsync().ToTask().Result;

				// Deletion goes by group name, not entry number.
				Assert.Equal("DeleteScheduleEntryGroup Night", Assert.Single(site.Soap));
				Assert.Same(night, deleted.Item1);
				Assert.True(deleted.Item2.IsSuccessful);
			}
		}

		[Fact]
		public void SaveOnAnNsm_PutsTheCamerasEntryAndSwitchesOnItsAudio()
		{
			// An NSM model also opens the REST port, and saving must go there instead of over
			// SOAP.
			using (var site = new Site("127.0.6.14", "NSM5200"))
			{
				site.Load(0);
				var schedule = site.ViewModel.AddNewSchedule.ExecuteAsyncTask().Result;
				var camera = Assert.Single(schedule.TimeConfigViewModels[0].CameraInfos);
				Assert.True(Site.Until(() => camera.NvrAssociation == site.Nvr));

				camera.IsContinuousRecording = true;
				var report = site.ViewModel.SaveSchedules.ExecuteAsyncTask().Result;

				Assert.True(report.IsSuccessful, string.Join("; ", report.Log));
				Assert.Empty(site.Soap);
				var audio = "/devices/" + site.Camera + "/urn:dranetia-com:serviceId:AudioOutput";
				// Saving continuous recording also switches on the camera's audio output and sets
				// its record attribute to 1.
				Assert.Contains(site.Rest, c => c.StartsWith("PUT " + audio + " ") && c.Contains("Microphone"));
				Assert.Contains(site.Rest, c => c.StartsWith("PUT " + audio + "/attributes/record ") && c.Contains(">1<"));
				// The schedule is put under the camera's path, with the schedule name as the last
				// path segment.
				var put = Assert.Single(site.Rest, c => c.StartsWith("PUT /devices/" + site.Camera + "/*/schedules/Untitled Schedule "));
				Assert.Contains("<outputURI>" + site.Camera + "/*</outputURI>", put);
			}
		}

		[Fact]
		public void RefusedSave_ReportsTheEntryAndTheRecorder()
		{
			using (var site = new Site("127.0.6.15", "NVR-5000"))
			{
				site.Entries(Continuous("Night", 7));
				site.Load(1);
				// Faults are switched on after Load, so the load succeeds and only the save is
				// refused.
				site.Faults = true;
				var schedule = site.ViewModel.Schedules[0];
				schedule.TimeConfigViewModels[0].RecordContinuousAllCameras = false;

				var report = schedule.SaveChanges.ExecuteAsyncTask().Result;

				Assert.False(report.IsSuccessful);
				// Only one SOAP call is expected: the save stops after the recorder refuses its
				// first change.
				Assert.Equal("DeleteScheduleEntry 7", Assert.Single(site.Soap));
				// The log entry names the refused action and the recorder's address.
				Assert.Contains("Failed to execute 'DeleteScheduleEntry' action for device at 127.0.6.15", Assert.Single(report.Log));
			}
		}
	}
}
