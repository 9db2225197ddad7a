/*
 * Two static helpers for Windows Forms: one selects or deselects every item of a list view in a
 * single batched update, the other centers a form over its owner.
 */
using System.Windows.Forms;

namespace Renvetec.Controls;

public sealed class ControlHelper
{
    public static void SelectAll(ListView lv, bool selected)
    {
        lv.BeginUpdate();
        foreach (ListViewItem lvi in lv.Items)
            lvi.Selected = selected;
        lv.EndUpdate();
    }

    public static void CenterParent(Form form)
    {
        if (form.Owner == null)
            return;

        form.Left = form.Owner.Left + (form.Owner.Width - form.Width) / 2;
        form.Top = form.Owner.Top + (form.Owner.Height - form.Height) / 2;
    }
}
