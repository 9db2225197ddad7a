namespace QuaviZa
{
    partial class SystemAttributes
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.cmDevices = new System.Windows.Forms.ContextMenu();
            this.miSelectAll = new System.Windows.Forms.MenuItem();
            this.ilDevices = new System.Windows.Forms.ImageList(this.components);
            this.lvDeviceGroups = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.smCountHeader = new System.Windows.Forms.ColumnHeader();
            this.columnHeader16 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.smStateHeader = new System.Windows.Forms.ColumnHeader();
            this.syncedHeader = new System.Windows.Forms.ColumnHeader();
            this.smSyncedHeader = new System.Windows.Forms.ColumnHeader();
            this.registeredHeader = new System.Windows.Forms.ColumnHeader();
            this.smRegisteredHeader = new System.Windows.Forms.ColumnHeader();
            this.lvDevices = new System.Windows.Forms.ListView();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // cmDevices
            // 
            this.cmDevices.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.miSelectAll});
            // 
            // miSelectAll
            // 
            this.miSelectAll.Index = 0;
            this.miSelectAll.Shortcut = System.Windows.Forms.Shortcut.CtrlA;
            this.miSelectAll.Text = "Select All";
            this.miSelectAll.Click += new System.EventHandler(this.miSelectAll_Click);
            // 
            // ilDevices
            // 
            this.ilDevices.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.ilDevices.ImageSize = new System.Drawing.Size(16, 16);
            this.ilDevices.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // lvDeviceGroups
            // 
            this.lvDeviceGroups.AllowColumnReorder = true;
            this.lvDeviceGroups.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.smCountHeader,
            this.columnHeader16});
            this.lvDeviceGroups.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvDeviceGroups.FullRowSelect = true;
            this.lvDeviceGroups.HideSelection = false;
            this.lvDeviceGroups.Location = new System.Drawing.Point(0, 0);
            this.lvDeviceGroups.MultiSelect = false;
            this.lvDeviceGroups.Name = "lvDeviceGroups";
            this.lvDeviceGroups.Size = new System.Drawing.Size(265, 441);
            this.lvDeviceGroups.SmallImageList = this.ilDevices;
            this.lvDeviceGroups.TabIndex = 1;
            this.lvDeviceGroups.UseCompatibleStateImageBehavior = false;
            this.lvDeviceGroups.View = System.Windows.Forms.View.Details;
            this.lvDeviceGroups.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lvDeviceGroups_ColumnClick);
            this.lvDeviceGroups.SelectedIndexChanged += new System.EventHandler(this.lvDeviceGroups_SelectedIndexChanged);
            this.lvDeviceGroups.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lvDeviceGroups_MouseUp);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Model";
            this.columnHeader1.Width = 115;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Count";
            this.columnHeader2.Width = 50;
            // 
            // smCountHeader
            // 
            this.smCountHeader.Text = "SM Count";
            this.smCountHeader.Width = 50;
            // 
            // columnHeader16
            // 
            this.columnHeader16.Text = "Online";
            this.columnHeader16.Width = 50;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Name";
            this.columnHeader4.Width = 150;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "IP";
            this.columnHeader5.Width = 95;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "MAC";
            this.columnHeader6.Width = 50;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "Version";
            this.columnHeader7.Width = 48;
            // 
            // smStateHeader
            // 
            this.smStateHeader.Text = "SM State";
            // 
            // syncedHeader
            // 
            this.syncedHeader.Text = "Synced";
            this.syncedHeader.Width = 42;
            // 
            // smSyncedHeader
            // 
            this.smSyncedHeader.Text = "SM Synced";
            this.smSyncedHeader.Width = 42;
            // 
            // registeredHeader
            // 
            this.registeredHeader.Text = "Registered";
            this.registeredHeader.Width = 42;
            // 
            // smRegisteredHeader
            // 
            this.smRegisteredHeader.Text = "SM Registered";
            this.smRegisteredHeader.Width = 42;
            // 
            // lvDevices
            // 
            this.lvDevices.AllowColumnReorder = true;
            this.lvDevices.AllowDrop = true;
            this.lvDevices.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader4,
            this.columnHeader5,
            this.columnHeader6,
            this.columnHeader7,
            this.smStateHeader,
            this.registeredHeader,
            this.smRegisteredHeader,
            this.syncedHeader,
            this.smSyncedHeader});
            this.lvDevices.ContextMenu = this.cmDevices;
            this.lvDevices.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvDevices.FullRowSelect = true;
            this.lvDevices.HideSelection = false;
            this.lvDevices.Location = new System.Drawing.Point(0, 0);
            this.lvDevices.Name = "lvDevices";
            this.lvDevices.Size = new System.Drawing.Size(520, 441);
            this.lvDevices.SmallImageList = this.ilDevices;
            this.lvDevices.TabIndex = 0;
            this.lvDevices.UseCompatibleStateImageBehavior = false;
            this.lvDevices.View = System.Windows.Forms.View.Details;
            this.lvDevices.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lvDevices_ColumnClick);
            this.lvDevices.DoubleClick += new System.EventHandler(this.lvDevices_DoubleClick);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer1.Location = new System.Drawing.Point(10, 10);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(10);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.lvDeviceGroups);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.lvDevices);
            this.splitContainer1.Size = new System.Drawing.Size(795, 441);
            this.splitContainer1.SplitterDistance = 265;
            this.splitContainer1.SplitterWidth = 10;
            this.splitContainer1.TabIndex = 2;
            // 
            // SystemAttributes
            // 
            this.Controls.Add(this.splitContainer1);
            this.Name = "SystemAttributes";
            this.Size = new System.Drawing.Size(815, 461);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.ListView lvDeviceGroups;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader smCountHeader;
        private System.Windows.Forms.ContextMenu cmDevices;
        private System.Windows.Forms.MenuItem miSelectAll;
        private System.Windows.Forms.ImageList ilDevices;
        private System.Windows.Forms.ColumnHeader columnHeader16;
        private System.Windows.Forms.ListView lvDevices;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        private System.Windows.Forms.ColumnHeader columnHeader7;
        private System.Windows.Forms.ColumnHeader smStateHeader;
        private System.Windows.Forms.ColumnHeader syncedHeader;
        private System.Windows.Forms.ColumnHeader registeredHeader;
        private System.Windows.Forms.ColumnHeader smSyncedHeader;
        private System.Windows.Forms.ColumnHeader smRegisteredHeader;
        private System.Windows.Forms.SplitContainer splitContainer1;
    }
}
