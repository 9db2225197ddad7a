using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Renvetec.Controls;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DragDropActions
{
	/// <summary>
	/// A list of DeviceItem rows that files can be dropped on. The controller handles the drag
	/// events of Target; this target says which devices a drop lands on.
	/// </summary>
	public class ListViewDragDropTarget : IDragDropTarget
	{
		private readonly ListView _listView;

		public ListViewDragDropTarget(ListView listView)
		{
			_listView = listView;
		}

		public IDragDropController Controller { get; set; }

		public DragDropEffects Effects
		{
			get { return DragDropEffects.Copy; }
		}

		public string RequiredDataFormat
		{
			get { return DataFormats.FileDrop; }
		}

		public Control Target
		{
			get { return _listView; }
		}

		/// <summary>
		/// A drop on a selected row lands on every selected device, a drop on another row on that
		/// row's device alone, and a drop beside the rows on no device.
		/// </summary>
		public DragDropData GetDragDropData(DragEventArgs e)
		{
			Point point = _listView.PointToClient(new Point(e.X, e.Y));
			var item = _listView.GetItemAt(point.X, point.Y) as DeviceItem;

			IEnumerable<DeviceItem> items;
			if (item == null)
				items = new DeviceItem[0];
			else if (item.Selected)
				items = _listView.SelectedItems.OfType<DeviceItem>();
			else
				items = new[] { item };

			return new DragDropData
			{
				Devices = items.Select(di => new DevicePair(di.RenvetecDevice, di.Device)).ToArray(),
				DragEventArgs = e
			};
		}

		public void Dispose()
		{
			var controller = Controller;
			Controller = null;
			if (controller != null)
				controller.UnregisterDragDropTarget(this);
		}
	}
}
