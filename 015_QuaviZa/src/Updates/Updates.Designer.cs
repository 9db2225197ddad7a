namespace QuaviZa.Updates {
    partial class Updates {
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
            this.lbCopyUrl = new Renvetec.Controls.ListButton();
            this.cmCopyUrl = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.btnFolder = new System.Windows.Forms.Button();
            this.btnAddPackage = new System.Windows.Forms.Button();
            this.btnRemovePackage = new System.Windows.Forms.Button();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.lblPackageVersion = new System.Windows.Forms.Label();
            this.lblPackageModel = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lvModules = new System.Windows.Forms.ListView();
            this.columnHeader11 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader12 = new System.Windows.Forms.ColumnHeader();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.lvPackages = new System.Windows.Forms.ListView();
            this.columnHeader17 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader9 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader10 = new System.Windows.Forms.ColumnHeader();
            this.cmPackages = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.miRenamePackage = new System.Windows.Forms.ToolStripMenuItem();
            this.miRemovePackage = new System.Windows.Forms.ToolStripMenuItem();
            this.miSelectAllPackages = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBox4.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.cmPackages.SuspendLayout();
            this.SuspendLayout();
            // 
            // lbCopyUrl
            // 
            this.lbCopyUrl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lbCopyUrl.ContextMenuStrip = this.cmCopyUrl;
            this.lbCopyUrl.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lbCopyUrl.Location = new System.Drawing.Point(117, 562);
            this.lbCopyUrl.Name = "lbCopyUrl";
            this.lbCopyUrl.Size = new System.Drawing.Size(100, 23);
            this.lbCopyUrl.TabIndex = 11;
            this.lbCopyUrl.Text = "Copy URL";
            // 
            // cmCopyUrl
            // 
            this.cmCopyUrl.Name = "cmCopyUrl";
            this.cmCopyUrl.Opening += new System.ComponentModel.CancelEventHandler(this.cmCopyUrl_Popup);
            // 
            // btnFolder
            // 
            this.btnFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnFolder.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnFolder.Location = new System.Drawing.Point(11, 562);
            this.btnFolder.Name = "btnFolder";
            this.btnFolder.Size = new System.Drawing.Size(100, 23);
            this.btnFolder.TabIndex = 10;
            this.btnFolder.Text = "Open Folder";
            this.btnFolder.Click += new System.EventHandler(this.btnFolder_Click);
            // 
            // btnAddPackage
            // 
            this.btnAddPackage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAddPackage.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnAddPackage.Location = new System.Drawing.Point(656, 562);
            this.btnAddPackage.Name = "btnAddPackage";
            this.btnAddPackage.Size = new System.Drawing.Size(75, 23);
            this.btnAddPackage.TabIndex = 8;
            this.btnAddPackage.Text = "Add";
            this.btnAddPackage.Click += new System.EventHandler(this.btnAddPackage_Click);
            // 
            // btnRemovePackage
            // 
            this.btnRemovePackage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRemovePackage.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnRemovePackage.Location = new System.Drawing.Point(737, 562);
            this.btnRemovePackage.Name = "btnRemovePackage";
            this.btnRemovePackage.Size = new System.Drawing.Size(75, 23);
            this.btnRemovePackage.TabIndex = 9;
            this.btnRemovePackage.Text = "Remove";
            this.btnRemovePackage.Click += new System.EventHandler(this.btnRemovePackage_Click);
            // 
            // groupBox4
            // 
            this.groupBox4.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox4.Controls.Add(this.lblPackageVersion);
            this.groupBox4.Controls.Add(this.lblPackageModel);
            this.groupBox4.Controls.Add(this.label3);
            this.groupBox4.Controls.Add(this.label2);
            this.groupBox4.Controls.Add(this.lvModules);
            this.groupBox4.Location = new System.Drawing.Point(11, 178);
            this.groupBox4.Margin = new System.Windows.Forms.Padding(10);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(801, 378);
            this.groupBox4.TabIndex = 7;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Package Info";
            // 
            // lblPackageVersion
            // 
            this.lblPackageVersion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblPackageVersion.Location = new System.Drawing.Point(88, 32);
            this.lblPackageVersion.Name = "lblPackageVersion";
            this.lblPackageVersion.Size = new System.Drawing.Size(705, 23);
            this.lblPackageVersion.TabIndex = 4;
            // 
            // lblPackageModel
            // 
            this.lblPackageModel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblPackageModel.Location = new System.Drawing.Point(88, 16);
            this.lblPackageModel.Name = "lblPackageModel";
            this.lblPackageModel.Size = new System.Drawing.Size(705, 23);
            this.lblPackageModel.TabIndex = 3;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(16, 32);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(100, 23);
            this.label3.TabIndex = 2;
            this.label3.Text = "Version:";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 16);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(100, 23);
            this.label2.TabIndex = 1;
            this.label2.Text = "Model:";
            // 
            // lvModules
            // 
            this.lvModules.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvModules.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader11,
            this.columnHeader12});
            this.lvModules.FullRowSelect = true;
            this.lvModules.HideSelection = false;
            this.lvModules.Location = new System.Drawing.Point(8, 56);
            this.lvModules.Name = "lvModules";
            this.lvModules.Size = new System.Drawing.Size(785, 314);
            this.lvModules.TabIndex = 0;
            this.lvModules.UseCompatibleStateImageBehavior = false;
            this.lvModules.View = System.Windows.Forms.View.Details;
            this.lvModules.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lvModules_ColumnClick);
            // 
            // columnHeader11
            // 
            this.columnHeader11.Text = "Module";
            this.columnHeader11.Width = 150;
            // 
            // columnHeader12
            // 
            this.columnHeader12.Text = "Version";
            this.columnHeader12.Width = 100;
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox3.Controls.Add(this.lvPackages);
            this.groupBox3.Location = new System.Drawing.Point(11, 13);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(801, 157);
            this.groupBox3.TabIndex = 6;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Packages";
            // 
            // lvPackages
            // 
            this.lvPackages.AllowDrop = true;
            this.lvPackages.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvPackages.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader17,
            this.columnHeader9,
            this.columnHeader10});
            this.lvPackages.ContextMenuStrip = this.cmPackages;
            this.lvPackages.FullRowSelect = true;
            this.lvPackages.HideSelection = false;
            this.lvPackages.Location = new System.Drawing.Point(8, 16);
            this.lvPackages.Name = "lvPackages";
            this.lvPackages.Size = new System.Drawing.Size(785, 133);
            this.lvPackages.TabIndex = 0;
            this.lvPackages.UseCompatibleStateImageBehavior = false;
            this.lvPackages.View = System.Windows.Forms.View.Details;
            this.lvPackages.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lvPackages_ColumnClick);
            this.lvPackages.SelectedIndexChanged += new System.EventHandler(this.lvPackages_SelectedIndexChanged);
            this.lvPackages.DragDrop += new System.Windows.Forms.DragEventHandler(this.lvPackages_DragDrop);
            this.lvPackages.DragEnter += new System.Windows.Forms.DragEventHandler(this.lvPackages_DragEnter);
            this.lvPackages.DoubleClick += new System.EventHandler(this.lvPackages_DoubleClick);
            // 
            // columnHeader17
            // 
            this.columnHeader17.Text = "Package Name";
            this.columnHeader17.Width = 150;
            // 
            // columnHeader9
            // 
            this.columnHeader9.Text = "Model";
            this.columnHeader9.Width = 150;
            // 
            // columnHeader10
            // 
            this.columnHeader10.Text = "Version";
            this.columnHeader10.Width = 100;
            // 
            // cmPackages
            // 
            this.cmPackages.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miRenamePackage,
            this.miRemovePackage,
            this.miSelectAllPackages});
            this.cmPackages.Name = "cmPackages";
            this.cmPackages.Size = new System.Drawing.Size(191, 70);
            this.cmPackages.Opening += new System.ComponentModel.CancelEventHandler(this.cmPackages_Popup);
            // 
            // miRenamePackage
            // 
            this.miRenamePackage.MergeIndex = 0;
            this.miRenamePackage.Name = "miRenamePackage";
            this.miRenamePackage.ShortcutKeys = System.Windows.Forms.Keys.F2;
            this.miRenamePackage.Size = new System.Drawing.Size(190, 22);
            this.miRenamePackage.Text = "Re&name Package";
            this.miRenamePackage.Click += new System.EventHandler(this.miRenamePackage_Click);
            // 
            // miRemovePackage
            // 
            this.miRemovePackage.MergeIndex = 1;
            this.miRemovePackage.Name = "miRemovePackage";
            this.miRemovePackage.ShortcutKeys = System.Windows.Forms.Keys.Delete;
            this.miRemovePackage.Size = new System.Drawing.Size(190, 22);
            this.miRemovePackage.Text = "&Remove Selected";
            this.miRemovePackage.Click += new System.EventHandler(this.miRemovePackage_Click);
            // 
            // miSelectAllPackages
            // 
            this.miSelectAllPackages.MergeIndex = 2;
            this.miSelectAllPackages.Name = "miSelectAllPackages";
            this.miSelectAllPackages.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.A)));
            this.miSelectAllPackages.Size = new System.Drawing.Size(190, 22);
            this.miSelectAllPackages.Text = "&Select All";
            this.miSelectAllPackages.Click += new System.EventHandler(this.miSelectAllPackages_Click);
            // 
            // Updates
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lbCopyUrl);
            this.Controls.Add(this.btnFolder);
            this.Controls.Add(this.btnAddPackage);
            this.Controls.Add(this.btnRemovePackage);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox3);
            this.Name = "Updates";
            this.Size = new System.Drawing.Size(820, 603);
            this.groupBox4.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.cmPackages.ResumeLayout(false);
            this.ResumeLayout(false);

		}

        #endregion

        private Renvetec.Controls.ListButton lbCopyUrl;
		private System.Windows.Forms.Button btnFolder;
		private System.Windows.Forms.Button btnAddPackage;
		private System.Windows.Forms.Button btnRemovePackage;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.Label lblPackageVersion;
		private System.Windows.Forms.Label lblPackageModel;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ListView lvModules;
		private System.Windows.Forms.ColumnHeader columnHeader11;
		private System.Windows.Forms.ColumnHeader columnHeader12;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.ListView lvPackages;
		private System.Windows.Forms.ColumnHeader columnHeader17;
		private System.Windows.Forms.ColumnHeader columnHeader9;
		private System.Windows.Forms.ColumnHeader columnHeader10;
		private System.Windows.Forms.ContextMenuStrip cmPackages;
		private System.Windows.Forms.ToolStripMenuItem miRenamePackage;
		private System.Windows.Forms.ToolStripMenuItem miRemovePackage;
		private System.Windows.Forms.ToolStripMenuItem miSelectAllPackages;
		private System.Windows.Forms.ContextMenuStrip cmCopyUrl;
		
	}
}
