#region Using Directives

using System;
using System.Collections;
using System.Reactive.Disposables;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;
using Renvetec.Core;

#endregion

namespace Renvetec.Controls
{
	#region ListViewHelper Class

	/// <summary>
	/// Utility class for working with system ListView controls.
	/// </summary>
	public sealed class ListViewHelper
	{
		#region ListViewExtendedStyles enumeration

		/// <summary>
		/// http://msdn.microsoft.com/en-us/library/bb774737.aspx
		/// </summary>
		public enum ListViewExtendedStyles
		{
			/// <summary>
			/// LVS_EX_GRIDLINES
			/// </summary>
			GridLines = 0x00000001,

			/// <summary>
			/// LVS_EX_SUBITEMIMAGES
			/// </summary>
			SubItemImages = 0x00000002,

			/// <summary>
			/// LVS_EX_CHECKBOXES
			/// </summary>
			CheckBoxes = 0x00000004,

			/// <summary>
			/// LVS_EX_TRACKSELECT
			/// </summary>
			TrackSelect = 0x00000008,

			/// <summary>
			/// LVS_EX_HEADERDRAGDROP
			/// </summary>
			HeaderDragDrop = 0x00000010,

			/// <summary>
			/// LVS_EX_FULLROWSELECT
			/// </summary>
			FullRowSelect = 0x00000020,

			/// <summary>
			/// LVS_EX_ONECLICKACTIVATE
			/// </summary>
			OneClickActivate = 0x00000040,

			/// <summary>
			/// LVS_EX_TWOCLICKACTIVATE
			/// </summary>
			TwoClickActivate = 0x00000080,

			/// <summary>
			/// LVS_EX_FLATSB
			/// </summary>
			FlatsB = 0x00000100,

			/// <summary>
			/// LVS_EX_REGIONAL
			/// </summary>
			Regional = 0x00000200,

			/// <summary>
			/// LVS_EX_INFOTIP
			/// </summary>
			InfoTip = 0x00000400,

			/// <summary>
			/// LVS_EX_UNDERLINEHOT
			/// </summary>
			UnderlineHot = 0x00000800,

			/// <summary>
			/// LVS_EX_UNDERLINECOLD
			/// </summary>
			UnderlineCold = 0x00001000,

			/// <summary>
			/// LVS_EX_MULTIWORKAREAS
			/// </summary>
			MultilWorkAreas = 0x00002000,

			/// <summary>
			/// LVS_EX_LABELTIP
			/// </summary>
			LabelTip = 0x00004000,

			/// <summary>
			/// LVS_EX_BORDERSELECT
			/// </summary>
			BorderSelect = 0x00008000,

			/// <summary>
			/// LVS_EX_DOUBLEBUFFER
			/// </summary>
			DoubleBuffer = 0x00010000,

			/// <summary>
			/// LVS_EX_HIDELABELS
			/// </summary>
			HideLabels = 0x00020000,

			/// <summary>
			/// LVS_EX_SINGLEROW
			/// </summary>
			SingleRow = 0x00040000,

			/// <summary>
			/// LVS_EX_SNAPTOGRID
			/// </summary>
			SnapToGrid = 0x00080000,

			/// <summary>
			/// LVS_EX_SIMPLESELECT
			/// </summary>
			SimpleSelect = 0x00100000
		}

		#endregion

		#region ListViewMessages enumeration
		/// <summary>
		/// http://msdn.microsoft.com/en-us/library/bb761176.aspx
		/// </summary>
		public enum ListViewMessages
		{
			/// <summary>
			/// LVM_FIRST
			/// </summary>
			First = 0x1000,

			/// <summary>
			/// LVM_SETEXTENDEDLISTVIEWSTYLE
			/// </summary>
			SetExtendedStyle = (First + 54),

			/// <summary>
			/// LVM_GETEXTENDEDLISTVIEWSTYLE
			/// </summary>
			GetExtendedStyle = (First + 55),
		}
		#endregion

		#region Members
		/// <summary>
		/// Every call passes a window handle and reads or writes the extended style as a plain int.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		static extern int SendMessage(IntPtr handle, int messg, int wparam, int lparam);
		#endregion

		#region Public interface
		/// <summary>
		/// Adds an item to the ListView and fires the events properly.
		/// </summary>
		/// <param name="listView">Which ListView to add to.</param>
		/// <param name="item">The item to add.</param>
		public static void Add(ListView listView, ListViewItem item)
		{
			// The item is already in the list when OnAdded runs.
			listView.Items.Add(item);

			if (!(item is ListViewItemEx))
				return;

			var itemEx = (ListViewItemEx)item;
			itemEx.OnAdded();
		}

		/// <summary>
		/// Adds an item to the ListView and fires the events properly.
		/// </summary>
		/// <param name="listView">Which ListView to add to.</param>
		/// <param name="items">The items to add.</param>
		public static void AddRange(ListView listView, ICollection items)
		{
			// Goes through Add one item at a time so that each ListViewItemEx gets its own OnAdded
			// call.
			foreach (ListViewItem item in items)
				Add(listView, item);
		}

		/// <summary>
		/// Inserts an item to the ListView and fires the events properly.
		/// </summary>
		/// <param name="listView">Which ListView to add to.</param>
		/// <param name="item">The item to add.</param>
		/// <param name="index">The index to insert at.</param>
		public static void Insert(ListView listView, ListViewItem item, int index)
		{
			listView.Items.Insert(index, item);

			if (!(item is ListViewItemEx))
				return;

			var itemEx = (ListViewItemEx)item;
			itemEx.OnAdded();
		}

		/// <summary>
		/// Removes an item from the ListView and fires the events properly.
		/// </summary>
		public static void Remove(ListView listView, ListViewItem item)
		{
			// Deselected first, so the selection change happens while the item still belongs to
			// the list.
			item.Selected = false;

			listView.Items.Remove(item);

			if (!(item is ListViewItemEx))
				return;

			var itemEx = (ListViewItemEx)item;
			// OnRemoved runs after the item has left the list.
			itemEx.OnRemoved();
		}

		/// <summary>
		/// Removes an item from the ListView and fires the events properly.
		/// </summary>
		public static void Remove(ListViewItem item)
		{
			// Does nothing when the item is not in any list.
			if (item.ListView != null)
				Remove(item.ListView, item);
		}

		/// <summary>
		/// Removes an item at an index from the ListView and fires the events properly.
		/// </summary>
		public static void RemoveAt(ListView listView, int index)
		{
			// Goes through Remove, so a ListViewItemEx at this index still gets OnRemoved.
			Remove(listView.Items[index]);
		}

		/// <summary>
		/// Clears all items from the ListView and fires the events properly.
		/// </summary>
		public static void Clear(ListView listView)
		{
			// The items are copied before Clear empties the collection. The copy is the only way
			// left to reach them for OnRemoved.
			var localItems = (ListViewItem[])Utilities.ToArray(listView.Items, typeof(ListViewItem));
			listView.Items.Clear();

			foreach (var item in localItems)
			{
				if (!(item is ListViewItemEx))
					continue;

				var itemEx = (ListViewItemEx)item;
				itemEx.OnRemoved();
			}
		}

		/// <summary>
		/// Clears the ListViewItemSorter.  This is useful to call before adding several items
		/// at once to speed up the process.  Dispose the returned object afterwards.
		/// </summary>
		public static IDisposable Update(ListView listView, bool clear= false, bool autoSize = true)
		{
			// The sorter and scroll position are captured before anything changes, so the
			// disposable can restore them.
			var sorter = listView.ListViewItemSorter;
			var scrollTo = GetVerticalScroll(listView);

			// With no sorter, the list does not re-sort on every insert while the batch is added.
			listView.ListViewItemSorter = null;

			listView.BeginUpdate();

			// With clear, items are removed inside the update, and OnRemoved fires for each one
			// before the caller adds new items.
			if (clear)
				Clear(listView);

			// Restore order: column sizes, then the sorter, then EndUpdate, then scroll. Scroll is
			// restored last so the item bounds reflect the final contents. Rx runs this action
			// only on the first Dispose, so BeginUpdate and EndUpdate stay paired.
			return Disposable.Create(() =>
			{
				if (autoSize)
					AutosizeColumns(listView);

				listView.ListViewItemSorter = sorter;
				listView.EndUpdate();
				SetVerticalScroll(listView, scrollTo);
			});
		}

		/// <summary>
		/// Autosize all columns to fit the data.
		/// </summary>
		public static void AutosizeColumns(ListView listView)
		{
			foreach (ColumnHeader column in listView.Columns)
			{
				// A width of -2 sizes each column to fit both its header and its content.
				column.Width = -2;
			}
		}

		/// <remarks>
		/// http://www.codeproject.com/KB/cs/listviewhelper.aspx
		/// </remarks>
		public static ListViewItem GetItemAt(ListView lv, int top)
		{
			ListViewItem item;

			// Hit-testing is only tried inside the control's height. Otherwise the item bounds are
			// scanned.
			if (top < lv.Height)
			{
				item = lv.GetItemAt(0, top);
				if (item != null)
					return item;
			}

			//necessary for virtual list views: we should test them since MSDN
			//says this method "sometimes" fails on virtual list views
			foreach (object itemAtPos in lv.Items)
			{
				item = (ListViewItem)itemAtPos;
				if ((top >= item.Bounds.Top) && (top < item.Bounds.Bottom))
					return item;
			}

			// A position above the first item maps to the first item. Past the last item, or with
			// no items, the result is null.
			if (lv.Items.Count > 0 && top < lv.Items[0].Bounds.Top)
			{
				return lv.Items[0];
			}

			return null;
		}

		/// <remarks>
		/// http://www.codeproject.com/KB/cs/listviewhelper.aspx
		/// </remarks>
		public static int GetVerticalScroll(ListView lv)
		{
			// An empty list and a list scrolled to the top both report 0.
			if (lv.Items.Count == 0)
				return 0;

			var topItem = lv.TopItem;
			var firstItem = lv.Items[0];

			if (topItem == firstItem)
				return 0;

			//which item is the top item, and which is the first item in the list

			//if top item is 3rd in the list, then top - first = 2.
			//if top item is 15th in the list, then top - first = 14
			//so this value is always positive, and topItem is always an index after firstItem in the list

			checked
			{
				//get the difference between bounds, this number will always be positive as well 
				//since topItem bounds will always be greater than firstItem bounds
				//now we have two positive numbers
				int val = topItem.Bounds.Y + System.Math.Abs(firstItem.Bounds.Y);

				// checked makes an overflowing sum throw instead of wrapping.
				return val;
			}
		}

		/// <remarks>
		/// http://www.codeproject.com/KB/cs/listviewhelper.aspx
		/// </remarks>
		public static void SetVerticalScroll(ListView lv, int top)
		{
			if (lv.Items.Count <= 0) return;

			ListViewItem firstItem = lv.Items[0];
			// A first item drawn below Y = 0 shifts the target position down by the same offset.
			if (firstItem.Bounds.Y > 0)
				top = checked(top + firstItem.Bounds.Y);
			ListViewItem item = GetItemAt(lv, top);
			// No item found: fall back to the first item, or to the last when the target lies
			// beyond the first item's height.
			if (item == null)
			{
				item = lv.Items[0];
				if (item.Bounds.Height < top)
					item = lv.Items[checked(lv.Items.Count - 1)];
			}

			lv.TopItem = item;
		}

		/// <summary>
		/// Removes all selected items and returns how many were removed.
		/// </summary>
		public static int RemoveSelected(ListView lvEnumItems)
		{
			// Selected items are collected into an array first, because removing while enumerating
			// Items would change the collection under the loop.
			var enumItemsToRemove = (from ListViewItem lvi in lvEnumItems.Items
									 where lvi.Selected
									 select lvi).ToArray();

			foreach (var item in enumItemsToRemove)
				lvEnumItems.Items.Remove(item);

			return enumItemsToRemove.Length;
		}

		/// <summary>
		/// Selects all of the ListView items.
		/// </summary>
		public static void SelectedAll(ListView lvEnumItems)
		{
			foreach (ListViewItem lvi in lvEnumItems.Items)
				lvi.Selected = true;
		}

		/// <summary>
		/// Enables the extended styles LVS_EX_DOUBLEBUFFER and LVS_EX_BORDERSELECT,
		/// which stop the ListView from flickering when it is repainted.
		/// </summary>
		public static void EnableDoubleBuffer(Control control)
		{
			// Reading Handle forces the window to be created. The style is read, changed and
			// written back, so other extended styles survive.
			var styleValue = (ListViewExtendedStyles)SendMessage(control.Handle, (int)ListViewMessages.GetExtendedStyle, 0, 0);
			styleValue |= (ListViewExtendedStyles.BorderSelect | ListViewExtendedStyles.DoubleBuffer);
			SendMessage(control.Handle, (int)ListViewMessages.SetExtendedStyle, 0, (int)styleValue);
		}

		/// <summary>
		/// Clears LVS_EX_DOUBLEBUFFER and LVS_EX_BORDERSELECT and keeps every other extended style.
		/// </summary>
		public static void DisableDoubleBuffer(Control control)
		{
			var styleValue = (ListViewExtendedStyles)SendMessage(control.Handle, (int)ListViewMessages.GetExtendedStyle, 0, 0);
			// Subtracting (style & flag) clears the flag whether or not it was set, since the
			// masked value is either the flag or 0.
			styleValue -= (styleValue & ListViewExtendedStyles.DoubleBuffer);
			styleValue -= (styleValue & ListViewExtendedStyles.BorderSelect);
			SendMessage(control.Handle, (int)ListViewMessages.SetExtendedStyle, 0, (int)styleValue);
		}
		#endregion
	}
	#endregion
}
