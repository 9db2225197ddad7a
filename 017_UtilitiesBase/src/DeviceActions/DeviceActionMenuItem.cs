using System.Windows.Forms;

namespace UtilitiesBase.DeviceActions
{
	/// <summary>
	/// The menu entry of a device action; its sub-actions are its sub-entries.
	/// </summary>
	public class DeviceActionMenuItem : MenuItem
	{
		public DeviceActionMenuItem(IDeviceAction action)
		{
			Action = action;
		}

		public IDeviceAction Action { get; private set; }
	}
}
