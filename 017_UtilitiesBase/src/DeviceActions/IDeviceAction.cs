/*
 * Contract for an action run on selected device pairs, arranged as a tree through its parent and
 * sub-action members, with flags that limit who may run it and a menu item that presents it.
 */
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
	public interface IDeviceAction
	{
		MainWindowBase MainWindow { get; set; }

		string Name { get; }
		
		int Order { get;  }

		IDeviceAction[] SubActions { get; }

		int SubActionCount { get; }

		IDeviceAction ParentAction { get; set; }

		System.Type ParentActionType { get; }

		bool InternalOnly { get; }

		bool RequiresAdmin { get; }

		bool RequiresRenvetec { get; }

		void PerformAction(DevicePair[] devices);

		bool CanPerform(DevicePair[] devices);

		bool CanPerform(DevicePair device);

		void AddSubAction(IDeviceAction action);

		void RemoveSubAction(IDeviceAction action);

		DeviceActionMenuItem GetMenuItem();
	}
}
