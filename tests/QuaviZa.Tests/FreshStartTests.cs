using System;
using System.IO;
using System.Linq;
using System.Threading;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using Renvetec.Reporting;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;
using UtilitiesBase.Reporting;
using Xunit;

namespace QuaviZa.Tests
{
	/// <summary>
	/// Jobs that read what the program learns from the SM, each in a program started for it alone:
	/// an AppDomain of its own has statics of its own (SmAttributes.Instance, DeviceList.Instance,
	/// ...), so nothing that another test registered or fetched is there. That program lists the
	/// run's stand-in site, as the shared program does.
	/// </summary>
	[Collection("Program")]
	public class FreshStartTests
	{
		private readonly ProgramFixture _program;

		public FreshStartTests(ProgramFixture program)
		{
			_program = program;
			StandInSite.For(program);
		}

		[Fact]
		public void DeleteFromNsmDeletesTheCameraStreams()
		{
			Fresh((program, list) =>
			{
				var pair = Pair(list, StandInSite.Sarix);
				var video = pair.Device.UDN + "/urn:dranetia-com:serviceId:VideoOutput-1";
				Desk.Perform(program, program.Bootstrapper.Kernel.Get<DeleteFromNsm>(), new[] { pair }, a => a.Confirm());
				Assert.Null(NsmActions.GetDevices(ActionRun.NsmEndPoint)[video]);
			});
		}

		[Fact]
		public void CameraReportGivesTheResolutionsAndTheRecorderTheSmAssociates()
		{
			Fresh((program, list) =>
			{
				var page = Generate(program, "Camera Report", list).Pages.Single();
				var recorder = ActionRun.SmEntry("uuid:t-cam21-camera").DeviceAttributes["SYS_NvrAssoc"];
				Assert.NotEmpty(recorder);
				Assert.Equal(recorder, page.Rows["uuid:t-cam21-camera"]["Recorder UDN"].Text);
				Assert.Equal("1920x1080", page.Rows["uuid:t-cam20-camera"]["Resolution"].Text);
			});
		}

		[Fact]
		public void SetLocationsAndGroupsOfferTheCamerasValue()
		{
			Fresh((program, list) =>
			{
				foreach (var set in new[] { "SetSmLocation SYS_PERM_Location", "SetSmGroup SYS_PERM_Group" })
				{
					var action = (IDeviceAction)program.Bootstrapper.Kernel.Get(ActionRun.Hidden(set.Split(' ')[0]));
					action.MainWindow = action.MainWindow ?? program.Window;
					var held = ActionRun.SmEntry("uuid:t-cam21-camera").DeviceAttributes[set.Split(' ')[1]];
					Assert.NotEmpty(held);
					string offered = null;
					// The dialog is accepted with the value the SM holds, as it should offer it.
					Desk.Perform(program, action, new[] { Pair(list, StandInSite.Sarix) }, a => a.Fill<InputDialog>(d => { offered = d.Value; d.Value = held; }));
					Assert.Equal(held, offered);
				}
			});
		}

		[Fact]
		public void SystemReportCountsTheDevicesTheSmLists()
		{
			Fresh((program, list) =>
			{
				Assert.True(Desk.Until(() => !list.IsSmSearching, 30));
				var listed = SystemManager.SmGetDevices(DeviceQuery.CreateDeviceTypeSearch("urn:schemas-upnp-org:device:Basic:1")).Count;
				Assert.Equal(listed.ToString(), Generate(program, "System Report", list).Pages.First().Rows.Single()["SM Count"].Text);
			});
		}

		/// <summary>
		/// Runs the job in a program of its own, once its devices are listed and it has fetched the
		/// SM's attributes.
		/// </summary>
		private void Fresh(Action<ProgramFixture, DeviceList> job)
		{
			// Mono shares a loaded assembly's references between AppDomains: modules that another
			// program loaded would bind to its libraries. A copy of them loads afresh.
			var modules = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fresh-modules-" + Guid.NewGuid().ToString("N"))).FullName;
			foreach (var file in Directory.GetFiles(_program.ModulePath))
				File.Copy(file, Path.Combine(modules, Path.GetFileName(file)));
			var domain = AppDomain.CreateDomain("Fresh start", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
			domain.SetData("ModulePath", modules);
			domain.SetData("job", job);
			domain.DoCallBack(Start);
			// xunit's exceptions don't cross domains: the failure comes back as text. The domain stays
			// loaded: Mono crashes unloading domains whose programs have run.
			var failure = (string)domain.GetData("failure");
			Directory.Delete(modules, true);
			Assert.True(failure == null, failure);
		}

		private static void Start()
		{
			// The program may know the SM as it starts (from the devices it saved last time).
			var obtained = new ManualResetEvent(false);
			SmAttributes.Instance.SmAttributesObtained += (s, e) => { if (SystemManager.Device != null) obtained.Set(); };
			var program = new ProgramFixture();
			try
			{
				var list = program.Bootstrapper.Kernel.Get<DeviceList>();
				foreach (var address in new[] { StandInSite.Sm, StandInSite.Nsm, StandInSite.Nsd, StandInSite.Nvr, StandInSite.Camera, StandInSite.Sarix, StandInSite.Camera2 })
					list.AddDevice(RenvetecCommon.Factory.FromDescription(new Uri("http://" + address + "/description.xml")).RootDevice);
				Assert.True(obtained.WaitOne(30000), "The SM's attributes did not come.");
				((Action<ProgramFixture, DeviceList>)AppDomain.CurrentDomain.GetData("job"))(program, list);
			}
			catch (Exception ex)
			{
				AppDomain.CurrentDomain.SetData("failure", ex.ToString());
			}
			finally
			{
				program.Dispose();
			}
		}

		private static Report Generate(ProgramFixture program, string name, DeviceList list)
		{
			return program.Bootstrapper.Kernel.GetAll<IReportGenerator>().Single(g => g.Name == name).Generate(list);
		}

		private static DevicePair Pair(DeviceList list, string address)
		{
			var device = list.GetRenvetecDevices().First(d => d.IPAddress.ToString() == address);
			return new DevicePair(device, device.MainDevice);
		}
	}
}
