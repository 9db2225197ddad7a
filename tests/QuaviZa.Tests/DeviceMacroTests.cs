/*
 * Runs each device macro the way its menu item would and then reads the device's new state back to
 * check it. ActionRun does the driving: it gets the action from the program's kernel and calls
 * PerformAction on the window's UI thread. Answers and Picks meanwhile respond to the dialogs in
 * turn. ActionRun returns the update agent's entries and the site's device log lines as one
 * string. Tests check results through SOAP reads, SM entries and files the site holds. Many tests
 * end with Online, or restore SM attributes in a finally, so the shared program is left as later
 * tests expect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Archives;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;
using UtilitiesBase.DeviceActions.Internal;
using Xunit;

namespace QuaviZa.Tests
{
	/// <summary>
	/// The device macros, each run from the window's Device Macros menu on one stand-in device.
	/// </summary>
	[Collection("Program")]
	public class DeviceMacroTests
	{
		private readonly ActionRun _run;

		public DeviceMacroTests(ProgramFixture program)
		{
			_run = new ActionRun(program);
		}

		[Fact]
		public void ChangeIpRewritesTheInterfacesFileAndMovesTheDevice()
		{
			// The device is fetched before the action runs so that the finally can still reach it
			// after its address has moved.
			var device = _run.Pair(StandInSite.Camera2).RenvetecDevice;
			try
			{
				// Fill sets the new address in the ChangeAddress dialog; Confirm then answers the
				// confirmation that follows it.
				var log = _run.Perform<ChangeIpAction>(StandInSite.Camera2,
					a => a.Fill<ChangeAddress>(d => d.IPAddress = IPAddress.Parse("127.0.8.23")).Confirm());
				Assert.DoesNotContain("Error", log);
				Assert.Contains("\taddress 127.0.8.23\n\tnetmask 255.255.255.0\n", _run.Site.FileOf(StandInSite.Camera2, "etc/network/interfaces"));
				Assert.Contains("shutdown -rf now", _run.Site.FileOf(StandInSite.Camera2, "commands.log"));
				Assert.Equal("127.0.8.23", device.IPAddress.ToString());
			}
			finally
			{
				// Puts back the original address, which StandInSite.Camera2 holds as a string,
				// then refreshes the device so later tests see it at that address.
				device.IPAddress = IPAddress.Parse(StandInSite.Camera2);
				_run.Online(StandInSite.Camera2);
			}
		}

		[Fact]
		public void ChangeStreamSettingsSavesThePresetChosen()
		{
			// The EnumDialog's value selects the preset; with no Confirm, only that dialog is
			// answered.
			var log = _run.Perform<ChangeStreamSettings>(StandInSite.Sarix, a => a.Fill<EnumDialog>(d => d.Value = "Low Bandwidth"));
			Assert.Contains("StreamConfiguration SaveAllSettings -> 200", log);
			Assert.Contains("Successfully saved stream settings.", log);
			// Reading GetPresets back shows that the chosen settings were saved as the preset
			// named Current.
			Assert.Contains("<preset><descriptiveName>Current</descriptiveName><streamSettings><stream><resolution>640x360",
				_run.Soap(StandInSite.Sarix, "StreamConfiguration", "GetPresets", "result"));
		}

		[Fact]
		public void ChangeUpnpTtlSetsTheTtlChosen()
		{
			// The dialog holds a single NumericUpDown; Single throws if that ever changes.
			var log = _run.Perform<ChangeUpnpTtl>(StandInSite.Camera, a => a.Fill<NumericUpDownDialog>(d => d.Controls.OfType<NumericUpDown>().Single().Value = 9));
			Assert.Contains("DranetiaConfiguration SetTTL -> 200", log);
			Assert.Equal("9", _run.Soap(StandInSite.Camera, "DranetiaConfiguration", "GetTTL", "ttl"));
			_run.Online(StandInSite.Camera);
		}

		[Fact]
		public void DeleteFromSmDeletesTheDeviceAndListsItNoMore()
		{
			var log = _run.Perform<DeleteFromSmAction>(StandInSite.Nsd, a => a.Confirm());
			Assert.Contains("DeviceRegistry DeleteDevice -> 200", log);
			Assert.Null(ActionRun.SmEntry("uuid:t-nsd"));
			Assert.DoesNotContain(_run.DeviceList.GetRenvetecDevices(), d => d.UDN == "uuid:t-nsd");
			// Adds a device back to the list from its description so the shared list is not left
			// short for later tests; the SM entry deleted above is not recreated here.
			_run.DeviceList.AddDevice(RenvetecCommon.Factory.FromDescription(new Uri("http://127.0.8.12/description.xml")).RootDevice);
		}

		[Fact]
		public void EnableMulticastRecordingSetsTheNsmDefaults()
		{
			var log = _run.Perform<EnableMulticastRecording>(StandInSite.Nsm, a => a.Fill<EnableDisableDialog>(d => d.EnableSetting = true));
			Assert.DoesNotContain("Error:", log);
			var devices = NsmActions.GetDevices(ActionRun.NsmEndPoint);
			// The NSM's "default" entry carries the network mode that new devices take.
			Assert.Equal("multicast", devices["default"].Attributes["networkMode"]);
			// Assert.All passes on an empty sequence, so this checks only the entries typed Camera
			// that the NSM lists.
			Assert.All(devices.Where(d => d.Type == "Camera"), d => Assert.Equal("1", d.Attributes["multicast"]));
			Assert.Contains("nsdd restart", _run.Site.FileOf(StandInSite.Nsd, "commands.log"));
		}

		[Fact]
		public void GetLogFilesCopiesTheLogArchive()
		{
			var folder = Desk.TempFolder();
			// There are no dialog answers; the folder is the one path handed to Picks for the
			// folder picker.
			var log = _run.Perform<GetLogFilesAction>(StandInSite.Nvr, null, folder);
			Assert.DoesNotContain("Error:", log);
			// The archive is saved in a subfolder named after the device's address.
			var archive = Path.Combine(folder, StandInSite.Nvr, "Logs.tgz");
			Assert.True(File.Exists(archive), log);
			Assert.Equal(0x1f, File.ReadAllBytes(archive)[0]);
		}

		[Fact]
		public void IdentifyBlinksTheLights()
		{
			// With no answers given, Perform answers nothing but the file pickers, and this action
			// needs neither.
			var log = _run.Perform<IdentifyAction>(StandInSite.Camera);
			Assert.Contains("identify: blinking the lights", log);
		}

		[Fact]
		public void MarkOfflineThenOnlineSetsTheSmState()
		{
			// Offline must come first: the online step is checked as a change from the Offline
			// state back to Synced.
			var log = _run.Perform<MarkOfflineAction>(StandInSite.Camera2, a => a.Confirm());
			Assert.Contains("DeviceRegistry DeviceByeBye -> 200", log);
			Assert.Equal(DeviceState.Offline, ActionRun.SmEntry("uuid:t-cam22-camera").DeviceState);
			Assert.False(_run.Pair(StandInSite.Camera2).RenvetecDevice.IsOnline);

			log = _run.Perform<MarkOnlineAction>(StandInSite.Camera2, a => a.Confirm());
			Assert.Contains("DeviceRegistry DeviceAlive -> 200", log);
			Assert.Equal(DeviceState.Synced, ActionRun.SmEntry("uuid:t-cam22-camera").DeviceState);
			Assert.True(_run.Pair(StandInSite.Camera2).RenvetecDevice.IsOnline);
		}

		[Fact]
		public void MergeWithOfflineCameraMovesTheOldCameraAttributes()
		{
			// The Sarix camera has gone offline; the Lobby camera replaces it.
			var old = _run.Pair(StandInSite.Sarix);
			// MergeWithOfflineCamera is not public, so its type is found by name, and Action gives
			// it the window it needs.
			var merge = _run.Action(ActionRun.Hidden("MergeWithOfflineCamera"));
			// Marking the old camera's root offline before the run lets the macro offer it as the
			// camera to merge with.
			old.RenvetecDevice.Device.Root.IsOnline = false;
			try
			{
				// The restore it offers afterwards is declined at its file picker.
				var log = _run.Perform(merge, _run.Pair(StandInSite.Camera), a => a.Confirm().Fill<UtilitiesBase.Dialogs.DeviceSelectionDialog>(d =>
					((ListView)d.Controls.Find("lvDevices", true).Single()).Items[0].Selected = true).Confirm(), (string)null);
				Assert.Contains("DeviceRegistry DeviceAlive -> 200", log);
				// The surviving camera's entry records the UDN of the camera it replaced.
				Assert.Equal("uuid:t-cam21-camera", ActionRun.SmEntry("uuid:t-cam20-camera").DeviceAttributes["SYS_ReplacedCamUdn"]);
				Assert.Equal("Parking", ActionRun.SmEntry("uuid:t-cam20-camera").DeviceAttributes["friendlyName"]);
				Assert.Equal("Replaced Parking", ActionRun.SmEntry("uuid:t-cam21-camera").DeviceAttributes["friendlyName"]);
				Assert.Equal("Failed Camera Group", ActionRun.SmEntry("uuid:t-cam21-camera").DeviceAttributes["SYS_PERM_Group"]);
			}
			finally
			{
				old.RenvetecDevice.Device.Root.IsOnline = true;
				_run.Online(StandInSite.Sarix);
				// Each string is "udn-suffix attribute value", split on spaces. For example,
				// "t-cam21-camera CameraNumber 2" sets CameraNumber to "2" on uuid:t-cam21-camera.
				// "t-cam20-camera SYS_ReplacedCamUdn " splits to an empty third part, which clears
				// that attribute.
				foreach (var a in new[] { "t-cam20-camera friendlyName Lobby", "t-cam20 friendlyName Lobby", "t-cam20-camera CameraNumber 1",
					"t-cam20-camera SYS_PERM_Group Entrances", "t-cam20-camera SYS_ReplacedCamUdn ", "t-cam21-camera friendlyName Parking",
					"t-cam21 friendlyName Parking", "t-cam21-camera CameraNumber 2", "t-cam21-camera SYS_PERM_Group Outside" })
					SystemManager.SetDeviceAttributeValue("uuid:" + a.Split(' ')[0], a.Split(' ')[1], a.Split(' ')[2], true);
			}
		}

		[Fact]
		public void ResetBothFallsBackToResetSync()
		{
			var log = _run.Perform<ResetBothAction>(StandInSite.Nvr, a => a.Confirm());
			// The NVR's security cannot be reset here, so the log carries the fallback message
			// while the sync is still reset.
			Assert.Contains("Reset Sync was performed but we were unable to reset security", log);
			Assert.Equal("0", _run.Soap(StandInSite.Nvr, "DranetiaConfiguration", "IsSynced", "isSynced"));
			_run.Online(StandInSite.Nvr);
		}

		[Fact]
		public void ResetSecurityUnregistersTheDevice()
		{
			var log = _run.Perform<ResetSecurityAction>(StandInSite.Camera2, a => a.Confirm());
			Assert.Contains("DranetiaConfiguration ResetSecurity -> 200", log);
			Assert.Equal("0", _run.Soap(StandInSite.Camera2, "DranetiaConfiguration", "IsRegistered", "isRegistered"));
			_run.Online(StandInSite.Camera2);
		}

		[Fact]
		public void ResetSyncUnsyncsTheDevice()
		{
			var log = _run.Perform<ResetSyncAction>(StandInSite.Nsd, a => a.Confirm());
			Assert.Contains("DranetiaConfiguration ResetSynced -> 200", log);
			Assert.Equal("0", _run.Soap(StandInSite.Nsd, "DranetiaConfiguration", "IsSynced", "isSynced"));
			_run.Online(StandInSite.Nsd);
		}

		[Fact]
		public void ResetToDhcpRewritesTheInterfacesFile()
		{
			var log = _run.Perform<ResetToDhcpAction>(StandInSite.Camera2, a => a.Confirm());
			Assert.DoesNotContain("Error", log);
			Assert.Contains("iface eth0 inet dhcp", _run.Site.FileOf(StandInSite.Camera2, "etc/network/interfaces"));
			Assert.Contains("shutdown -rf now", _run.Site.FileOf(StandInSite.Camera2, "commands.log"));
			Assert.False(_run.Pair(StandInSite.Camera2).RenvetecDevice.IsOnline);
			_run.Online(StandInSite.Camera2);
		}

		[Fact]
		public void RestartRestartsTheDevice()
		{
			var log = _run.Perform<RestartAction>(StandInSite.Camera, a => a.Confirm());
			Assert.Contains("DranetiaConfiguration Restart -> 200", log);
			// The restart shows only in the site's log after the device has answered, so
			// StandInSays polls for it.
			Assert.True(_run.StandInSays("127.0.8.20 restarted"));
			_run.Online(StandInSite.Camera);
		}

		[Fact]
		public void SetPtzModeWritesTheCameraAndEncoder()
		{
			var log = _run.Perform<SetPtzMode>(StandInSite.Camera, a => a.Fill<PTZModeDialog>(d =>
			{
				d.PTZType = PTZModeDialog.PTZTypes.Dome;
				d.PTZMode = PTZModeDialog.PTZModes.Coaxitron;
				d.Address = 5;
				d.BaudRate = 9600;
			}));
			Assert.DoesNotContain("Error:", log);
			var camera = _run.Soap(StandInSite.Camera, "CameraConfiguration", "GetConfiguration", "cameraConfig");
			// Spaces and newlines are stripped from the configuration first, so the four elements
			// match as one run whatever the layout.
			Assert.Contains("<cameraType>1</cameraType><controlMode>1</controlMode><cameraAddress>5</cameraAddress><coaxMode>1</coaxMode>", camera.Replace("\n", "").Replace(" ", ""));
			Assert.Contains("<dome>1</dome>", camera);
			Assert.Contains("<bps>9600</bps>", _run.Soap(StandInSite.Camera, "EncoderConfiguration", "GetConfiguration", "encoderConfig"));
		}

		[Fact]
		public void SetSmAttributesSetEveryDeviceOfTheUnit()
		{
			foreach (var set in new[] { "SetSmLocation:SYS_PERM_Location:/Site/Lab/", "SetSmGroup:SYS_PERM_Group:Lab", "SetNvrAssociation:SYS_NvrAssoc:uuid:t-nsm-nvr" })
			{
				// Splitting into at most three parts keeps colons in the value.
				// "SetNvrAssociation:SYS_NvrAssoc:uuid:t-nsm-nvr" gives the action, the attribute
				// and "uuid:t-nsm-nvr".
				var parts = set.Split(new[] { ':' }, 3);
				// The action runs on the camera's pair and shows an input dialog; the value is
				// then checked on the encoder's UDN, the unit's other device.
				var log = _run.Perform(_run.Action(ActionRun.Hidden(parts[0])), _run.Pair(StandInSite.Camera),
					a => a.Confirm().Fill<InputDialog>(d => d.Value = parts[2]), null);
				Assert.Contains("Successfully set", log);
				Assert.Equal(parts[2], ActionRun.SmEntry("uuid:t-cam20-encoder").DeviceAttributes[parts[1]]);
			}
		}

		[Fact]
		public void SilenceStorageAlarmSilencesTheNsmAndTheRecorderAdapters()
		{
			var log = _run.Perform<SilenceStorageAlarm>(StandInSite.Nsm);
			Assert.Contains("Success: Silencing alarm on adapter...", log);
			// On the NSM the alarm is silenced by a command typed into a screen session.
			Assert.Contains("screen -S palRuntime -p0 -X stuff beepoff\n", _run.Site.FileOf(StandInSite.Nsm, "commands.log"));

			log = _run.Perform<SilenceStorageAlarm>(StandInSite.Nvr);
			Assert.DoesNotContain("Error", log);
			// On the NVR, adapters 0 and 1 each get their own silence command.
			Assert.Contains("megarc -silenceAlarm -a0\n", _run.Site.FileOf(StandInSite.Nvr, "commands.log"));
			Assert.Contains("megarc -silenceAlarm -a1\n", _run.Site.FileOf(StandInSite.Nvr, "commands.log"));
		}

		[Fact]
		public void UnifiedBackupBacksUpTheRecorderConfiguration()
		{
			var folder = Desk.TempFolder();
			var log = _run.Perform<UnifiedBackup>(StandInSite.Nvr, null, folder);
			Assert.Contains("Configuration files: 1", log);
			// The backup is extracted into the same folder so that its files can be read back by
			// path.
			Tar.ExtractTo(Path.Combine(folder, StandInSite.Nvr, "UtilitiesBackup.tgz"), Tar.CompressionType.GZip, folder);
			Assert.Contains("<ntpAddress>127.0.0.1</ntpAddress>", File.ReadAllText(Path.Combine(folder, "UtilitiesBackup", "files", "usr", "local", "Dranetia", "Config.xml")));
		}

		[Fact]
		public void UnifiedRestoreRunsTheRestoreOnTheBackup()
		{
			var folder = Desk.TempFolder();
			// Builds the smallest backup this restore accepts: a UtilitiesBackup folder whose
			// info.txt names the model.
			Directory.CreateDirectory(Path.Combine(folder, "UtilitiesBackup"));
			File.WriteAllText(Path.Combine(folder, "UtilitiesBackup", "info.txt"), "MODEL_NAME=NVR-100\n");
			Tar.ArchiveFolder(folder, Tar.CompressionType.GZip, false, folder + ".tgz", 33279);
			// The archive's path is the one pick, answering the restore's file picker.
			var log = _run.Perform<UnifiedRestore>(StandInSite.Nvr, null, folder + ".tgz");
			Assert.DoesNotContain("Error:", log);
			Assert.Contains("Rebooting to apply the restored configuration.", log);
			_run.Online(StandInSite.Nvr);
		}

		[Fact]
		public void UpdateTellsTheDeviceToFetchThePackage()
		{
			// Makes sure a package for the camera's model exists in the store; PackageFor adds one
			// only once.
			_run.PackageFor("IPC-200");
			var log = _run.Perform<UpdateAction>(StandInSite.Camera, a => a.Confirm());
			Assert.True(Regex.IsMatch(log, "127.0.8.20 update: manifest http://[^ ]+/Packages/TestFirmware_IPC-200/Manifest.xml, package http://[^ ]+/update.ppm"), log);
			// Whether the device can fetch the package depends on which program address it was
			// given, so each case expects its own outcome.
			if (_run.ServedOnLoopback(StandInSite.Camera))
				Assert.True(_run.StandInSays("127.0.8.20 updated from http://127.0.0.1:"), log);
			else // the stand-in does not reach the program's LAN address
				Assert.Contains("Error: Software update failed to update the specified device.", log);
			// Its completion text is not left for the next run, whose action may set no message.
			Assert.Equal("", _run.Program.Run(() => _run.Program.Window.UpdateDialog.Message));
			_run.Online(StandInSite.Camera);
		}

		[Fact]
		public void EnableCameraAudioAndMotionSwitchThemOff()
		{
			var log = _run.Perform<EnableCameraAudioAction>(StandInSite.Camera, a => a.Fill<EnableDisableDialog>(d => d.EnableSetting = false));
			// The two logs are joined with no separator; the checks below only look for error
			// lines and read the configuration.
			log += _run.Perform<EnableMotionAction>(StandInSite.Camera, a => a.Fill<EnableDisableDialog>(d => d.EnableSetting = false));
			Assert.DoesNotContain("Error:", log);
			var config = _run.Soap(StandInSite.Camera, "CameraConfiguration", "GetConfiguration", "cameraConfig");
			Assert.Contains("<audioEnable>0</audioEnable>", config);
			Assert.Contains("<motionDetectionEnable>0</motionDetectionEnable>", config);
		}

		[Fact]
		public void AutofocusStartsTheFocus()
		{
			var log = _run.Perform<Autofocus>(StandInSite.Sarix, a => a.Fill<UserPassDialog>(d => { d.User = "admin"; d.Password = _run.Site.Password; }));
			Assert.Contains("127.0.8.21 auto focus started", log);
			Assert.Contains("The action completed successfully.", log);
		}

		[Fact]
		public void BugReportSavesTheReport()
		{
			var folder = Desk.TempFolder();
			var log = _run.Perform<BugReport>(StandInSite.Sarix, a => a.Fill<UserPassDialog>(d => { d.User = "admin"; d.Password = _run.Site.Password; }), folder);
			Assert.Contains("The bug report was downloaded successfully.", log);
			Assert.True(File.Exists(Path.Combine(folder, "bug_report_127.0.8.21.txt.gz")), log);
		}

		[Fact]
		public void SarixPushUpdatePushesTheImageAndTheCameraComesBack()
		{
			_run.PackageFor("IPC-300S");
			// The program reads the camera's version once it lists it.
			Assert.True(Desk.Until(() => _run.Pair(StandInSite.Sarix).RenvetecDevice.Version == "1.6.5", 20));
			// 1.6.5: the downloader is set up over SSH first; Yes to Boot Logging waits for the camera to come back.
			var log = _run.Perform<SarixPushUpdateAction>(StandInSite.Sarix, a => a.Confirm().Confirm());
			Assert.Contains("127.0.8.21 push update: received rootfs.nand.jffs2 (10 bytes) on port 8888", log);
			Assert.Contains("Success: Update completed with the following output", log);
			Assert.Contains("Checkpoint", _run.Site.FileOf(StandInSite.Sarix, "usr/local/bin/checkpoint.sh"));
			// The checkpoint script must land in the device's file tree, not on the machine
			// running the tests.
			Assert.False(File.Exists("/usr/local/bin/checkpoint.sh"));
		}
	}

	/// <summary>
	/// Runs one action of the program as its menu item would, on stand-in devices, answering its
	/// dialogs, and gives what was logged meanwhile: the update agent's entries ("Type: text",
	/// uncaught job errors as "Exception: ...") and the device stand-in's lines.
	/// </summary>
	public sealed class ActionRun
	{
		/// <summary>
		/// The NSM's endpoint, used by the NsmActions calls that read and change its devices.
		/// </summary>
		public static readonly IPEndPoint NsmEndPoint = new IPEndPoint(IPAddress.Parse(StandInSite.Nsm), 10000);

		public ActionRun(ProgramFixture program)
		{
			Program = program;
			Site = StandInSite.For(program);
			// The list is the kernel's DeviceList, the one the program's window shows.
			DeviceList = program.Bootstrapper.Kernel.Get<DeviceList>();
		}

		public ProgramFixture Program { get; private set; }
		public StandInSite Site { get; private set; }
		public DeviceList DeviceList { get; private set; }

		public DevicePair Pair(string address)
		{
			return Site.Pair(DeviceList, address);
		}

		/// <summary>
		/// The program's instance of the action (the one the window joined); one the window left out
		/// (internal-only, without a licence) is set to work for the window.
		/// </summary>
		public IDeviceAction Action(Type type)
		{
			// The kernel's instance is the one the window holds, so actions set up by the window
			// are the ones run.
			var action = (IDeviceAction)Program.Bootstrapper.Kernel.Get(type);
			// An action the window did not take up has no MainWindow; giving it the window lets
			// its dialogs open over it.
			if (action.MainWindow == null)
				action.MainWindow = Program.Window;
			return action;
		}

		// An action class of the program that is not public.
		public static Type Hidden(string name)
		{
			// Searches the program's assembly for the single type with that name; Single throws if
			// none or several match.
			return typeof(UpdateAgent).Assembly.GetTypes().Single(t => t.Name == name);
		}

		public string Perform<T>(string address, Func<Answers, Answers> answers = null, params string[] picks) where T : IDeviceAction
		{
			return Perform(Action(typeof(T)), Pair(address), answers, picks);
		}

		/// <summary>
		/// The site log's length when the last Perform began, so StandInSays only looks at lines
		/// logged since then.
		/// </summary>
		private int _served;

		public string Perform(IDeviceAction action, DevicePair pair, Func<Answers, Answers> answers, params string[] picks)
		{
			var agent = Program.Bootstrapper.Kernel.Get<IUpdateAgent>();
			var log = new List<string>();
			// Only site log lines after this count are returned, so earlier actions' lines are
			// left out.
			var served = _served = Site.Log.Count;
			// Agent events may be raised on other threads, so every access to log is locked.
			EventHandler<EventArgs<LogEntry>> info = (s, e) => { lock (log) log.Add(e.Value.LogEntryType + ": " + e.Value.Description); };
			EventHandler<UpdateAgent.UpdateExceptionArgs> error = (s, e) => { lock (log) log.Add("Exception: " + e.Exception); };
			agent.UpdateInfo += info;
			agent.UpdateError += error;
			try
			{
				var pairs = new[] { pair };
				// The action runs on the UI thread because its dialogs are forms there. Answers
				// and Picks are disposed as soon as PerformAction returns.
				var run = Program.Window.BeginInvoke((Action)(() =>
				{
					// A null answers function falls back to identity, which still creates and
					// disposes one Answers.
					using ((answers ?? (a => a))(new Answers()))
					using (new Picks(picks ?? new string[0]))
						action.PerformAction(pairs);
				}));
				// After three minutes every modal form is closed so that the UI thread is freed,
				// and the timeout carries what was logged so far.
				if (!run.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(3)))
				{
					Program.Window.BeginInvoke((Action)(() => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => f.Close())));
					throw new TimeoutException(action.Name + " did not end: " + string.Join("\n", log));
				}
				// EndInvoke rethrows any exception the action threw on the UI thread.
				Program.Window.EndInvoke(run);
			}
			finally
			{
				// Unsubscribing in the finally keeps this run's handlers from collecting a later
				// run's entries.
				agent.UpdateInfo -= info;
				agent.UpdateError -= error;
			}
			// The stand-in's lines arrive through its output a little later.
			for (var count = -1; count != Site.Log.Count; Thread.Sleep(300))
				count = Site.Log.Count;
			// The agent's entries come first, followed by the site lines logged since the run
			// began.
			lock (log) return string.Join("\n", log.Concat(Site.LogSince(served)));
		}

		// Makes the program see the device as it is again, after an action marked it offline.
		public void Online(string address)
		{
			DeviceList.RefreshDevice(Pair(address).RenvetecDevice);
		}

		/// <summary>
		/// Waits (up to 20 s) for a line of the device stand-in's log since the last action, for
		/// what a device does after answering.
		/// </summary>
		public bool StandInSays(string text)
		{
			// Uses the count saved by the last Perform, so only lines logged since that action
			// began can match.
			return Desk.Until(() => Site.LogSince(_served).Any(l => l.Contains(text)), 20);
		}

		// Reads back what a device holds: one output of a SOAP action on the unit's service.
		public string Soap(string address, string service, string actionName, string output)
		{
			// The service type is built from the short name; "AudioOutput" becomes
			// urn:schemas-dranetia-com:service:AudioOutput:1.
			var device = Common.GetService(Pair(address).RenvetecDevice.Device, "urn:schemas-dranetia-com:service:" + service + ":1");
			var action = device.AddAction(actionName);
			// The action is invoked with no inputs set; only its named output is read back.
			action.Invoke();
			return action.GetArgumentValue(output);
		}

		// The SM's entry of a device, with its state and attributes; null when it has none.
		public static DeviceResult SmEntry(string udn)
		{
			// FirstOrDefault gives null when the SM lists no device with that UDN.
			return SystemManager.SmGetDevices(DeviceQuery.CreateUDNSearch(udn)).Cast<DeviceResult>().FirstOrDefault();
		}

		/// <summary>
		/// The package of the program's store for the model, added once: a manifest, an install.sh
		/// that only says so, and the image a push update takes from a package.
		/// </summary>
		public Package PackageFor(string model)
		{
			var packages = Program.Bootstrapper.Kernel.Get<Packages>();
			// The first package already in the store for the model is reused, so repeated calls
			// add nothing.
			var package = packages.GetPackages(model).FirstOrDefault();
			if (package != null) return package;
			var folder = Desk.TempFolder();
			File.WriteAllText(Path.Combine(folder, "Manifest.xml"), "<moduleCatalog><packageName>TestFirmware</packageName><modelName>" + model +
				"</modelName><packageVersion>2.8.0.13</packageVersion><modules></modules></moduleCatalog>");
			File.WriteAllText(Path.Combine(folder, "install.sh"), "echo Installed the test package\n");
			File.WriteAllText(Path.Combine(folder, "rootfs.nand.jffs2"), "test image");
			// The folder is archived as folder.ppm, which is the file the store adds.
			Tar.ArchiveFolder(folder, Tar.CompressionType.GZip, false, folder + ".ppm", 33279);
			return packages.AddPackage(folder + ".ppm");
		}

		/// <summary>
		/// Whether devices fetch from the program's web server at a loopback address: the first
		/// address it would give the device.
		/// </summary>
		public bool ServedOnLoopback(string address)
		{
			var endPoints = Program.Bootstrapper.Kernel.Get<IUpdateAgent>().UpdateDevice.LocalIPEndPoints;
			// Orders the program's endpoints as the device at that address on port 80 would prefer
			// them; only the first one is tested for loopback.
			return IPAddress.IsLoopback(RenvetecCommon.GetPreferredOrder(new IPEndPoint(IPAddress.Parse(address), 80), endPoints).First().Address);
		}
	}

	/// <summary>
	/// Answers Mono's folder and file pickers, which Answers can't name by type, in order: the next
	/// one open gets the path and OK, or Cancel for a null path. Create it on the UI thread.
	/// </summary>
	public sealed class Picks : IDisposable
	{
		/// <summary>
		/// A Windows Forms timer ticks on the thread that created it, which is why Picks must be
		/// created on the UI thread.
		/// </summary>
		private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
		private readonly Queue<string> _paths;

		public Picks(string[] paths)
		{
			_paths = new Queue<string>(paths);
			_timer.Tick += (s, e) => Pick();
			_timer.Start();
		}

		private void Pick()
		{
			// Only a visible modal form whose type is named DialogForm counts as a picker.
			var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Modal && f.GetType().Name == "DialogForm");
			// With no picker open or nothing left to give, the tick does nothing and the timer
			// keeps polling.
			if (form == null || _paths.Count == 0) return;
			var path = _paths.Dequeue();
			// A null path cancels the picker; any other path is entered and accepted through
			// Desk.Pick.
			if (path == null) form.DialogResult = DialogResult.Cancel;
			else Desk.Pick(path)(form);
		}

		public void Dispose()
		{
			_timer.Dispose();
		}
	}
}
