/*
 * Collects an IPv4 address through a text box. The OK button has no DialogResult of its own, so
 * btnOk_Click checks the text with TryParseAddress and closes the form only when it parses,
 * storing the parsed address in _address. Setting IPAddress fills both _address and the text box,
 * and Cancel leaves _address at whatever was set before.
 */
using System;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// Asks for one IPv4 address. OK closes only when the text parses, so IPAddress is never null
	/// after OK.
	/// </summary>
	public class IPAddressDialog : Form
	{
		private System.Net.IPAddress _address;
		private Label lblMessage;
		private Label lblAddress;
		private TextBox txtAddress;
		private Button btnOk;
		private Button btnCancel;

		public IPAddressDialog()
		{
			InitializeComponent();
		}

		public System.Net.IPAddress IPAddress
		{
			get { return _address; }
			set
			{
				_address = value;
				txtAddress.Text = value == null ? string.Empty : value.ToString();
			}
		}

		public string Message
		{
			get { return lblMessage.Text; }
			set { lblMessage.Text = value; }
		}

		/// <summary>
		/// Accepts only dotted IPv4 text with four parts, so "10.1" is not taken as 10.0.0.1.
		/// </summary>
		internal static bool TryParseAddress(string text, out System.Net.IPAddress address)
		{
			address = null;
			text = (text ?? string.Empty).Trim();
			if (text.Split('.').Length != 4)
				return false;
			return System.Net.IPAddress.TryParse(text, out address) && address.AddressFamily == AddressFamily.InterNetwork;
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			System.Net.IPAddress address;
			if (!TryParseAddress(txtAddress.Text, out address))
			{
				MessageBox.Show(this, "Please enter a valid IP Address.", "Invalid IP Address", MessageBoxButtons.OK, MessageBoxIcon.Error);
				txtAddress.Focus();
				return;
			}

			_address = address;
			DialogResult = DialogResult.OK;
		}

		private void InitializeComponent()
		{
			lblMessage = new Label();
			lblAddress = new Label();
			txtAddress = new TextBox();
			btnOk = new Button();
			btnCancel = new Button();
			SuspendLayout();

			lblMessage.Location = new Point(12, 9);
			lblMessage.Size = new Size(300, 32);

			lblAddress.Location = new Point(12, 51);
			lblAddress.Size = new Size(70, 18);
			lblAddress.Text = "IP Address:";

			txtAddress.Location = new Point(88, 48);
			txtAddress.Size = new Size(130, 20);
			txtAddress.TabIndex = 0;

			btnOk.Location = new Point(156, 82);
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 1;
			btnOk.Text = "&OK";
			btnOk.Click += btnOk_Click;

			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(237, 82);
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 2;
			btnCancel.Text = "&Cancel";

			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new Size(324, 117);
			Controls.Add(lblMessage);
			Controls.Add(lblAddress);
			Controls.Add(txtAddress);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "IP Address";
			ResumeLayout(false);
		}
	}
}
