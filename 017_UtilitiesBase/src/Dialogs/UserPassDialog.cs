/*
 * Groups a user name box and a password box under a GroupBox whose caption comes from GroupName,
 * and the password box masks what is typed. Null values are stored as empty strings. OK and Cancel
 * close through their DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// Asks for a user name and password. GroupName captions the box around the two fields.
	/// </summary>
	public class UserPassDialog : Form
	{
		private GroupBox grpLogin;
		private Label lblUser;
		private TextBox txtUser;
		private Label lblPassword;
		private TextBox txtPassword;
		private Button btnOk;
		private Button btnCancel;

		public UserPassDialog()
		{
			InitializeComponent();
		}

		public string GroupName
		{
			get { return grpLogin.Text; }
			set { grpLogin.Text = value; }
		}

		public string User
		{
			get { return txtUser.Text; }
			set { txtUser.Text = value ?? string.Empty; }
		}

		public string Password
		{
			get { return txtPassword.Text; }
			set { txtPassword.Text = value ?? string.Empty; }
		}

		private void InitializeComponent()
		{
			grpLogin = new GroupBox();
			lblUser = new Label();
			txtUser = new TextBox();
			lblPassword = new Label();
			txtPassword = new TextBox();
			btnOk = new Button();
			btnCancel = new Button();
			grpLogin.SuspendLayout();
			SuspendLayout();

			lblUser.Location = new Point(10, 25);
			lblUser.Size = new Size(70, 18);
			lblUser.Text = "User:";

			txtUser.Location = new Point(86, 22);
			txtUser.Size = new Size(170, 20);
			txtUser.TabIndex = 0;

			lblPassword.Location = new Point(10, 53);
			lblPassword.Size = new Size(70, 18);
			lblPassword.Text = "Password:";

			txtPassword.Location = new Point(86, 50);
			txtPassword.Size = new Size(170, 20);
			txtPassword.TabIndex = 1;
			txtPassword.UseSystemPasswordChar = true;

			grpLogin.Controls.Add(lblUser);
			grpLogin.Controls.Add(txtUser);
			grpLogin.Controls.Add(lblPassword);
			grpLogin.Controls.Add(txtPassword);
			grpLogin.Location = new Point(12, 8);
			grpLogin.Size = new Size(268, 84);
			grpLogin.TabIndex = 0;

			btnOk.DialogResult = DialogResult.OK;
			btnOk.Location = new Point(124, 102);
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 1;
			btnOk.Text = "&OK";

			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(205, 102);
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 2;
			btnCancel.Text = "&Cancel";

			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new Size(292, 137);
			Controls.Add(grpLogin);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Login";
			grpLogin.ResumeLayout(false);
			ResumeLayout(false);
		}
	}
}
