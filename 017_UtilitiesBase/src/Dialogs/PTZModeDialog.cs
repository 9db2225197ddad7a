/*
 * Maps each combo box index to an enum value through the static Modes and Types arrays. The
 * address box is limited to 0-255 and starts at 1, and the baud rate list holds boxed int items
 * and starts at 2400. OK and Cancel close without validation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// Edits the PTZ control mode, camera type, camera address and serial baud rate of a camera.
	/// </summary>
	public class PTZModeDialog : Form
	{
		/// <summary>
		/// Written to the camera as the number, so the order must not change.
		/// </summary>
		public enum PTZModes
		{
			Disabled,
			Coaxitron,
			ExtendedCoaxitron
		}

		/// <summary>
		/// Written to the camera as the number, so the order must not change.
		/// </summary>
		public enum PTZTypes
		{
			Fixed,
			Dome,
			PTZ
		}

		/// <summary>
		/// These must stay in the same order as the cboMode and cboType item texts, because a combo
		/// box index is used directly as the index into these arrays.
		/// </summary>
		private static readonly PTZModes[] Modes = { PTZModes.Disabled, PTZModes.Coaxitron, PTZModes.ExtendedCoaxitron };
		private static readonly PTZTypes[] Types = { PTZTypes.Fixed, PTZTypes.Dome, PTZTypes.PTZ };
		private static readonly int[] BaudRates = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

		private Label lblMode;
		private ComboBox cboMode;
		private Label lblType;
		private ComboBox cboType;
		private Label lblAddress;
		private NumericUpDown nudAddress;
		private Label lblBaudRate;
		private ComboBox cboBaudRate;
		private Button btnOk;
		private Button btnCancel;

		public PTZModeDialog()
		{
			InitializeComponent();
		}

		public PTZModes PTZMode
		{
			get { return Modes[Math.Max(0, cboMode.SelectedIndex)]; }
			// A value not in the array gives IndexOf -1, which Math.Max turns into 0, so unknown
			// values select the first entry.
			set { cboMode.SelectedIndex = Math.Max(0, Array.IndexOf(Modes, value)); }
		}

		public PTZTypes PTZType
		{
			get { return Types[Math.Max(0, cboType.SelectedIndex)]; }
			set { cboType.SelectedIndex = Math.Max(0, Array.IndexOf(Types, value)); }
		}

		/// <summary>
		/// Values outside 0-255 are clamped.
		/// </summary>
		public int Address
		{
			get { return (int)nudAddress.Value; }
			set { nudAddress.Value = Math.Min(nudAddress.Maximum, Math.Max(nudAddress.Minimum, value)); }
		}

		/// <summary>
		/// A rate that is not in the list (as read from a device) is added to it.
		/// </summary>
		public int BaudRate
		{
			get { return (int)cboBaudRate.SelectedItem; }
			set
			{
				// Contains compares boxed ints by value, so 9600 matches the listed 9600 and
				// nothing is added. A rate of 250000 would be appended at the end of the list and
				// then selected.
				if (!cboBaudRate.Items.Contains(value))
					cboBaudRate.Items.Add(value);
				cboBaudRate.SelectedItem = value;
			}
		}

		private void InitializeComponent()
		{
			lblMode = new Label();
			cboMode = new ComboBox();
			lblType = new Label();
			cboType = new ComboBox();
			lblAddress = new Label();
			nudAddress = new NumericUpDown();
			lblBaudRate = new Label();
			cboBaudRate = new ComboBox();
			btnOk = new Button();
			btnCancel = new Button();
			((System.ComponentModel.ISupportInitialize)nudAddress).BeginInit();
			SuspendLayout();

			lblMode.Location = new Point(12, 15);
			lblMode.Size = new Size(90, 18);
			lblMode.Text = "PTZ Mode:";

			cboMode.DropDownStyle = ComboBoxStyle.DropDownList;
			cboMode.Items.AddRange(new object[] { "Disabled", "Coaxitron", "Extended Coaxitron" });
			cboMode.Location = new Point(108, 12);
			cboMode.SelectedIndex = 0;
			cboMode.Size = new Size(150, 21);
			cboMode.TabIndex = 0;

			lblType.Location = new Point(12, 42);
			lblType.Size = new Size(90, 18);
			lblType.Text = "Camera Type:";

			cboType.DropDownStyle = ComboBoxStyle.DropDownList;
			cboType.Items.AddRange(new object[] { "Fixed", "Dome", "PTZ" });
			cboType.Location = new Point(108, 39);
			cboType.SelectedIndex = 0;
			cboType.Size = new Size(150, 21);
			cboType.TabIndex = 1;

			lblAddress.Location = new Point(12, 69);
			lblAddress.Size = new Size(90, 18);
			lblAddress.Text = "Address:";

			nudAddress.Location = new Point(108, 66);
			nudAddress.Maximum = 255;
			nudAddress.Minimum = 0;
			nudAddress.Size = new Size(70, 20);
			nudAddress.TabIndex = 2;
			nudAddress.Value = 1;

			lblBaudRate.Location = new Point(12, 96);
			lblBaudRate.Size = new Size(90, 18);
			lblBaudRate.Text = "Baud Rate:";

			cboBaudRate.DropDownStyle = ComboBoxStyle.DropDownList;
			foreach (int rate in BaudRates)
				cboBaudRate.Items.Add(rate);
			cboBaudRate.Location = new Point(108, 93);
			cboBaudRate.SelectedItem = 2400;
			cboBaudRate.Size = new Size(100, 21);
			cboBaudRate.TabIndex = 3;

			btnOk.DialogResult = DialogResult.OK;
			btnOk.Location = new Point(102, 128);
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 4;
			btnOk.Text = "&OK";

			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(183, 128);
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 5;
			btnCancel.Text = "&Cancel";

			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new Size(270, 163);
			Controls.Add(lblMode);
			Controls.Add(cboMode);
			Controls.Add(lblType);
			Controls.Add(cboType);
			Controls.Add(lblAddress);
			Controls.Add(nudAddress);
			Controls.Add(lblBaudRate);
			Controls.Add(cboBaudRate);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "PTZ Mode";
			((System.ComponentModel.ISupportInitialize)nudAddress).EndInit();
			ResumeLayout(false);
		}
	}
}
