using System;
using System.Linq;
using System.Net;
using QuaviZa.Diagnostics;
using QuaviZa.Diagnostics.Interfaces;
using SeldaVio;
using Xunit;

namespace QuaviZa.Tests
{
	/// <summary>
	/// The checks the program's kernel holds, run on the tests' stand-in site: a healthy unit
	/// passes each, and the same unit broken (a stopped service, a dropped index, a slow link, a
	/// device the SM does not count synced) fails it.
	/// </summary>
	[Collection("Program")]
	public class SiteDiagnosticsTests
	{
		private readonly ProgramFixture _program;
		private readonly StandInSite _site;

		public SiteDiagnosticsTests(ProgramFixture program)
		{
			_program = program;
			_site = StandInSite.For(program);
		}

		private DiagnosticOverallResult Run(string check, string address)
		{
			var device = _program.Bootstrapper.Kernel.Get<DeviceList>().GetRenvetecDevices().First(d => d.IPAddress.ToString() == address);
			return _program.Bootstrapper.Kernel.GetAll<IDiagnostic>().Single(d => d.Name == check).Run(device).Result;
		}

		private void AssertPass(string address, params string[] checks)
		{
			Assert.Equal(checks.Select(c => c + ": Pass"), checks.Select(c => c + ": " + Run(c, address)));
		}

		/// <summary>
		/// The check's result while a file of the unit reads otherwise (from replaced by to); the
		/// file is mended after.
		/// </summary>
		private DiagnosticOverallResult RunWhile(string check, string address, string file, string from, string to)
		{
			using (var shell = _program.Bootstrapper.Kernel.Get<SSH>().CreateShell(IPAddress.Parse(address), "root"))
			{
				shell.SendCommand(string.Format("sed -i 's/{0}/{1}/' {2}", from, to, file));
				try
				{
					return Run(check, address);
				}
				finally
				{
					shell.SendCommand(string.Format("sed -i 's/{1}/{0}/' {2}", from, to, file));
				}
			}
		}

		[Fact]
		public void ServicesCheck_PassesWhileTheKindsServicesRun_FailsWhenOneStops()
		{
			foreach (var address in new[] { StandInSite.Sm, StandInSite.Nsm, StandInSite.Nsd, StandInSite.Nvr, StandInSite.Camera })
				AssertPass(address, "all services running");
			Assert.Equal(DiagnosticOverallResult.Fail, RunWhile("all services running", StandInSite.Nvr, "/etc/init.d/nvrd", "is running", "is stopped"));
		}

		[Fact]
		public void DatabaseChecks_PassOnTheUnitsDatabases_FailOnADroppedIndex()
		{
			AssertPass(StandInSite.Sm, "postgres check", "check sm database", "system logger diagnostic");
			AssertPass(StandInSite.Nsm, "postgres check", "recorder has database entries");
			AssertPass(StandInSite.Nsd, "clips from the future", "overlapping clips", "inconsistent clips");
			AssertPass(StandInSite.Nvr, "check nsd database", "recorder has database entries", "clips from the future", "overlapping clips", "inconsistent clips");
			_site.Query(StandInSite.Sm, "DeviceManager", "drop index deviceupnpudnsk");
			try
			{
				Assert.Equal(DiagnosticOverallResult.Fail, Run("check sm database", StandInSite.Sm));
			}
			finally
			{
				_site.Query(StandInSite.Sm, "DeviceManager", "create index deviceupnpudnsk on device (upnpudn)");
			}
		}

		[Fact]
		public void LinkSpeedAndNsmInterface_PassAtTheKindsSpeed_LinkSpeedFailsBelowIt()
		{
			AssertPass(StandInSite.Nsm, "link speed", "nsm manager validation");
			AssertPass(StandInSite.Camera, "link speed");
			// A camera is expected at 100 Mbit/s.
			Assert.Equal(DiagnosticOverallResult.Fail, RunWhile("link speed", StandInSite.Camera, "/var/log/messages", "link up, 100Mbps", "link up, 10Mbps"));
		}

		[Fact]
		public void SmStateCheck_PassesForAnOnlineSyncedDevice_FailsWhenTheSmHasItNotSynced()
		{
			AssertPass(StandInSite.Camera, "sm state matches online state");
			var camera = _site.Pair(_program.Bootstrapper.Kernel.Get<DeviceList>(), StandInSite.Camera).RenvetecDevice;
			Alive(camera, "0");
			try
			{
				Assert.Equal(DiagnosticOverallResult.Fail, Run("sm state matches online state", StandInSite.Camera));
			}
			finally
			{
				Alive(camera, "1");
			}
		}

		/// <summary>
		/// Tells the SM that the device is alive, synced or not, as the program's Mark Online does.
		/// </summary>
		private static void Alive(SeldaVio.Renvetec.RenvetecDevice device, string sync)
		{
			var action = SystemManager.Device.Root.RootDevice.GetService("urn:schemas-dranetia-com:service:DeviceRegistry:1").AddAction("DeviceAlive");
			action.AddArgument("deviceUdn", device.UDN);
			action.AddArgument("deviceDescUrl", device.DescriptionURL);
			action.AddArgument("timeout", "1800");
			action.AddArgument("recurse", "1");
			action.AddArgument("synch", sync);
			action.AddArgument("sync", sync);
			action.AddArgument("sysCfgQuery", string.Empty);
			action.AddArgument("pageReq", string.Empty);
			action.InvokeAndClear();
		}
	}
}
