/*
 * Wraps a label and a text box that hold Prompt and Value. OK and Cancel close the form through
 * their DialogResult without checking the text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// Asks for one line of text. Callers set Text, Prompt and Value, and read Value after OK.
	/// </summary>
	public class InputDialog : Form
	{
		private Label lblPrompt;
		private TextBox txtValue;
		private Button btnOk;
		private Button btnCancel;

		public InputDialog()
		{
			InitializeComponent();
		}

		public string Prompt
		{
			get { return lblPrompt.Text; }
			set { lblPrompt.Text = value; }
		}

		public string Value
		{
			get { return txtValue.Text; }
			set { txtValue.Text = value ?? string.Empty; }
		}

		private void InitializeComponent()
		{
			lblPrompt = new Label();
			txtValue = new TextBox();
			btnOk = new Button();
			btnCancel = new Button();
			SuspendLayout();

			lblPrompt.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			lblPrompt.Location = new Point(12, 9);
			lblPrompt.Size = new Size(360, 18);

			txtValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			txtValue.Location = new Point(12, 30);
			txtValue.Size = new Size(360, 20);
			txtValue.TabIndex = 0;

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
			Controls.Add(txtValue);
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
