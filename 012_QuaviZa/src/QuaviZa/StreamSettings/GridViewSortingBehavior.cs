namespace QuaviZa.StreamSettings
{
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;

    /// <summary>Allows sort behavior to be added to list and gridviews.</summary>
    internal class GridViewSortingBehavior
    {
        /// <summary>This is the Sortable Behavior Dependency Property.</summary>
        public static readonly DependencyProperty SortByProperty = DependencyProperty.RegisterAttached(
            "SortBy", typeof(string), typeof(GridViewColumn), new PropertyMetadata());

        /// <summary>This is the Sortable Behavior Dependency Property.</summary>
        public static readonly DependencyProperty SortedProperty = DependencyProperty.RegisterAttached(
            "Sorted", typeof(bool), typeof(ListView), new PropertyMetadata(OnAttached));

        /// <summary>This is the PreviousSortDirection Behavior Dependency Property.</summary>
        public static readonly DependencyProperty PreviousSortDirectionProperty =
            DependencyProperty.RegisterAttached(
                "PreviousSortDirection", typeof(ListSortDirection), typeof(ListView), new PropertyMetadata());

        /// <summary>This is the PreviousSortHeader Behavior Dependency Property.</summary>
        public static readonly DependencyProperty PreviousSortHeaderProperty =
            DependencyProperty.RegisterAttached(
                "PreviousSortHeader", typeof(GridViewColumnHeader), typeof(ListView), new PropertyMetadata());

        /// <summary>
        /// Sets the sorting attribute.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public static void SetSorted(ListView element, bool value)
        {
            element.SetValue(SortedProperty, value);
        }

        /// <summary>
        /// Gets the sorted attribute.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>bool</returns>
        public static bool GetSorted(ListView element)
        {
            return (bool)element.GetValue(SortedProperty);
        }

        /// <summary>
        /// Sets the previous sort direction.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        public static void SetPreviousSortDirection(ListView element, ListSortDirection value)
        {
            element.SetValue(PreviousSortDirectionProperty, value);
        }

        /// <summary>
        /// Gets the previous sort direction.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>ListSortDirection</returns>
        public static ListSortDirection GetPreviousSortDirection(ListView element)
        {
            return (ListSortDirection)element.GetValue(PreviousSortDirectionProperty);
        }

        /// <summary>
        /// Sets the previous sort header.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        public static void SetPreviousSortHeader(ListView element, GridViewColumnHeader value)
        {
            element.SetValue(PreviousSortHeaderProperty, value);
        }

        /// <summary>
        /// Gets the previous sort header.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>GridViewColumnHeader</returns>
        public static GridViewColumnHeader GetPreviousSortHeader(ListView element)
        {
            return (GridViewColumnHeader)element.GetValue(PreviousSortHeaderProperty);
        }

        /// <summary>
        /// Sets the sort by.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        public static void SetSortBy(GridViewColumn element, string value)
        {
            element.SetValue(SortByProperty, value);
        }

        /// <summary>
        /// Gets the sort by attribute.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>string</returns>
        public static string GetSortBy(GridViewColumn element)
        {
            return (string)element.GetValue(SortByProperty);
        }

        /// <summary>This fires whn the Sortable Behavior is applied.</summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void OnAttached(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // ReSharper disable once JoinNullCheckWithUsage
            // ReSharper disable once SuspiciousTypeConversion.Global
            if (!(d is ListView listView)) return;
            // The callback runs only when Sorted actually changes, so setting true twice does not
            // add the handler twice.
            if ((bool)e.NewValue)
            {
                // GridViewColumnHeader derives from ButtonBase, so header clicks bubble up to the
                // ListView and are handled here.
                listView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ClickEventHandler));
            }
            else
            {
                // A new delegate still matches the one that was added, because both wrap the same
                // static method.
                listView.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ClickEventHandler));
            }
        }

        /// <summary>
        /// Fires when the header is clicked.
        /// </summary>
        /// <param name="sender">       The sender.</param>
        /// <param name="e">            The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private static void ClickEventHandler(object sender, RoutedEventArgs e)
        {
            if (!(sender is ListView listView)) return;

            // ReSharper disable once SuspiciousTypeConversion.Global
            if (!(e.OriginalSource is GridViewColumnHeader originalHeader)) return;

            // The padding header fills the space after the last column and has no Column to sort
            // by.
            if (originalHeader.Role == GridViewColumnHeaderRole.Padding) return;

            // Determine which column we're sorting by.
            var previousHeader = GetPreviousSortHeader(listView);
            var previousSortDirection = GetPreviousSortDirection(listView);

            // Clicking a new header starts ascending, and clicking the same header again flips the
            // direction. For example, A gives ascending, A again gives descending, then B gives
            // ascending.
            var direction = originalHeader != previousHeader
                ? ListSortDirection.Ascending
                : previousSortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;

            var column = originalHeader.Column;
            var sortBy = GetSortByFromHeader(column);

            SortResults(listView, sortBy, direction);

            // Clear the header template of the previously sorted header
            if (previousHeader != null && previousHeader != originalHeader)
            {
                // Only the previously sorted column loses its header template. The clicked
                // column's template is left as it is.
                previousHeader.Column.HeaderTemplate = null;
            }

            // These are stored after sorting, so the next click can compare against this header
            // and direction.
            SetPreviousSortDirection(listView, direction);
            SetPreviousSortHeader(listView, originalHeader);
        }

        /// <summary>
        /// Gets the sort by from header.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <returns>string</returns>
        private static string GetSortByFromHeader(GridViewColumn column)
        {
            var sortBy = GetSortBy(column);

            // The sort property is chosen in this order: an explicit SortBy, then the
            // DisplayMemberBinding path, then the header text.
            if (sortBy == null)
            {
                if (column.DisplayMemberBinding != null)
                {
                    // ReSharper disable once SuspiciousTypeConversion.Global
                    if (column.DisplayMemberBinding is Binding binding && binding.Path != null)
                        sortBy = binding.Path.Path;
                }
            }

            // The as cast binds tighter than ??, so a header that is not a string gives null here.
            return sortBy ?? column.Header as string;
        }

        /// <summary>
        /// Actually sorts the results.
        /// </summary>
        /// <param name="lv">          The lv.</param>
        /// <param name="sortBy">      The sort by.</param>
        /// <param name="direction">   The direction.</param>
        private static void SortResults(ListView lv, string sortBy, ListSortDirection direction)
        {
            // This is the shared default view of the collection, so the sort applies to every
            // control that shows the same ItemsSource through its default view.
            var dataView = CollectionViewSource.GetDefaultView(lv.ItemsSource);

            // Only one sort key is kept at a time. The previous column's sort is replaced rather
            // than combined.
            dataView.SortDescriptions.Clear();

            var sortDescription = new SortDescription(sortBy, direction);

            dataView.SortDescriptions.Add(sortDescription);
            dataView.Refresh();
        }
    }
}
