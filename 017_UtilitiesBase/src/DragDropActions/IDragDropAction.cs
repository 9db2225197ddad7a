/*
 * Declares a named drag-and-drop action bound to a controller and main window, with internal-only
 * and admin flags, a visibility test, execution and menu item.
 */
using SeldaVio.Renvetec;
using System.Windows.Forms;

namespace UtilitiesBase.DragDropActions
{
	public interface IDragDropAction
	{
		IDragDropController Controller { get; set; }
		MainWindowBase MainWindow { get; set; }

		string Name { get; }

		bool InternalOnly { get; }

		bool RequiresAdmin { get; }

		void PerformAction(DragDropData data);
		bool ShowAction(DragDropData data);

		DragDropMenuItem GetMenuItem();
	}
}
