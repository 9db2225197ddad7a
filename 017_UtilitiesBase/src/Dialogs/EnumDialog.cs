/*
 * Shows a drop-down of display texts while keeping the matching keys in a parallel list, so a
 * combo box index is also a key index. Entries are added only in the constructor, and an entry
 * with a null display text shows its key instead. OK and Cancel close through their DialogResult.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// Lets the user pick one entry of a fixed list. The list shows each entry's value text;
	/// Value gets or sets the key of the chosen entry.
	/// </summary>
	public class EnumDialog : Form
	{
		/// <summary>
		/// Kept parallel to cboValue.Items: _keys[i] is the key of the item shown at index i.
		/// </summary>
		private readonly List<string> _keys = new List<string>();
		private Label lblPrompt;
		private ComboBox cboValue;
		private Button btnOk;
		private Button btnCancel;

		public EnumDialog(IEnumerable<KeyValuePair<string, string>> entries)
		{
			InitializeComponent();

			foreach (var entry in entries)
			{
				_keys.Add(entry.Key);
				cboValue.Items.Add(entry.Value ?? entry.Key);
			}

			if (_keys.Count > 0)
				cboValue.SelectedIndex = 0;
		}

		public string Prompt
		{
			get { return lblPrompt.Text; }
			set { lblPrompt.Text = value; }
		}

		/// <summary>
		/// A key that is not in the list selects the first entry instead.
		/// </summary>
		public string Value
		{
			get { return cboValue.SelectedIndex >= 0 ? _keys[cboValue.SelectedIndex] : null; }
			set
			{
				// A null key gives -1. With an empty list the -1 stays and clears the selection,
				// and the getter then returns null.
				int index = value == null ? -1 : _keys.IndexOf(value);
				if (index < 0 && _keys.Count > 0)
					index = 0;
				cboValue.SelectedIndex = index;
			}
		}

		private void InitializeComponent()
		{
			lblPrompt = new Label();
			cboValue = new ComboBox();
			btnOk = new Button();
			btnCancel = new Button();
			SuspendLayout();

			lblPrompt.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			lblPrompt.Location = new Point(12, 9);
			lblPrompt.Size = new Size(360, 18);

			cboValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			cboValue.DropDownStyle = ComboBoxStyle.DropDownList;
			cboValue.Location = new Point(12, 30);
			cboValue.Size = new Size(360, 21);
			cboValue.TabIndex = 0;

			btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnOk.DialogResult = DialogResult.OK;
			btnOk.Location = new Point(216, 64);
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 1;
			btnOk.Text = "&OK";

			btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(297, 64);
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 2;
			btnCancel.Text = "&Cancel";

			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new Size(384, 99);
			Controls.Add(lblPrompt);
			Controls.Add(cboValue);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ResumeLayout(false);
		}
	}
}
