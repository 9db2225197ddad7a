/*
 * Holds what a drop carries, the dropped device pairs plus the raw event arguments, and declares a
 * controller that builds or updates context menus from that data and registers drop targets and
 * actions.
 */
using SeldaVio.Renvetec;
using System.Windows.Forms;

namespace UtilitiesBase.DragDropActions
{
	public struct DragDropData
	{
		public DevicePair[] Devices;
		public DragEventArgs DragEventArgs;
	}

	public interface IDragDropController
	{
		DragDropData DragDropData { get; }
		ContextMenu BuildContextMenu(DragDropData data);
		void UpdateContextMenu(ContextMenu menu, DragDropData data);
		void RegisterDragDropTarget(IDragDropTarget target);
		void UnregisterDragDropTarget(IDragDropTarget target);
		void RegisterDragDropAction(IDragDropAction action);
		void UnregisterDragDropAction(IDragDropAction action);
	}
}
