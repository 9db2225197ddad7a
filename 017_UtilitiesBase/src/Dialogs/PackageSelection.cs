/*
 * Shows update packages as name and version rows in a single-select list and returns the chosen
 * name. OK and a double-click on the list both run btnOk_Click, which keeps the form open until a
 * row is selected. Cancel closes through its DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// Lets the user pick one update package. OK closes only when a package is selected, so
	/// PackageName is set after OK.
	/// </summary>
	public class PackageSelection : Form
	{
		private Label lblPackages;
		private ListView lvPackages;
		private ColumnHeader chName;
		private ColumnHeader chVersion;
		private Button btnOk;
		private Button btnCancel;

		public PackageSelection()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Replaces the list and selects the first package.
		/// </summary>
		public void SetPackageList(Package[] packages)
		{
			// Holds back redrawing until all rows and the first selection are in place.
			lvPackages.BeginUpdate();
			lvPackages.Items.Clear();
			foreach (Package package in packages)
			{
				var item = new ListViewItem(package.ModuleCatalog.PackageName);
				item.SubItems.Add(package.ModuleCatalog.PackageVersion);
				lvPackages.Items.Add(item);
			}
			if (lvPackages.Items.Count > 0)
				lvPackages.Items[0].Selected = true;
			lvPackages.EndUpdate();
		}

		/// <summary>
		/// The name of the selected package, or null when none is selected.
		/// </summary>
		public string PackageName
		{
			// Reads the row's main text, which is the package name, not the version. Because
			// MultiSelect is off, at most one row can be selected.
			get { return lvPackages.SelectedItems.Count > 0 ? lvPackages.SelectedItems[0].Text : null; }
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			if (PackageName == null)
			{
				MessageBox.Show(this, "Please select a package.", "No Package", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			DialogResult = DialogResult.OK;
		}

		private void InitializeComponent()
		{
			lblPackages = new Label();
			lvPackages = new ListView();
			chName = new ColumnHeader();
			chVersion = new ColumnHeader();
			btnOk = new Button();
			btnCancel = new Button();
			SuspendLayout();

			lblPackages.Location = new Point(12, 9);
			lblPackages.Size = new Size(300, 18);
			lblPackages.Text = "Select the package to install:";

			chName.Text = "Package";
			chName.Width = 220;
			chVersion.Text = "Version";
			chVersion.Width = 110;

			lvPackages.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			lvPackages.Columns.AddRange(new[] { chName, chVersion });
			lvPackages.FullRowSelect = true;
			lvPackages.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			lvPackages.HideSelection = false;
			lvPackages.Location = new Point(12, 30);
			lvPackages.MultiSelect = false;
			lvPackages.Size = new Size(356, 170);
			lvPackages.TabIndex = 0;
			lvPackages.View = View.Details;
			lvPackages.DoubleClick += btnOk_Click;

			btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnOk.Location = new Point(212, 212);
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 1;
			btnOk.Text = "&OK";
			btnOk.Click += btnOk_Click;

			btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(293, 212);
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 2;
			btnCancel.Text = "&Cancel";

			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new Size(380, 247);
			Controls.Add(lblPackages);
			Controls.Add(lvPackages);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Select Package";
			ResumeLayout(false);
		}
	}
}
