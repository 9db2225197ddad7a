/*
 * Declares what modules may ask of the main window: the module list and the active module, device
 * actions looked up by name, by Type or by type parameter, and error and information messages.
 */
using System;
using UtilitiesBase.DeviceActions;

namespace UtilitiesBase
{
	/// <summary>
	/// The program's main window as its modules see it.
	/// </summary>
	public interface IMainWindow
	{
		IUtilitiesModule[] Modules { get; }

		void Activate();
		void ShowError(string message, string caption);
		void ShowInfo(string message, string caption);

		IDeviceAction GetAction(string name);
		IDeviceAction GetAction(Type type);
		T GetAction<T>() where T : class, IDeviceAction;

		T GetModule<T>() where T : class, IUtilitiesModule;
		IUtilitiesModule GetActiveModule();
		void SetActiveModule(IUtilitiesModule module);
	}
}
