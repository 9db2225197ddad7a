using System;
using System.Drawing;
using System.Windows.Forms;

namespace Renvetec.Controls
{
    /// <summary>
    /// A button that opens its ContextMenuStrip below itself when clicked, so the menu's entries
    /// act as the button's choices.
    /// </summary>
    public class ListButton : Button
    {
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (ContextMenuStrip != null)
                ContextMenuStrip.Show(this, new Point(0, Height));
        }
    }
}
