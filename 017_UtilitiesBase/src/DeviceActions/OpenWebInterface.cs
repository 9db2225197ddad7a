/*
 * Opens a browser at the IP address of each selected unit. Open picks the URL from the unit's main
 * device type, and GetMainDevice first swaps a system log, event arbiter, script manager or
 * virtual alarm array unit for a System Manager at the same IP. System Manager types get an https
 * URL, the four service types get an error, and anything else gets plain http.
 */
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using SeldaVio;
using Renvetec.Core;
using SeldaVio.Renvetec;
using Renvetec.UPnP;

namespace UtilitiesBase.DeviceActions
{
	/// <summary>
	/// Opens the webpage app at the device's IP address.
	/// </summary>
	public class OpenWebInterface : DeviceAction
	{
		private readonly IDeviceList _deviceList;

		public OpenWebInterface(IUpdateAgent updateAgent, IDeviceList deviceList)
			: base(updateAgent)
		{
			_deviceList = deviceList;
		}


		public override string Name
		{
			get { return "Open Web Interface"; }
		}

		protected override void RealPerformAction(DevicePair[] devices)
		{
			// A Win32Exception from any device ends the loop, so devices later in the selection
			// are not opened.
			try
			{
				// Exec the browser and open the WebInterface page
				foreach (DevicePair device in devices)
					Open(device, MainWindow);
			}
			catch (Win32Exception ex)
			{
				MainWindow.ShowError("Unable to open web interface. " + ex.Message, "Error");
			}
		}

		public void Open(DevicePair pair, IMainWindow window)
		{
			IDevice mainDevice = GetMainDevice(pair.RenvetecDevice);
			// A unit with no main device gets an empty type, which matches no case and keeps the
			// plain http URL.
			string type = mainDevice != null ? mainDevice.DeviceType : string.Empty;
			string url = "http://{0}/";

			switch (type)
			{
				case "urn:schemas-dranetia-com:device:SystemLogDevice:1":
				case "urn:schemas-dranetia-com:device:EventArbiter:1":
				case "urn:schemas-dranetia-com:device:ScriptManager:1":
				case "urn:schemas-dranetia-com:device:VirtualAlarmArray:1":
					window.ShowError("Please select the System Manager device instead.", "Error");
					return;

				case "urn:schemas-dranetia-com:device:SystemManagerDevice:1":
				case "urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1":
					// An SM5200 is reached on the default https port; other System Manager devices
					// use port 10000.
					if (RenvetecCommon.IsSM5200(mainDevice))
						url = "https://{0}/";
					else
						url = "https://{0}:10000/";
					break;
			}

			// The address always comes from the selected unit, so a System Manager found at the
			// same IP gets the same host.
			Utilities.StartProcess(string.Format(url, pair.RenvetecDevice.IPAddress));
		}

		private IDevice GetMainDevice(RenvetecDevice main)
		{
			if (main == null)
				return null;

			var type = main.DeviceType;
			switch (type)
			{
				case "urn:schemas-dranetia-com:device:SystemManagerDevice:1":
				case "urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1":
					return main.MainDevice;

				case "urn:schemas-dranetia-com:device:SystemLogDevice:1":
				case "urn:schemas-dranetia-com:device:EventArbiter:1":
				case "urn:schemas-dranetia-com:device:ScriptManager:1":
				case "urn:schemas-dranetia-com:device:VirtualAlarmArray:1":
					IPAddress ip = main.IPAddress;
					var endpoints = _deviceList.GetRenvetecDevices().Where(renvetec => Equals(renvetec.IPAddress, ip));
					foreach (RenvetecDevice renvetec in endpoints)
					{
						var endpointtype = renvetec.MainDevice.DeviceType;
						if (endpointtype == "urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1" ||
							endpointtype == "urn:schemas-dranetia-com:device:SystemManagerDevice:1")
							return renvetec.MainDevice;
					}
					// No System Manager was found at this IP, so the unit's own service device is
					// returned, and Open shows the error.
					return main.MainDevice;

				default:
					return main.MainDevice;
			}
		}

		public override DeviceActionMenuItem GetMenuItem()
		{
			DeviceActionMenuItem menuItem = base.GetMenuItem();
			menuItem.Shortcut = Shortcut.CtrlW;

			return menuItem;
		}
	}
}
