/*
 * Builds a number prompt from its constructor arguments, and its range and start value are set
 * only there. The label text also becomes the window title without trailing colons and spaces, so
 * "Port:" gives the title "Port". OK and Cancel close through their DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// Asks for one number between a minimum and a maximum. The start value is clamped to that
	/// range.
	/// </summary>
	public class NumericUpDownDialog : Form
	{
		private Label lblPrompt;
		private NumericUpDown nudValue;
		private Button btnOk;
		private Button btnCancel;

		public NumericUpDownDialog(string label, decimal minimum, decimal maximum, decimal value)
		{
			InitializeComponent();

			lblPrompt.Text = label;
			Text = (label ?? string.Empty).TrimEnd(':', ' ');
			nudValue.Minimum = minimum;
			nudValue.Maximum = maximum;
			nudValue.Value = Math.Min(maximum, Math.Max(minimum, value));
		}

		public decimal Value
		{
			get { return nudValue.Value; }
		}

		private void InitializeComponent()
		{
			lblPrompt = new Label();
			nudValue = new NumericUpDown();
			btnOk = new Button();
			btnCancel = new Button();
			((System.ComponentModel.ISupportInitialize)nudValue).BeginInit();
			SuspendLayout();

			lblPrompt.Location = new Point(12, 14);
			lblPrompt.Size = new Size(100, 18);

			nudValue.Location = new Point(118, 12);
			nudValue.Size = new Size(80, 20);
			nudValue.TabIndex = 0;

			btnOk.DialogResult = DialogResult.OK;
			btnOk.Location = new Point(42, 48);
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 1;
			btnOk.Text = "&OK";

			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(123, 48);
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 2;
			btnCancel.Text = "&Cancel";

			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new Size(210, 83);
			Controls.Add(lblPrompt);
			Controls.Add(nudValue);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			((System.ComponentModel.ISupportInitialize)nudValue).EndInit();
			ResumeLayout(false);
		}
	}
}
