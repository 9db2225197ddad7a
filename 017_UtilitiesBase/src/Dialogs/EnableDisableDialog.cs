/*
 * Shows a fixed-size dialog with a label and an Enabled/Disabled drop-down list. OK and Cancel
 * close it through their DialogResult values without any checks.
 */
using System.Drawing;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// Asks whether one setting should be enabled or disabled. Callers set SettingLabel and the
	/// start value of EnableSetting, and read EnableSetting after OK.
	/// </summary>
	public class EnableDisableDialog : Form
	{
		private Label lblSetting;
		private ComboBox cboSetting;
		private Button btnOk;
		private Button btnCancel;

		public EnableDisableDialog()
		{
			InitializeComponent();
		}

		public string SettingLabel
		{
			get { return lblSetting.Text; }
			set { lblSetting.Text = value; }
		}

		public bool EnableSetting
		{
			// Depends on the item order set in InitializeComponent: index 0 is "Enabled", so
			// reordering the items would invert the result.
			get { return cboSetting.SelectedIndex == 0; }
			set { cboSetting.SelectedIndex = value ? 0 : 1; }
		}

		private void InitializeComponent()
		{
			lblSetting = new Label();
			cboSetting = new ComboBox();
			btnOk = new Button();
			btnCancel = new Button();
			SuspendLayout();

			lblSetting.Location = new Point(12, 15);
			lblSetting.Size = new Size(160, 18);

			cboSetting.DropDownStyle = ComboBoxStyle.DropDownList;
			cboSetting.Items.AddRange(new object[] { "Enabled", "Disabled" });
			cboSetting.Location = new Point(178, 12);
			cboSetting.SelectedIndex = 0;
			cboSetting.Size = new Size(100, 21);
			cboSetting.TabIndex = 0;

			btnOk.DialogResult = DialogResult.OK;
			btnOk.Location = new Point(122, 48);
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 1;
			btnOk.Text = "&OK";

			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(203, 48);
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 2;
			btnCancel.Text = "&Cancel";

			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new Size(290, 83);
			Controls.Add(lblSetting);
			Controls.Add(cboSetting);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Enable/Disable";
			ResumeLayout(false);
		}
	}
}
