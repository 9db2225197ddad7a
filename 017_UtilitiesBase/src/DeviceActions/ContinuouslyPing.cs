/*
 * Opens a continuous ping to each selected device's IP address, one process per device, and gives
 * the action's menu item a Ctrl+P shortcut. On Windows, ping runs directly with -t so it keeps
 * going until stopped. On other platforms, a terminal command line is built that runs ping inside
 * a terminal window.
 */
using System.ComponentModel;
using Renvetec.Core;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    public class ContinuouslyPing : DeviceAction
    {
        public ContinuouslyPing(IUpdateAgent updateAgent)
            : base(updateAgent)
        {
        }

        public override string Name
        {
            get { return "Continuously Ping"; }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            try
            {
                // The try wraps the whole loop, so if starting a process throws for one device,
                // the devices after it are skipped and a single error dialog is shown.
                foreach (DevicePair pair in devices)
                {
                    if (Utilities.IsWindows)
                    {
                        Utilities.StartProcess("ping", string.Format("-t {0}", pair.RenvetecDevice.IPAddress));
                    }
                    else
                    {
                        //attempt to open in gnome terminal. If that fails, open in xterm
                        Utilities.StartProcess(string.Format("gnome-terminal -e \"ping {0}\" || xterm -e \"ping {0}\"", pair.RenvetecDevice.IPAddress));
                    }
                }
            }
            catch (Win32Exception ex)
            {
                MainWindow.ShowError("Unable to start ping. " + ex.Message, "Unable to start ping");
            }
        }

        public override DeviceActionMenuItem GetMenuItem()
        {
            DeviceActionMenuItem menuItem = base.GetMenuItem();

            menuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlP;

            return menuItem;
        }
    }
}
