/*
 * Contract for a pluggable module: ordering, access requirements, visibility and activity flags,
 * menu items, selected devices and its main window.
 */
using System.ComponentModel;
using SeldaVio.Renvetec;

namespace UtilitiesBase
{
	public interface IUtilitiesModule
	{
		/// <summary>
		/// EditorBrowsable Never hides ModuleName from completion lists, but it can still be
		/// called.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		string ModuleName { get; }

		int ModuleOrder { get; }

		bool RequiresAdmin { get; }

		bool RequiresInternalVersion { get; }

        bool IsHiddenModule { get; }

		DevicePair[] SelectedDevices { get; }

		bool IsActive { get; set; }

		bool IsAvailable { get; }

		bool CanDisable { get; }

        IUtilitiesMenuItem[] MenuItems { get; }

        IMainWindow MainWindow { get; set; }
    }

}
