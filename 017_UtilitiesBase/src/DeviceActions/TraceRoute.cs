/*
 * Opens a trace-route window for each selected device whose IP address parses. On Windows, cmd
 * runs tracert followed by pause; elsewhere, xterm runs tracepath followed by read, so the window
 * stays open until a key or Enter is pressed. A start failure shows one error and skips the
 * remaining devices. The menu item is bound to Ctrl+T.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
	public class TraceRoute : DeviceAction
	{
		public TraceRoute(IUpdateAgent updateAgent)
			: base(updateAgent)
		{
		}

		public override string Name
		{
			get { return "Trace Route"; }
		}

		protected override void RealPerformAction(DevicePair[] devices)
		{
			try
			{
				foreach (var device in devices)
				{
					IPAddress address;

					// Devices whose IP text does not parse are skipped with no message.
					if (!IPAddress.TryParse(Convert.ToString(device.RenvetecDevice.IPAddress), out address))
						continue;

					if (Utilities.IsWindows)
						Utilities.StartProcess("cmd", $"/C \"tracert {device.RenvetecDevice.IPAddress} && pause\"");
					else
					{
						Utilities.StartProcess($"xterm -e \"tracepath {device.RenvetecDevice.IPAddress}; read\"");
					}
				}
			}
			catch (Win32Exception ex)
			{
				MainWindow.ShowError("Unable to start tracert. " + ex.Message,
					"Unable to start tracert");
			}
		}

		public override DeviceActionMenuItem GetMenuItem()
		{
			DeviceActionMenuItem item = base.GetMenuItem();

			item.Shortcut = Shortcut.CtrlT;

			return item;
		}
	}
}
