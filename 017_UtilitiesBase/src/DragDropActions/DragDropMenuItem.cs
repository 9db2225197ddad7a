using System.Windows.Forms;

namespace UtilitiesBase.DragDropActions
{
	/// <summary>
	/// The entry of a drag-drop action in the menu shown when something is dropped.
	/// </summary>
	public class DragDropMenuItem : MenuItem
	{
		public DragDropMenuItem(IDragDropAction action)
		{
			Action = action;
		}

		public IDragDropAction Action { get; private set; }
	}
}
