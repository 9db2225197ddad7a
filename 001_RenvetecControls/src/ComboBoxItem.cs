/*
 * Pairs display text with an arbitrary value for list controls, which show the item through
 * ToString.
 */
namespace Renvetec.Controls
{
    public class ComboBoxItem
    {
        public ComboBoxItem()
            : this(string.Empty, null)
        {

        }

        public ComboBoxItem(string text)
            : this(text, null)
        {

        }

        public ComboBoxItem(string text, object value)
        {
            this.Text = text;
            this.Value = value;
        }

        public override string ToString()
        {
            return this.Text;
        }

        private string _text;
        public string Text
        {
            get { return _text; }
            // Null is stored as an empty string, so ToString never returns null.
            set { _text = value ?? string.Empty; }
        }

        public object Value { get; set; }
    }
}
