/*
 * System-wide macro, limited to admins, that resets the admin passwords stored in the System
 * Manager's database by running a shell command on the System Manager device. RealPerformAction
 * shows an info message when no System Manager is known. Otherwise it builds a one-entry device
 * list, wraps the command in a Script, asks the factory for a runner that supports it, and starts
 * the update with that runner's Execute.
 */
using System.Collections;
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    /// <summary>
    /// Resets admin passwords
    /// </summary>
    [UsedImplicitly]
    public class ResetAdminPassword : SystemMacro
    {
        private readonly IScriptRunnerFactory _factory;
        private readonly IDeviceList _deviceList;

        public ResetAdminPassword(IUpdateAgent updateAgent, IScriptRunnerFactory factory,IDeviceList deviceList) : base(updateAgent)
        {
            _factory = factory;
            _deviceList = deviceList;
        }

        public override bool RequiresAdmin
        {
            get { return true; }
        }

        public override string Name
        {
            get
            {
                return "Reset Admin Password";
            }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            if (SystemManager.Device == null)
            {
                MainWindow.ShowInfo("The system manager has not been found.", "System Manager Required");
            }
            else
            {
                // get sm and perform action
                var sm = new ArrayList { _deviceList.GetDevice(SystemManager.Device.UDN) };
                // Two psql updates on table userpswd for userdbid 1, one for type 1 and one for
                // type 2; they are joined by &&, so the second runs only if the first succeeds.
                const string script =
@"/usr/local/pgsql/bin/psql -Udranetia DeviceManager -c ""update userpswd set data = 'PASSWORD_PLACEHOLDER_1' where userdbid = 1 and type = 1;"" && /usr/local/pgsql/bin/psql -Udranetia DeviceManager -c ""update userpswd set data = 'PASSWORD_PLACEHOLDER_2' where userdbid = 1 and type = 2;""";

                var myScript = new Script { Name = "Reseting admin password...", Contents = script, MakeDeviceOffline = false };
                // The factory returns the first registered runner whose SupportsScript accepts
                // this script.
                IScriptRunner runner = _factory.GetRunner(myScript);

                MainWindow.UpdateDialog.Message = "Reseting admin password...";
                // myScript is passed as update data for the runner's Execute callback to use.
                MainWindow.StartUpdate(sm, runner.Execute, myScript);
            }
        }
    }
}
