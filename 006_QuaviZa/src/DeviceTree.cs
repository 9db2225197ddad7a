using System.Windows.Forms;
using Renvetec.Controls;
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase;

namespace QuaviZa
{
	/// <summary>
	/// The devices as a tree by model, each with its embedded devices, services and actions;
	/// "Go to device" switches here and selects a device.
	/// </summary>
	[UsedImplicitly]
	public class DeviceTree : UtilitiesModule
	{
		private readonly RenvetecTreeView _tree;

		public DeviceTree(IDeviceList deviceList, ISettings settings, IAuthorization authorization,
			IDeviceFilterProvider deviceFilterProvider, ISmRegistrationInfo smRegistrationInfo)
			: base(deviceList, settings, authorization, deviceFilterProvider)
		{
			_tree = new RenvetecTreeView(deviceList, smRegistrationInfo, deviceFilterProvider)
			{
				Dock = DockStyle.Fill,
				ShowServices = true,
				ShowActions = true
			};
			Controls.Add(_tree);
		}

		public override string ModuleName
		{
			get { return "Device Tree"; }
		}

		public override int ModuleOrder
		{
			get { return 0; }
		}

		public override DevicePair[] SelectedDevices
		{
			get
			{
				var node = _tree.SelectedNode as DeviceNode;
				return node == null ? new DevicePair[0] : new[] { new DevicePair(node.RenvetecDevice, node.Device) };
			}
		}

		protected override void OnInit()
		{
			// Listening loads the devices.
			_tree.ListenForEvents = true;
		}

		public void SetSelectedDevice(IDevice device)
		{
			_tree.SetSelectedDevice(device);
		}

		public void SetSelectedDevice(RenvetecDevice device)
		{
			if (device.Device != null)
				_tree.SetSelectedDevice(device.Device);
		}
	}
}
