/*
 * Runs actions the window leaves out without a licence, each through ActionRun on the program's
 * own instance, as its menu item would be called. Each test checks the log entries and the device
 * or NSM state afterwards. The first test asserts that the window really holds none of these
 * actions. The update tests add a package for the model first and refresh the device afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;
using UtilitiesBase.DeviceActions.Internal;
using Xunit;

namespace QuaviZa.Tests
{
	/// <summary>
	/// The internal-only actions: without a licence the window leaves them out, so each test
	/// calls the program's instance directly, as its menu item would from behind the licence.
	/// </summary>
	[Collection("Program")]
	public class InternalActionTests
	{
		private readonly ActionRun _run;

		public InternalActionTests(ProgramFixture program)
		{
			_run = new ActionRun(program);
		}

		[Fact]
		public void WithoutALicenceTheWindowHasNoInternalActions()
		{
			// GetAction returns null for each action the window left out.
			Assert.Null(_run.Program.Window.GetAction<InternalDeviceActions>());
			Assert.Null(_run.Program.Window.GetAction<NsmDeleteDevice>());
			Assert.Null(_run.Program.Window.GetAction<RegisterWithSmMacro>());
		}

		[Fact]
		public void NsmDeleteDeviceDeletesTheUdnsGiven()
		{
			// Creates an extra audio device on the NSM, so deleting it touches nothing other tests
			// use.
			NsmActions.CreateAudioDevice(ActionRun.NsmEndPoint, "uuid:t-spare-mic", "http://127.0.8.20/description.xml");
			// The dialog's single TextBox receives the UDN to delete.
			var log = _run.Perform<NsmDeleteDevice>(StandInSite.Nsm, a => a.Fill<AddListDialog>(d => d.Controls.OfType<TextBox>().Single().Text = "uuid:t-spare-mic"));
			Assert.Contains("127.0.8.11 DELETE /devices/uuid:t-spare-mic -> 200", log);
			Assert.Null(NsmActions.GetDevices(ActionRun.NsmEndPoint)["uuid:t-spare-mic"]);
		}

		[Fact]
		public void NsmDeviceSearchLooksForTheDevicesTheNsmKnows()
		{
			var log = _run.Perform<NsmDeviceSearch>(StandInSite.Nsm);
			Assert.Contains("127.0.8.11 GET /devices -> 200", log);
			Assert.Contains("ssdp M-SEARCH upnp:rootdevice", log);
		}

		[Fact]
		public void ShowMotionMaskLogsTheMaskGrid()
		{
			var log = _run.Perform(_run.Action(ActionRun.Hidden("ShowMotionMask")), _run.Pair(StandInSite.Camera), null);
			// The mask is logged as rows of sixteen cells, each followed by Environment.NewLine.
			// Six rows of zeros come before the first row of ones.
			Assert.Contains(string.Concat(Enumerable.Repeat("0000000000000000" + Environment.NewLine, 6)) + "1111111111111111", log);
		}

		[Fact]
		public void StopAudioStreamsDisconnectsEverySession()
		{
			var log = _run.Perform<StopAudioStreams>(StandInSite.Camera);
			Assert.Contains("AudioOutput Disconnect -> 200", log);
			Assert.Contains("Audio streams stopped successfully.", log);
			// An empty sessionIds element shows that no session is left.
			Assert.Equal("<sessionIds></sessionIds>", _run.Soap(StandInSite.Camera, "AudioOutput", "GetActiveSessionIds", "sessionIds"));
		}

		[Fact]
		public void ManualUpdateInstallsThePackageOverSsh()
		{
			_run.PackageFor("IPC-200");
			var log = _run.Perform<ManualUpdateAction>(StandInSite.Camera2, a => a.Confirm());
			Assert.DoesNotContain("Error:", log);
			Assert.Contains("Installed the test package", log);
			Assert.Contains("Update installed; rebooting.", log);
			_run.Online(StandInSite.Camera2);
		}

		[Fact]
		public void UniversalUpdateSendsAPackageRewrittenForTheModel()
		{
			_run.PackageFor("IPC-200");
			// The unit itself, as the Device Tree lists its root.
			var nvr = _run.Pair(StandInSite.Nvr).RenvetecDevice;
			// The pair joins the NVR with its own root Device, as the Device Tree lists it. The
			// package dialog is accepted as it stands, then the action is confirmed.
			var log = _run.Perform(_run.Action(typeof(UniversalUpdate)), new DevicePair(nvr, nvr.Device), a => a.Fill<PackageSelection>(d => { }).Confirm());
			// The rewritten manifest is written to the packages folder, carrying the NVR's model
			// name in place of the package's.
			Assert.Contains("<modelName>NVR-100</modelName>", File.ReadAllText(Path.Combine(Packages.Path, "UniversalUpdate.tmp.xml")));
			Assert.True(Regex.IsMatch(log, "127.0.8.13 update: manifest http://[^ ]+/UniversalUpdate.tmp.xml, package http://[^ ]+/UniversalUpdate.tmp.ppm"), log);
			// The outcome depends on whether the device was given a loopback address to fetch
			// from.
			if (_run.ServedOnLoopback(StandInSite.Nvr))
				Assert.True(_run.StandInSays("127.0.8.13 updated from http://127.0.0.1:"), log);
			else // the stand-in does not reach the program's LAN address
				Assert.Contains("Error: Software update failed to update the specified device.", log);
			_run.Online(StandInSite.Nvr);
		}

		[Fact]
		public void RegisterWithSmRegistersTheKey()
		{
			var log = _run.Perform<RegisterWithSmMacro>(StandInSite.Sm);
			Assert.DoesNotContain("Error:", log);
			Assert.Contains("127.0.8.10 key registered for", log);
		}
	}
}
