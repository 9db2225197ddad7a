/*
 * A user control that wraps a details-mode ListView of DeviceItem rows for the devices in an
 * IDeviceList. Setting DeviceList rebuilds the rows at once. Each row is created through
 * CreateDeviceItemDelegate when one is set, or as a default DeviceItem otherwise. Reading
 * SelectedDevices turns the selected rows back into new DevicePair objects.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;

#endregion

namespace Renvetec.Controls
{
    public partial class DeviceListControl : UserControl
    {
        private IDeviceList _deviceList;
        private readonly ISmRegistrationInfo _smRegistrationInfo;
        private readonly IRenvetecDeviceDisplayInfo _renvetecDeviceDisplayInfo;

        public DeviceListControl(ISmRegistrationInfo registrationInfo, IRenvetecDeviceDisplayInfo renvetecDeviceDisplayInfo)
        {
            InitializeComponent();
            Images.CreateImageList(imageList1);
            _smRegistrationInfo = registrationInfo;
            _renvetecDeviceDisplayInfo = renvetecDeviceDisplayInfo;
        }

        public event ColumnClickEventHandler ColumnClick
        {
            add { lvDevices.ColumnClick += value; }
            remove { lvDevices.ColumnClick -= value; }
        }

        /// <summary>
        /// Must be set before DeviceList to affect the rows, because rows are only built in the
        /// DeviceList setter.
        /// </summary>
        public Func<DevicePair, DeviceItem> CreateDeviceItemDelegate { get; set; }

        public IDeviceList DeviceList
        {
            get { return _deviceList; }
            set
            {
                _deviceList = value;
                PopulateDevices();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Editor("System.Windows.Forms.Design.ColumnHeaderCollectionEditor, System.Design, Version=2.0.0.0, "
                + "Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof (System.Drawing.Design.UITypeEditor))]
        [Localizable(true)]
        [MergableProperty(false)]
        public ListView.ColumnHeaderCollection ColumnHeaders
        {
            get { return lvDevices.Columns; }
        }

        private void PopulateDevices()
        {
            // Clearing first means that assigning null simply empties the view.
            lvDevices.Items.Clear();
            IDeviceList deviceList = DeviceList;
            if (deviceList == null)
                return;

            Func<DevicePair, DeviceItem> createDeviceItemDelegate = CreateDeviceItemDelegate ??
                                                                    (pair =>
                                                                     new DeviceItem(_smRegistrationInfo, _renvetecDeviceDisplayInfo, pair.RenvetecDevice,
                                                                                    pair.Device));

            // Rows are built before BeginUpdate, then added and sized in one batch between
            // BeginUpdate and EndUpdate.
            var items = deviceList.GetDevicePairs().Select(createDeviceItemDelegate).ToList();
            lvDevices.BeginUpdate();
            ListViewHelper.AddRange(lvDevices, items);
            ListViewHelper.AutosizeColumns(lvDevices);
            lvDevices.EndUpdate();
        }

        public DevicePair[] SelectedDevices
        {
            get
            {
                // Rows that are not DeviceItem are skipped. Each result is a fresh pair built from
                // the row's stored device objects.
                return lvDevices.SelectedItems.OfType<DeviceItem>().Select(
                    di => new DevicePair(di.RenvetecDevice, di.Device)).ToArray();
            }
        }
    }
}
