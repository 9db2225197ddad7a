using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Windows.Forms;

namespace Renvetec.Controls
{
    /// <summary>
    /// Sorts ListView rows by the text of one column, read as ValueType and compared by Comparer
    /// (or by the values themselves when no comparer is given). Text that cannot be read as the
    /// type sorts before every readable value.
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        public ListViewColumnSorter(int column, SortOrder order, Type valueType, IComparer comparer)
        {
            Column = column;
            Order = order;
            ValueType = valueType ?? typeof(string);
            Comparer = comparer;
        }

        public int Column { get; private set; }
        public SortOrder Order { get; private set; }
        public Type ValueType { get; private set; }
        public IComparer Comparer { get; private set; }

        /// <summary>
        /// Sorts the list on the column as text.
        /// </summary>
        public static void PerformSort(ListView listView, int column)
        {
            PerformSort(listView, column, typeof(string), null);
        }

        /// <summary>
        /// Sorts the list on the column: ascending for a new column, and the other way round when
        /// the list is already sorted on that column (a second click on a header reverses it).
        /// </summary>
        public static void PerformSort(ListView listView, int column, Type valueType, IComparer comparer)
        {
            var current = listView.ListViewItemSorter as ListViewColumnSorter;
            var order = current != null && current.Column == column && current.Order == SortOrder.Ascending
                ? SortOrder.Descending
                : SortOrder.Ascending;

            // Setting the sorter sorts the list.
            listView.ListViewItemSorter = new ListViewColumnSorter(column, order, valueType, comparer);
        }

        public int Compare(object x, object y)
        {
            var result = CompareValues(GetValue((ListViewItem)x), GetValue((ListViewItem)y));
            return Order == SortOrder.Descending ? -result : result;
        }

        private int CompareValues(object x, object y)
        {
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : -1) : 1;
            if (Comparer != null)
                return Comparer.Compare(x, y);
            if (x is string)
                return string.Compare((string)x, (string)y, StringComparison.CurrentCultureIgnoreCase);
            return System.Collections.Comparer.Default.Compare(x, y);
        }

        private object GetValue(ListViewItem item)
        {
            var text = Column < item.SubItems.Count ? item.SubItems[Column].Text : string.Empty;
            if (ValueType == typeof(string))
                return text;

            if (ValueType == typeof(IPAddress))
            {
                IPAddress address;
                return IPAddress.TryParse(text, out address) ? address : null;
            }

            try
            {
                return TypeDescriptor.GetConverter(ValueType).ConvertFromString(null, CultureInfo.CurrentCulture, text);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
