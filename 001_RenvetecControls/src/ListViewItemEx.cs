/*
 * A ListViewItem base that gives subclasses hooks for being added to, removed from and changed in
 * a ListView. OnChanged and Update route each change through a BulkEventHandler bound to the
 * item's current ListView. When the item is in no list, they fall back to a direct call of the
 * overridable OnChanged(sender, e).
 */
#region

using System;
using System.Drawing;
using System.Windows.Forms;
using Renvetec.Core;

#endregion

namespace Renvetec.Controls
{
    public class ListViewItemEx : ListViewItem
    {
        private BulkEventHandler<EventArgs> _bulkOnChanged;
        public ListViewItemEx()
        {
        }

        public ListViewItemEx(string text) : base(text)
        {
        }

        public ListViewItemEx(string[] items) : base(items)
        {
        }

        public ListViewItemEx(string[] items, int imageIndex) : base(items, imageIndex)
        {
        }

        public ListViewItemEx(string text, int imageIndex) : base(text, imageIndex)
        {
        }

        public ListViewItemEx(ListViewSubItem[] subItems, int imageIndex) : base(subItems, imageIndex)
        {
        }

        public ListViewItemEx
            (string[] items, int imageIndex, Color foreColor, Color backColor, Font font) :
            base(items, imageIndex, foreColor, backColor, font)
        {
        }

        public void Update()
        {
            OnChanged();
        }

        protected internal virtual void OnAdded()
        {
        }

        protected internal virtual void OnRemoved()
        {
        }

        protected virtual void OnChanged()
        {
            //Suppress ListView event raising. Dramatically improves the performance of the application when many
            //devices have the same status
            var lv = ListView;
            EnsureBulkHandler();
            if (_bulkOnChanged != null)
                _bulkOnChanged.Dispatch(this, EventArgs.Empty, list => OnChanged(this, EventArgs.Empty));
            else
                OnChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps the handler tied to the current ListView. It is dropped when the item is detached
        /// and rebuilt when the item moves to another list, so changes are dispatched through the
        /// right control.
        /// </summary>
        private void EnsureBulkHandler()
        {
            ListView control = ListView;
            if (ListView == null)
                _bulkOnChanged = null;
            else if (_bulkOnChanged == null || _bulkOnChanged.Dispatcher != control)
                _bulkOnChanged = new BulkEventHandler<EventArgs>(control);
        }

        /// <summary>
        /// Subclasses override this to refresh their displayed values.
        /// </summary>
        protected virtual void OnChanged(object sender, EventArgs e)
        {
        }
    }
}
