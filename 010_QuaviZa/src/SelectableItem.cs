/*
 * Wraps a value with a selection flag in a ReactiveUI object, so bindings hear when either
 * changes; From builds one, unselected by default.
 */
using ReactiveUI;

namespace QuaviZa
{
    public static class SelectableItem
    {
        public static SelectableItem<T> From<T>(T item, bool selected = false)
        {
            return new SelectableItem<T> { Item = item, IsSelected = selected };
        }
    }

    public class SelectableItem<T> : ReactiveObject
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Notifies only when the value actually differs, so setting the same flag again
                // raises no change event.
                this.RaiseAndSetIfChanged(ref _isSelected, value);
            }
        }

        private T _item;
        public T Item
        {
            get
            {
                return _item;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _item, value);
            }
        }
    }
}
