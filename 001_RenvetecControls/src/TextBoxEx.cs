/*
 * Adds Ctrl+A select-all to a TextBox. OnKeyDown selects the text and sets a flag, and the next
 * OnKeyPress swallows the character that Ctrl+A produces, then clears the flag.
 */
using System.Windows.Forms;

namespace Renvetec.Controls
{
    /// <summary>
    /// Derivation of TextBox to handle "special cases".
    /// </summary>
    public class TextBoxEx : TextBox
    {
        #region Members

        private bool _ctrlAPressed;

        #endregion

        #region Overrides

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (!e.Control || e.KeyCode != Keys.A)
                return;

            SelectAll();
            e.Handled = true;

            _ctrlAPressed = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);

            // Only the key press right after Ctrl+A is suppressed.
            if (!_ctrlAPressed)
                return;

            _ctrlAPressed = false;
            e.Handled = true;
        }
        #endregion
    }
}
