/*
 * A form that lists devices and hands back the ones the user selects. DeviceList and
 * SelectedDevices pass straight through to the list control. The control builds each row through
 * CreateItem, which wraps the pair in a CameraSelectionItem showing name, IP address, model and
 * UDN. Clicking a column header sorts the list, with an IP address comparer for the address
 * column. OK and Cancel set the dialog result.
 */
using System.Windows.Forms;
using System.Net;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Collections;
using Renvetec.Controls;
using Renvetec.UPnP;

namespace UtilitiesBase.Dialogs
{
    public class DeviceSelectionDialog : Form
    {
        private readonly SeldaVio.Renvetec.ISmRegistrationInfo _smRegistrationInfo;
        private DeviceListControl dlcMain;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ColumnHeader chModel;
        private System.Windows.Forms.ColumnHeader chUDN;
        private System.Windows.Forms.ColumnHeader chName;
        private System.Windows.Forms.ColumnHeader chIP;
        private System.ComponentModel.IContainer components = null;

        public DeviceSelectionDialog(ISmRegistrationInfo registrationInfo)
        {
            _smRegistrationInfo = registrationInfo;

            InitializeComponent();

            // The delegate is assigned after InitializeComponent because the designer code sets it
            // to null.
            dlcMain.CreateDeviceItemDelegate = CreateItem;
        }

        public IDeviceList DeviceList
        {
            get { return dlcMain.DeviceList; }
            set { dlcMain.DeviceList = value; }
        }

        public DevicePair[] SelectedDevices
        {
            get { return dlcMain.SelectedDevices; }
        }

        private DeviceItem CreateItem(DevicePair pair)
        {
            return new CameraSelectionItem(_smRegistrationInfo, pair.RenvetecDevice, pair.Device);
        }

        private class CameraSelectionItem : DeviceItem
        {
            public CameraSelectionItem(ISmRegistrationInfo smRegistrationInfo, RenvetecDevice renvetec, IDevice device)
                : base(smRegistrationInfo, null, renvetec, device)
            {
            }

            protected override void CreateSubItems()
            {
                // UpdateSubItems writes indexes 0 to 3, one per column header, so these three are
                // added on top of the entry already at index 0.
                SubItems.Add(string.Empty);
                SubItems.Add(string.Empty);
                SubItems.Add(string.Empty);
            }

            protected override void UpdateSubItems()
            {
                // The order of indexes here must match the column order set in
                // InitializeComponent: Name, IP Address, Model, UDN.
                SubItems[0].Text = SmRegistrationInfo.GetFriendlyName(Device, "");
                SubItems[1].Text = RenvetecDevice.IPAddress.ToString();
                SubItems[2].Text = RenvetecDevice.Model;
                SubItems[3].Text = DeviceUdn;

                // The icon is chosen from the device and its online state, so it changes when the
                // device goes on or offline.
                ImageIndex = Images.GetImageIndex(RenvetecDevice, RenvetecDevice.IsOnline);
            }
        }

        private void dlcMain_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
        {
            ListView lv = sender as ListView;
            switch (e.Column)
            {
                case 1:
                    ListViewColumnSorter.PerformSort(lv, e.Column, typeof(IPAddress), new IPAddressComparer());
                    break;
                default:
                    ListViewColumnSorter.PerformSort(lv, e.Column);
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// The list control is built from _smRegistrationInfo here, so that field must be set
        /// before this runs, as the constructor does.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.dlcMain = new DeviceListControl(_smRegistrationInfo, new RenvetecDeviceDisplayInfo(true, true));
            this.chName = new System.Windows.Forms.ColumnHeader();
            this.chIP = new System.Windows.Forms.ColumnHeader();
            this.chModel = new System.Windows.Forms.ColumnHeader();
            this.chUDN = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(448, 256);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(529, 256);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // dlcMain
            // 
            this.dlcMain.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dlcMain.ColumnHeaders.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chName,
            this.chIP,
            this.chModel,
            this.chUDN});
            this.dlcMain.CreateDeviceItemDelegate = null;
            this.dlcMain.DeviceList = null;
            this.dlcMain.Location = new System.Drawing.Point(12, 12);
            this.dlcMain.Name = "dlcMain";
            this.dlcMain.Size = new System.Drawing.Size(592, 238);
            this.dlcMain.TabIndex = 0;
            this.dlcMain.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.dlcMain_ColumnClick);
            // 
            // chName
            // 
            this.chName.Text = "Name";
            // 
            // chIP
            // 
            this.chIP.Text = "IP Address";
            // 
            // chModel
            // 
            this.chModel.Text = "Model";
            // 
            // chUDN
            // 
            this.chUDN.Text = "UDN";
            // 
            // DeviceSelectionDialog
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(616, 291);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.dlcMain);
            this.Name = "DeviceSelectionDialog";
            this.Text = "DeviceSelectionDialog";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
