/*
 * Tests the program's Updates module by calling its private handlers through reflection on the
 * window thread, answering the modal dialogs they open, and reading its list views back as
 * "name|model|version" rows. Ppm builds packages as gzipped tars holding a Manifest.xml, all under
 * one temp folder per run that the Unit fixture deletes when it is disposed. Unit is a device
 * served over HTTP on a loopback address. It answers its description request, and it treats every
 * other request as Update: it reads the manifest URL out of the body and downloads that manifest
 * from the program. The update test adds Unit to the device list, drops a package on it, and
 * checks the URL and manifest it fetched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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
using SeldaVio.Archives;
using SeldaVio.Renvetec;
using UtilitiesBase;
using UtilitiesBase.DragDropActions;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace QuaviZa.Tests.UpdatesModule
{
	/// <summary>
	/// A unit of model UPD-U on 127.0.3.10 with a SoftwareUpdate service on its root device (where
	/// the update agent looks for it): told to Update, it fetches the manifest URL it is given, as
	/// a device does, and keeps what it got.
	/// </summary>
	public sealed class Unit : IDisposable
	{
		private readonly HttpListener _http = new HttpListener();

		public Unit()
		{
			// Binding to port 0 lets the OS pick a free port on this address; the port is then
			// released for the HttpListener to use.
			var probe = new TcpListener(IPAddress.Parse("127.0.3.10"), 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			// HttpListener prefixes must end with a slash.
			_http.Prefixes.Add("http://127.0.3.10:" + port + "/");
			_http.Start();
			// A background thread, so the serving loop does not keep the test process alive.
			new Thread(Serve) { IsBackground = true }.Start();
			// Fetching the description needs the server to be listening already, which is why this
			// comes after Start and the thread. The root holds the SoftwareUpdate service and one
			// embedded device, uuid:upd-u-1.
			Root = new UpnpFactory().FromDescription(new Uri("http://127.0.3.10:" + port + "/desc.xml")).RootDevice;
		}

		public IDevice Root { get; private set; }
		/// <summary>
		/// Set by the serving thread on each request that is not for the description; tests read
		/// them after the update action has returned.
		/// </summary>
		public string ManifestUrl, Manifest;

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext ctx;
				// GetContext throws once Dispose closes the listener, and that ends the loop.
				try { ctx = _http.GetContext(); }
				catch (Exception) { return; }
				string reply;
				// Only /desc.xml gets the description. Any other path, including the control URL,
				// is handled as an Update call.
				if (ctx.Request.Url.AbsolutePath == "/desc.xml")
					reply = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>"
						+ "<device><deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType><friendlyName>Updater</friendlyName><modelName>UPD-U</modelName><UDN>uuid:upd-u</UDN>"
						+ "<serviceList><service><serviceType>urn:schemas-dranetia-com:service:SoftwareUpdate:1</serviceType><serviceId>urn:dranetia-com:serviceId:SoftwareUpdate</serviceId>"
						+ "<SCPDURL>/scpd</SCPDURL><controlURL>/ctl</controlURL><eventSubURL>/evt</eventSubURL></service></serviceList><deviceList><device>"
						+ "<deviceType>urn:schemas-dranetia-com:device:Dranetia:1</deviceType><friendlyName>Updater</friendlyName><modelName>UPD-U</modelName><UDN>uuid:upd-u-1</UDN>"
						+ "</device></deviceList></device></root>";
				else
				{
					var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
					// Adding 13, the length of "<manifestURL>", puts start just past the opening
					// tag. The length passed to Substring is the index of the closing tag minus
					// start. The URL arrives XML-escaped in the SOAP body, so HtmlDecode turns an
					// escaped ampersand back into a plain one.
					var start = body.IndexOf("<manifestURL>") + 13;
					ManifestUrl = WebUtility.HtmlDecode(body.Substring(start, body.IndexOf("</manifestURL>") - start));
					// Over loopback: the program's hosted device listens on all its addresses.
					using (var web = new WebClient()) Manifest = web.DownloadString(new UriBuilder(ManifestUrl) { Host = "127.0.0.1" }.Uri);
					reply = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
						+ "<u:UpdateResponse xmlns:u=\"urn:schemas-dranetia-com:service:SoftwareUpdate:1\"></u:UpdateResponse></s:Body></s:Envelope>";
				}
				var bytes = Encoding.UTF8.GetBytes(reply);
				// When the client has gone, Write or Close throws. Abort then drops the connection
				// and the loop carries on.
				try { ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close(); }
				catch (Exception) { ctx.Response.Abort(); }
			}
		}

		/// <summary>
		/// Closing the listener stops Serve. Unit is the class fixture, disposed after all of
		/// UpdatesTests has run, so this is also where the shared Files folder is removed.
		/// </summary>
		public void Dispose()
		{
			_http.Close();
			if (Directory.Exists(UpdatesTests.Files))
				Directory.Delete(UpdatesTests.Files, true);
		}
	}

	[Collection("Program")]
	public class UpdatesTests : IClassFixture<Unit>
	{
		/// <summary>
		/// One folder per test run, shared by every test in the class. The "N" format gives 32 hex
		/// digits with no dashes.
		/// </summary>
		internal static readonly string Files = Path.Combine(Path.GetTempPath(), "updates-tests-" + Guid.NewGuid().ToString("N"));
		private readonly ProgramFixture _program;
		private readonly Unit _unit;
		private readonly Updates.Updates _module;
		private readonly Packages _packages;

		public UpdatesTests(ProgramFixture program, Unit unit)
		{
			_program = program;
			_unit = unit;
			var settings = program.Bootstrapper.Kernel.Get<ISettings>();
			settings.SearchOnStartup = settings.SmSearchOnStartup = false;
			_packages = program.Bootstrapper.Kernel.Get<Packages>();
			_module = program.Window.GetModule<Updates.Updates>();
			Assert.NotNull(_module);
			// Makes Updates the active module on the window thread, so the handlers and fields
			// used below belong to the module being shown.
			program.Run(() => program.Window.SetActiveModule(_module));
		}

		[Fact]
		public void Add_LoadsPpmAndZippedPackages_AndShowsAPackagesModules()
		{
			var zip = Path.Combine(Files, "two.zip");
			// Two packages are zipped together to check that one zip file yields both of them. Ppm
			// writes each one to the path given inside the zip folder.
			Directory.CreateDirectory(Path.Combine(Files, "zip"));
			Ppm("T015-Zip1", "UPD-Z", Path.Combine(Files, "zip", "1.ppm"));
			Ppm("T015-Zip2", "UPD-Z", Path.Combine(Files, "zip", "2.ppm"));
			ZipFile.CreateFromDirectory(Path.Combine(Files, "zip"), zip);
			var ppm = Ppm("T015-Add", "UPD-A");
			_program.Run(() => _module.PackageOpenDialog.InitialDirectory = Files);

			// Choose answers the open-file dialog by typing both files, quoted, into its filename
			// box, as a multiselect would enter them.
			using (new Dialogs(_program, form => Choose(form, ppm, zip)))
				Call("btnAddPackage_Click", null, EventArgs.Empty);

			// The three expected rows must be a subset of the list, because the list may also hold
			// packages added by other tests.
			Assert.Subset(new HashSet<string>(Rows("lvPackages")), new HashSet<string> { "T015-Add|UPD-A|2.8.1", "T015-Zip1|UPD-Z|2.8.1", "T015-Zip2|UPD-Z|2.8.1" });
			// The store keeps each package as Packages.Path/<name>_<model>/update.ppm.
			Assert.True(File.Exists(Path.Combine(Packages.Path, "T015-Zip2_UPD-Z", "update.ppm")));
			Select("T015-Add");
			// A module's version is its major, minor and build, an absent part standing as 0.
			Assert.Equal(new[] { "kernel|1.2.0" }, Rows("lvModules"));
			Assert.Equal("UPD-A", _program.Run(() => Field<Label>("lblPackageModel").Text));
		}

		[Fact]
		public void DroppedFiles_AreLoaded_AndABrokenOneIsReported()
		{
			var broken = Path.Combine(Files, "broken.ppm");
			// Not a gzipped tar, so loading it fails and raises the one error box, while the valid
			// package in the same drop still loads.
			File.WriteAllText(broken, "not an archive");
			var files = new DataObject(DataFormats.FileDrop, new[] { broken, Ppm("T015-Drop", "UPD-D") });
			var enter = new DragEventArgs(files, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
			Call("lvPackages_DragEnter", null, enter);
			// DragEnter with file-drop data must offer Copy.
			Assert.Equal(DragDropEffects.Copy, enter.Effect);

			var errors = new List<string>();
			using (new Dialogs(_program, form => Confirm(form, errors)))
			{
				// The drop handler loads the files once it has returned.
				Call("lvPackages_DragDrop", null, new DragEventArgs(files, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
				// Pump keeps the message loop running until the new row appears, so the deferred
				// load and its error box are handled while the Dialogs scope is still open.
				Pump(() => Rows("lvPackages").Contains("T015-Drop|UPD-D|2.8.1"));
			}
			// Exactly one message box came, titled Error, and it was for the broken file.
			Assert.Equal("Error", Assert.Single(errors));
			Assert.NotNull(_packages.GetPackage("T015-Drop"));
		}

		[Fact]
		public void Rename_AsksAgainForAnInvalidName_ThenRenamesThePackage()
		{
			// Stored puts the package in the store, relists the module and selects the package, so
			// the rename handler acts on it.
			Stored("T015-Old", "UPD-R");
			var errors = new List<string>();
			// The answers are taken in order: the invalid name, then the error box it causes, then
			// the valid name given at the second prompt.
			using (new Dialogs(_program, form => Input(form, "bad/name"), form => Confirm(form, errors), form => Input(form, "T015-New")))
				Call("miRenamePackage_Click", null, EventArgs.Empty);

			Assert.Equal("Invalid name.", Assert.Single(errors));
			Assert.Contains("T015-New|UPD-R|2.8.1", Rows("lvPackages"));
			// Renaming moves the stored folder to the new <name>_<model>.
			Assert.True(Directory.Exists(Path.Combine(Packages.Path, "T015-New_UPD-R")));
			Assert.False(Directory.Exists(Path.Combine(Packages.Path, "T015-Old_UPD-R")));
		}

		[Fact]
		public void Remove_DropsTheSelectedPackageFromTheListAndTheStore()
		{
			Stored("T015-Gone", "UPD-G");
			// No Dialogs scope is open here, so removal is expected to ask no question.
			Call("btnRemovePackage_Click", null, EventArgs.Empty);

			Assert.DoesNotContain("T015-Gone|UPD-G|2.8.1", Rows("lvPackages"));
			Assert.Null(_packages.GetPackage("T015-Gone"));
			Assert.False(Directory.Exists(Path.Combine(Packages.Path, "T015-Gone_UPD-G")));
		}

		[Fact]
		public void UnlicensedProgram_HidesOpenFolderAndCopyUrl_WhoseMenuListsThePackagesUrl()
		{
			Assert.False(_program.Run(() => Field<Button>("btnFolder").Visible || Field<Button>("lbCopyUrl").Visible));

			Stored("T015-Url", "UPD-L");
			var menu = Field<ContextMenuStrip>("cmCopyUrl");
			// The popup handler fills the menu with one URL for each local endpoint of the
			// program's update device, each pointing at the selected package's update.ppm.
			Call("cmCopyUrl_Popup", menu, new System.ComponentModel.CancelEventArgs());
			var agent = _program.Bootstrapper.Kernel.Get<IUpdateAgent>();
			Assert.Equal(agent.UpdateDevice.LocalIPEndPoints.Select(ep => "http://" + ep + "/Packages/T015-Url_UPD-L/update.ppm"),
				_program.Run(() => menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray()));
		}

		[Fact]
		public void UpdateAction_LoadsTheDroppedPackage_AndTheDeviceFetchesItsManifestFromTheProgram()
		{
			var deviceList = _program.Bootstrapper.Kernel.Get<DeviceList>();
			// Adding the root makes the list take up the device, which GetDevice then finds by its
			// root UDN.
			deviceList.AddDevice(_unit.Root);
			var device = deviceList.GetDevice("uuid:upd-u");
			var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { Ppm("T015-Update", "UPD-U") }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
			// The device is paired with its MainDevice, and the drop carries the package file.
			var data = new DragDropData { Devices = new[] { new DevicePair(device, device.MainDevice) }, DragEventArgs = drop };
			var action = _program.Bootstrapper.Kernel.Get<Updates.UpdateDragDropAction>();
			// ShowAction must accept this drop for this device before PerformAction is called.
			Assert.True(action.ShowAction(data));

			var asked = new List<string>();
			// Confirm takes the "Are you sure?" box. CloseUpdateDialog declines until the update
			// dialog shows a Close button, and then clicks it.
			using (new Dialogs(_program, form => Confirm(form, asked), CloseUpdateDialog))
				_program.Run(() => action.PerformAction(data));

			Assert.Equal("Are you sure?", Assert.Single(asked));
			Assert.Contains("T015-Update|UPD-U|2.8.1", Rows("lvPackages"));
			Assert.False(_program.Window.UpdateDialog.HasLogs);
			Assert.Contains("<modelName>UPD-U</modelName>", _unit.Manifest);
			// The URL the unit received carries the port of the program's update device and points
			// at the package's Manifest.xml under /Packages. Its host is not checked, since the
			// unit fetches over loopback anyway.
			Assert.EndsWith(":" + _program.Bootstrapper.Kernel.Get<IUpdateAgent>().UpdateDevice.LocalIPEndPoints[0].Port + "/Packages/T015-Update_UPD-U/Manifest.xml", _unit.ManifestUrl);
		}

		/// <summary>
		/// An update package as devices take it: a gzipped tar holding its Manifest.xml.
		/// </summary>
		private static string Ppm(string name, string model, string path = null)
		{
			// One folder per package name under Files. The manifest lists one module, kernel with
			// major 1 and minor 2, which the module list shows as 1.2.0.
			var folder = Path.Combine(Files, name);
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "Manifest.xml"), "<moduleCatalog><packageName>" + name + "</packageName><modelName>" + model + "</modelName>"
				+ "<packageVersion>2.8.1</packageVersion><modules><module><name>kernel</name><major>1</major><minor>2</minor></module></modules></moduleCatalog>");
			// The default path is Files/<name>.ppm; the zip test passes its own path.
			path = path ?? Path.Combine(Files, name + ".ppm");
			Tar.ArchiveFolder(folder, Tar.CompressionType.GZip, false, path, 33279);
			return path;
		}

		/// <summary>
		/// A package in the store, listed as the module lists the store when it opens, and selected.
		/// </summary>
		private void Stored(string name, string model)
		{
			_packages.AddPackage(Ppm(name, model));
			// Activating another module and then Updates again relists the store, so the package
			// added above shows as a row.
			_program.Run(() => _program.Window.SetActiveModule(_program.Window.Modules.First()));
			_program.Run(() => _program.Window.SetActiveModule(_module));
			Select(name);
		}

		private void Select(string name)
		{
			_program.Run(() =>
			{
				// Selects only the item with the given name and deselects all the others, so the
				// handlers act on one package.
				foreach (ListViewItem item in Field<ListView>("lvPackages").Items)
					item.Selected = item.Text == name;
			});
			// SelectedPackage changes through the list's selection handling, so Pump waits for it
			// before the caller goes on.
			Pump(() => _module.SelectedPackage != null && _module.SelectedPackage.Text == name);
		}

		private static bool Choose(Form form, params string[] files)
		{
			// Only the file dialog titled "Open" is taken. Any other dialog is left for later
			// answers or for the timeout.
			if (form.Text != "Open") return false;
			var all = form.Controls.Cast<Control>();
			// Takes the first control whose exact type is ComboBox (subclasses are skipped) with
			// DropDown style as the filename box. The files are written quoted and separated by
			// spaces, e.g. "a.ppm" "b.zip".
			all.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = "\"" + string.Join("\" \"", files) + "\"";
			var open = all.OfType<Button>().First(b => b.Text == "Open");
			// The click is posted with BeginInvoke, so the timer tick returns before the dialog
			// closes.
			form.BeginInvoke((Action)open.PerformClick);
			return true;
		}

		private static bool Input(Form form, string value)
		{
			var input = form as InputDialog;
			// Setting DialogResult to OK closes the modal InputDialog with the value filled in.
			if (input != null) { input.Value = value; input.DialogResult = DialogResult.OK; }
			return input != null;
		}

		private static bool Confirm(Form form, List<string> texts = null)
		{
			// Matches on the type name, so any form class whose name contains MessageBox counts.
			// Its title is recorded, and then its Yes or OK button is clicked.
			if (!form.GetType().Name.Contains("MessageBox")) return false;
			if (texts != null) texts.Add(form.Text);
			form.Controls.OfType<Button>().First(b => b.Text == "Yes" || b.Text == "OK").PerformClick();
			return true;
		}

		private static bool CloseUpdateDialog(Form form)
		{
			// Declines until a Close button exists, so the queue keeps this answer for later ticks
			// while the update runs.
			var close = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Close");
			if (!(form is UpdateDialog) || close == null) return false;
			close.PerformClick();
			return true;
		}

		/// <summary>
		/// Runs one of the module's handlers on the window's thread, as the window would.
		/// </summary>
		private void Call(string handler, object sender, EventArgs e)
		{
			// Handlers are private instance methods looked up by name, so renaming one in the
			// module breaks a test only at run time.
			_program.Run(() => typeof(Updates.Updates).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_module, new[] { sender, e }));
		}

		private T Field<T>(string name)
		{
			return (T)typeof(Updates.Updates).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_module);
		}

		private string[] Rows(string list)
		{
			// Each row is the texts of its subitems joined by "|", e.g. T015-Add|UPD-A|2.8.1 for
			// name, model and version.
			return _program.Run(() => Field<ListView>(list).Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray());
		}

		private static void Pump(Func<bool> condition)
		{
			// ProgramFixture.Pump reports whether the condition came true; false fails the test.
			Assert.True(ProgramFixture.Pump(condition));
		}

		/// <summary>
		/// Answers, on the window's thread, the modal dialogs that open while a handler runs, in
		/// order: each answer is given to the first open dialog it takes. A dialog no answer takes
		/// is cancelled after 5 s and fails the test.
		/// </summary>
		private sealed class Dialogs : IDisposable
		{
			private readonly ProgramFixture _program;
			private readonly Timer _timer;
			/// <summary>
			/// Only the answer at the head of the queue is tried on a dialog, so the answers must
			/// come in the order the dialogs open.
			/// </summary>
			private readonly Queue<Func<Form, bool>> _answers;
			/// <summary>
			/// When each unanswered dialog was first seen, for the 5 s limit.
			/// </summary>
			private readonly Dictionary<Form, DateTime> _seen = new Dictionary<Form, DateTime>();
			private readonly List<string> _unexpected = new List<string>();

			public Dialogs(ProgramFixture program, params Func<Form, bool>[] answers)
			{
				_program = program;
				_answers = new Queue<Func<Form, bool>>(answers);
				// Created on the window thread, since a WinForms Timer raises Tick on the thread
				// whose message loop created it, so the handler can touch the forms.
				_timer = program.Run(() => new Timer { Interval = 100 });
				_timer.Tick += (s, e) =>
				{
					// On each tick, every visible modal form is checked. The list is copied with
					// ToArray, because answering a form can close it and change OpenForms.
					foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToArray())
					{
						// If the head answer declines the form, the form's clock starts, and a
						// form still unanswered after 5 s is cancelled and its title recorded. For
						// example, with answers Input then Confirm, a message box that opens
						// before the input is not taken by Input, so it waits and is later
						// cancelled.
						if (_answers.Count > 0 && _answers.Peek()(form))
							_answers.Dequeue();
						else if (!_seen.ContainsKey(form))
							_seen[form] = DateTime.Now;
						else if (DateTime.Now - _seen[form] > TimeSpan.FromSeconds(5))
						{
							_unexpected.Add(form.Text);
							// Cancelling closes the modal, so the handler returns instead of
							// hanging the test.
							form.DialogResult = DialogResult.Cancel;
						}
					}
				};
				_program.Run(() => _timer.Start());
			}

			public void Dispose()
			{
				// The timer is disposed on its own thread first. Then every queued answer must
				// have been used, and no dialog may have been cancelled.
				_program.Run(() => _timer.Dispose());
				Assert.Empty(_unexpected);
				Assert.Empty(_answers);
			}
		}
	}
}
