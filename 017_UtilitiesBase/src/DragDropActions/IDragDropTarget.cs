/*
 * Declares a disposable drop target: a control with a required data format and allowed effects
 * that turns drag events into drop data.
 */
using System;
using System.Windows.Forms;

namespace UtilitiesBase.DragDropActions
{
	public interface IDragDropTarget : IDisposable
	{
		IDragDropController Controller { get; set; }
		DragDropEffects Effects { get; }
		string RequiredDataFormat { get; }

		Control Target { get; }

		DragDropData GetDragDropData(DragEventArgs e);
	}
}
