using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// Asks for a path on the remote device. File is the text as entered (trimmed); Files splits it
	/// at semicolons. The form is shared by the copy actions, so the last path stays filled in.
	/// </summary>
	public class RemoteFileDialog : Form
	{
		private string _defaultPath;
		private Label lblPath;
		private TextBox txtPath;
		private Button btnOk;
		private Button btnCancel;

		public RemoteFileDialog()
		{
			InitializeComponent();
		}

		public string Label
		{
			get { return lblPath.Text; }
			set { lblPath.Text = value; }
		}

		/// <summary>
		/// Setting it puts the path into the text box.
		/// </summary>
		public string DefaultPath
		{
			get { return _defaultPath; }
			set
			{
				_defaultPath = value;
				txtPath.Text = value ?? string.Empty;
			}
		}

		public string File
		{
			get { return txtPath.Text.Trim(); }
		}

		/// <summary>
		/// The entries between semicolons, trimmed, without empty ones.
		/// </summary>
		public string[] Files
		{
			get
			{
				return txtPath.Text.Split(';')
					.Select(file => file.Trim())
					.Where(file => file.Length > 0)
					.ToArray();
			}
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			if (Files.Length == 0)
			{
				MessageBox.Show(this, "Please enter a remote path.", "No Path", MessageBoxButtons.OK, MessageBoxIcon.Error);
				txtPath.Focus();
				return;
			}

			DialogResult = DialogResult.OK;
		}

		private void InitializeComponent()
		{
			lblPath = new Label();
			txtPath = new TextBox();
			btnOk = new Button();
			btnCancel = new Button();
			SuspendLayout();

			lblPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			lblPath.Location = new Point(12, 9);
			lblPath.Size = new Size(376, 18);
			lblPath.Text = "Remote Path:";

			txtPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			txtPath.Location = new Point(12, 30);
			txtPath.Size = new Size(376, 20);
			txtPath.TabIndex = 0;

			btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnOk.Location = new Point(232, 64);
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 1;
			btnOk.Text = "&OK";
			btnOk.Click += btnOk_Click;

			btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(313, 64);
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 2;
			btnCancel.Text = "&Cancel";

			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new Size(400, 99);
			Controls.Add(lblPath);
			Controls.Add(txtPath);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			MaximizeBox = false;
			MinimizeBox = false;
			MinimumSize = new Size(300, 138);
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Remote Path";
			ResumeLayout(false);
		}
	}
}
