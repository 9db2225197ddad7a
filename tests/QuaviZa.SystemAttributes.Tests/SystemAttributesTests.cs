/*
 * Checks the running program's SystemAttributes module against three simulated UPnP units. Units
 * serves each unit's description and its DranetiaConfiguration answers on one free port over three
 * loopback addresses. Before each test, the constructor sets SM attributes, adds any unit not yet
 * in the program's DeviceList and refreshes the module's lists. The tests wait on the module's
 * private ListViews, reached by reflection, and call its private handlers the same way, on the
 * program's UI thread through ProgramFixture.Run.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using QuaviZa.Tests;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase;
using Xunit;

namespace QuaviZa.Tests.SystemAttributesModule
{
	/// <summary>
	/// Three units on 127.0.1.10-12 (two of model SA-CAM, one SA-NVR), each serving its
	/// description and answering DranetiaConfiguration GetVersion, IsRegistered (yes) and IsSynced (no).
	/// </summary>
	public sealed class Units : IDisposable
	{
		private readonly HttpListener _http = new HttpListener();

		public Units()
		{
			// Binding to port 0 lets the system choose a port, which is read and released for the
			// HttpListener.
			var probe = new TcpListener(IPAddress.Parse("127.0.1.10"), 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			// All three prefixes share that port, so the units differ only by host address.
			foreach (var ip in new[] { "127.0.1.10", "127.0.1.11", "127.0.1.12" })
				_http.Prefixes.Add("http://" + ip + ":" + Port + "/");
			_http.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public int Port { get; private set; }

		public IDevice Load(string ip)
		{
			// Fetches and parses the description over HTTP, so the listener must already be
			// running.
			return new UpnpFactory().FromDescription(new Uri("http://" + ip + ":" + Port + "/desc.xml")).RootDevice;
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try { ctx = _http.GetContext(); }
				catch (Exception) { return; }
				var last = ctx.Request.Url.Host.Split('.').Last();
				string reply;
				if (ctx.Request.Url.AbsolutePath == "/desc.xml")
				{
					// Unit 12 alone is SA-NVR; unit 10, for example, gets MAC 02-00-00-00-01-10
					// and UDN uuid:sa-10.
					var fields = "<friendlyName>Unit " + last + "</friendlyName><modelName>" + (last == "12" ? "SA-NVR" : "SA-CAM") + "</modelName>"
						+ "<MAC>02-00-00-00-01-" + last + "</MAC><UDN>uuid:sa-" + last;
					// The same fields go on the root and on the embedded Dranetia device, whose
					// UDN gets "-dranetia" added, e.g. uuid:sa-10-dranetia.
					reply = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>"
						+ "<device><deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType>" + fields + "</UDN><deviceList>"
						+ "<device><deviceType>urn:schemas-dranetia-com:device:Dranetia:1</deviceType>" + fields + "-dranetia</UDN><serviceList><service>"
						+ "<serviceType>urn:schemas-dranetia-com:service:DranetiaConfiguration:1</serviceType><serviceId>urn:dranetia-com:serviceId:DranetiaConfiguration</serviceId>"
						+ "<SCPDURL>/scpd</SCPDURL><controlURL>/ctl</controlURL><eventSubURL>/evt</eventSubURL></service></serviceList></device></deviceList></device></root>";
				}
				else
				{
					// The quotes are trimmed and the part after '#' is kept; with no '#', IndexOf
					// gives -1 and the whole value stays.
					var action = (ctx.Request.Headers["SOAPACTION"] ?? "").Trim('"');
					action = action.Substring(action.IndexOf('#') + 1);
					// Registered yes, synced no, version 2.8.1 plus the octet; any other action
					// gets null and a 500 fault.
					var value = action == "IsRegistered" ? "<isRegistered>1</isRegistered>" : action == "IsSynced" ? "<isSynced>0</isSynced>"
						: action == "GetVersion" ? "<version>2.8.1." + last + "</version>" : null;
					ctx.Response.StatusCode = value == null ? 500 : 200;
					reply = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + (value == null
						? "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring></s:Fault>"
						: "<u:" + action + "Response xmlns:u=\"urn:schemas-dranetia-com:service:DranetiaConfiguration:1\">" + value + "</u:" + action + "Response>") + "</s:Body></s:Envelope>";
				}
				var bytes = Encoding.UTF8.GetBytes(reply);
				try { ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close(); }
				catch (Exception) { ctx.Response.Abort(); }
			}
		}

		public void Dispose()
		{
			_http.Close();
		}
	}

	/// <summary>
	/// Classes in the "Program" collection share one ProgramFixture, and xUnit does not run them at
	/// the same time.
	/// </summary>
	[Collection("Program")]
	public class SystemAttributesTests : IClassFixture<Units>
	{
		private readonly ProgramFixture _program;
		private readonly SystemAttributes _module;

		/// <summary>
		/// Runs before each test, while Units is made once for the class.
		/// </summary>
		public SystemAttributesTests(ProgramFixture program, Units units)
		{
			_program = program;
			var settings = program.Bootstrapper.Kernel.Get<ISettings>();
			settings.SearchOnStartup = settings.SmSearchOnStartup = false;
			_module = program.Window.GetModule<SystemAttributes>();
			Assert.NotNull(_module);
			// Activation runs on the program's UI thread.
			program.Run(() => program.Window.SetActiveModule(_module));
			var deviceList = program.Bootstrapper.Kernel.Get<DeviceList>();
			// What the SM says of the cameras: 10 is registered and synced, 11 neither.
			SmAttributes.Instance.SetAttributeValue(SmRegisteredAccessor.DefaultAttribute, "uuid:sa-10", true);
			SmAttributes.Instance.SetAttributeValue(SmDeviceStateAccessor.DefaultAttribute, "uuid:sa-10", DeviceState.Synced);
			SmAttributes.Instance.SetAttributeValue(SmDeviceStateAccessor.DefaultAttribute, "uuid:sa-11", DeviceState.NotSynced);
			// The device list keeps its devices between tests, so a unit is added only if its UDN
			// is not listed yet.
			foreach (var ip in new[] { "127.0.1.10", "127.0.1.11", "127.0.1.12" })
				if (deviceList.GetDevice("uuid:sa-" + ip.Split('.').Last()) == null)
					deviceList.AddDevice(units.Load(ip));
			// The lists are emptied whenever the module is left; a filter change fills them again.
			program.Run(() => program.Window.SetFilter(string.Empty));
		}

		[Fact]
		public void GroupsByModel_ListsTheGroupsDevicesWithTheirSmColumns_AndSelectsAll()
		{
			var groups = Field<ListView>("lvDeviceGroups");
			var devices = Field<ListView>("lvDevices");
			// Waits for both model groups; on time-out the message shows the group rows as read.
			Pump(() => Rows(groups).Contains("SA-CAM|2|0|2") && Rows(groups).Contains("SA-NVR|1|0|1"), groups);

			// Selecting SA-CAM fills the device list with its two units.
			_program.Run(() => groups.Items.Cast<ListViewItem>().Single(i => i.Text == "SA-CAM").Selected = true);
			Assert.Equal(new[] { "Name", "IP", "MAC", "Version", "SM State", "Registered", "Synced" }, _program.Run(() => devices.Columns.Cast<ColumnHeader>().Select(c => c.Text).ToArray()));
			// Merged columns: Yes where the unit (registered, not synced) and the SM agree.
			var expected = new[] { "Unit 10|127.0.1.10|02-00-00-00-01-10|2.8.1.10|Synced|Yes|No", "Unit 11|127.0.1.11|02-00-00-00-01-11|2.8.1.11|NotSynced|No|Yes" };
			// Unit 10: SM and unit both registered, so Yes; SM Synced against a unit not synced,
			// so No. Unit 11: no SM registration, so No; NotSynced on both sides, so Yes. Rows are
			// sorted, as the list order is not checked.
			Pump(() => expected.SequenceEqual(Rows(devices).OrderBy(r => r)), devices);

			// The count column sorts as a number, either way round.
			Func<bool> nvrFirst = () => Rows(groups).ToList().FindIndex(r => r.StartsWith("SA-NVR|")) < Rows(groups).ToList().FindIndex(r => r.StartsWith("SA-CAM|"));
			// Only that the order changes between two clicks on column 1 is checked, not which way
			// comes first.
			var first = _program.Run(() => { Call("lvDeviceGroups_ColumnClick", groups, new ColumnClickEventArgs(1)); return nvrFirst(); });
			Assert.NotEqual(first, _program.Run(() => { Call("lvDeviceGroups_ColumnClick", groups, new ColumnClickEventArgs(1)); return nvrFirst(); }));

			// PerformClick runs the menu item's Click handler on the UI thread.
			_program.Run(() => Field<MenuItem>("miSelectAll").PerformClick());
			// Select All takes the devices of the shown SA-CAM group, so uuid:sa-12 is not among
			// them.
			Assert.Equal(new[] { "uuid:sa-10", "uuid:sa-11" }, _program.Run(() => _module.SelectedDevices.Select(p => p.RenvetecDevice.UDN).OrderBy(u => u).ToArray()));
		}

		[Fact]
		public void DoubleClickOnADevice_GoesToItInTheDeviceTree()
		{
			var groups = Field<ListView>("lvDeviceGroups");
			var devices = Field<ListView>("lvDevices");
			// Waits for the groups to fill before selecting SA-NVR.
			Pump(() => groups.Items.Cast<ListViewItem>().Any(i => i.Text == "SA-NVR"));
			_program.Run(() => groups.Items.Cast<ListViewItem>().Single(i => i.Text == "SA-NVR").Selected = true);
			// A group of one selects its device.
			Pump(() => devices.SelectedItems.Count == 1);

			// The handler is private, so it is invoked by reflection with the list as sender.
			_program.Run(() => Call("lvDevices_DoubleClick", devices, EventArgs.Empty));

			var tree = _program.Window.GetModule<DeviceTree>();
			// The double-click switches the active module to the device tree, with the unit
			// selected there.
			Assert.Same(tree, _program.Run(() => _program.Window.GetActiveModule()));
			Assert.Equal("uuid:sa-12", _program.Run(() => tree.SelectedDevices.Single().RenvetecDevice.UDN));
		}

		[Fact]
		public void DeviceList_OffersTheWindowsDeviceActions_AndTakesDroppedFiles()
		{
			var menu = Field<ContextMenu>("cmDevices");
			var items = _program.Run(() =>
			{
				// OnPopup is protected; calling it builds the items as the menu would before it is
				// shown.
				typeof(ContextMenu).GetMethod("OnPopup", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(menu, new object[] { EventArgs.Empty });
				return menu.MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray();
			});
			Assert.Equal("Select All", items[0]);
			Assert.Contains("Go to device", items);

			// A file-drop payload of one path, with the effect starting as None.
			var drag = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { "/tmp/update.ppm" }), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
			_program.Run(() => typeof(Control).GetMethod("OnDragEnter", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Field<ListView>("lvDevices"), new object[] { drag }));
			// The list's drag-enter handling set Copy for the dropped file.
			Assert.Equal(DragDropEffects.Copy, drag.Effect);
		}

		private void Call(string handler, params object[] args)
		{
			// GetMethod returns null for an unknown name, so a renamed handler fails here with a
			// NullReferenceException.
			typeof(SystemAttributes).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_module, args);
		}

		private T Field<T>(string name)
		{
			// The same null and failure follow for an unknown field name.
			return (T)typeof(SystemAttributes).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_module);
		}

		private static string[] Rows(ListView list)
		{
			// One string per item: its subitem texts, up to the column count, joined with "|".
			return list.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(list.Columns.Count).Select(s => s.Text))).ToArray();
		}

		private void Pump(Func<bool> condition, ListView shown = null)
		{
			// The rows are read after Pump returns, so a failed wait reports what the list held at
			// the end.
			Assert.True(ProgramFixture.Pump(condition), shown == null ? null : _program.Run(() => string.Join(" / ", Rows(shown))));
		}
	}
}
