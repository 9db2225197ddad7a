using System;
using System.Windows.Forms;

namespace Renvetec.Controls
{
    /// <summary>
    /// Derivation of NumericUpDown which commits the typed text to Value when focus is lost.
    /// </summary>
    public class NumericUpDownEx : NumericUpDown
    {
        /// <summary>
        /// Reading Value after the base handler makes the control parse any text typed but not yet
        /// committed.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            decimal val = Value;
        }
    }
}
