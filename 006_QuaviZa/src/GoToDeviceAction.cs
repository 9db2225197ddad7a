/*
 * Brings the device tree module to the front and selects the single device pair's device there,
 * and binds the action's menu item to Ctrl+D.
 */
using System.Windows.Forms;
using SeldaVio.Renvetec;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;

namespace QuaviZa
{
	public class GoToDeviceAction : DeviceAction
	{
		public GoToDeviceAction(IUpdateAgent updateAgent)
			: base(updateAgent)
		{
		}

		public override string Name
		{
			get { return "Go to device"; }
		}

		/// <summary>
		/// Only a non-null array holding exactly one pair qualifies.
		/// </summary>
		public override bool CanPerform(DevicePair[] devices)
		{
			return (devices != null && devices.Length == 1);
		}

		public override void PerformAction(DevicePair[] devices)
		{
			// PerformAction does not check for null, so it relies on callers honouring CanPerform.
			if (Renvetec.Core.ArgHelper.BreakIf(devices.Length == 0))
				return;

			var tree = MainWindow.GetModule<DeviceTree>();
			if (tree == null)
				return;

			// The object casts force a reference comparison, so the tree is activated only when it
			// is not already the active module.
			if ((object)MainWindow.GetActiveModule() != (object)tree)
				MainWindow.SetActiveModule(tree);

			// Prefer the pair's Device, falling back to its RenvetecDevice when Device is null.
			if (devices[0].Device != null)
				tree.SetSelectedDevice(devices[0].Device);
			else
				tree.SetSelectedDevice(devices[0].RenvetecDevice);
		}

		public override DeviceActionMenuItem GetMenuItem()
		{
			var mi = base.GetMenuItem();
			mi.Shortcut = Shortcut.CtrlD;
			return mi;
		}
	}
}
