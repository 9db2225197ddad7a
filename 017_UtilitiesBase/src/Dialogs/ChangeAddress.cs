/*
 * Dialog that edits an IPv4 address, subnet mask and default gateway; the setters fill both the
 * fields and the text boxes. On OK, btnOk_Click checks the three boxes in order, stops at the
 * first bad one with a message and focus there, then checks the mask, and only then stores all
 * three and closes. The OK button has no DialogResult of its own, so a failed check keeps the
 * dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// Asks for a new IPv4 address, subnet mask and default gateway. OK closes only when all three
	/// parse and the mask is contiguous, so none of the properties is null after OK.
	/// </summary>
	public class ChangeAddress : Form
	{
		private System.Net.IPAddress _address;
		private System.Net.IPAddress _subnet;
		private System.Net.IPAddress _gateway;
		private Label lblAddress;
		private TextBox txtAddress;
		private Label lblSubnet;
		private TextBox txtSubnet;
		private Label lblGateway;
		private TextBox txtGateway;
		private Button btnOk;
		private Button btnCancel;

		public ChangeAddress()
		{
			InitializeComponent();
		}

		public System.Net.IPAddress IPAddress
		{
			get { return _address; }
			set { _address = value; txtAddress.Text = Format(value); }
		}

		public System.Net.IPAddress SubnetAddress
		{
			get { return _subnet; }
			set { _subnet = value; txtSubnet.Text = Format(value); }
		}

		public System.Net.IPAddress DefaultGateway
		{
			get { return _gateway; }
			set { _gateway = value; txtGateway.Text = Format(value); }
		}

		private static string Format(System.Net.IPAddress address)
		{
			return address == null ? string.Empty : address.ToString();
		}

		/// <summary>
		/// A mask is valid when its bits are ones followed by zeros, for example 255.255.252.0.
		/// 0.0.0.0 is refused.
		/// </summary>
		private static bool IsContiguousMask(System.Net.IPAddress mask)
		{
			byte[] bytes = mask.GetAddressBytes();
			uint bits = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
			uint inverted = ~bits;
			return bits != 0 && (inverted & (inverted + 1)) == 0;
		}

		private bool Check(TextBox box, string name, out System.Net.IPAddress address)
		{
			if (IPAddressDialog.TryParseAddress(box.Text, out address))
				return true;

			MessageBox.Show(this, string.Format("Please enter a valid {0}.", name), "Invalid Address", MessageBoxButtons.OK, MessageBoxIcon.Error);
			box.Focus();
			return false;
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			System.Net.IPAddress address, subnet, gateway;
			if (!Check(txtAddress, "IP Address", out address) || !Check(txtSubnet, "Subnet Mask", out subnet) || !Check(txtGateway, "Default Gateway", out gateway))
				return;

			if (!IsContiguousMask(subnet))
			{
				MessageBox.Show(this, "Please enter a valid Subnet Mask.", "Invalid Address", MessageBoxButtons.OK, MessageBoxIcon.Error);
				txtSubnet.Focus();
				return;
			}

			// The fields change only after every check passes, so a refused OK keeps the values
			// the caller set.
			_address = address;
			_subnet = subnet;
			_gateway = gateway;
			DialogResult = DialogResult.OK;
		}

		private void InitializeComponent()
		{
			lblAddress = new Label();
			txtAddress = new TextBox();
			lblSubnet = new Label();
			txtSubnet = new TextBox();
			lblGateway = new Label();
			txtGateway = new TextBox();
			btnOk = new Button();
			btnCancel = new Button();
			SuspendLayout();

			lblAddress.Location = new Point(12, 15);
			lblAddress.Size = new Size(100, 18);
			lblAddress.Text = "IP Address:";

			txtAddress.Location = new Point(118, 12);
			txtAddress.Size = new Size(130, 20);
			txtAddress.TabIndex = 0;

			lblSubnet.Location = new Point(12, 41);
			lblSubnet.Size = new Size(100, 18);
			lblSubnet.Text = "Subnet Mask:";

			txtSubnet.Location = new Point(118, 38);
			txtSubnet.Size = new Size(130, 20);
			txtSubnet.TabIndex = 1;

			lblGateway.Location = new Point(12, 67);
			lblGateway.Size = new Size(100, 18);
			lblGateway.Text = "Default Gateway:";

			txtGateway.Location = new Point(118, 64);
			txtGateway.Size = new Size(130, 20);
			txtGateway.TabIndex = 2;

			btnOk.Location = new Point(92, 100);
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 3;
			btnOk.Text = "&OK";
			btnOk.Click += btnOk_Click;

			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(173, 100);
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 4;
			btnCancel.Text = "&Cancel";

			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new Size(260, 135);
			Controls.Add(lblAddress);
			Controls.Add(txtAddress);
			Controls.Add(lblSubnet);
			Controls.Add(txtSubnet);
			Controls.Add(lblGateway);
			Controls.Add(txtGateway);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Change IP Address";
			ResumeLayout(false);
		}
	}
}
