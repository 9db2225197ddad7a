/*
 * Shows devices in two linked lists: groups on the left and, on the right, the devices of the
 * selected group. A swappable GroupView fills, sorts and updates both lists, and the control only
 * forwards UI and device events to it. Add, offline and remove events each go through their own
 * BulkEventHandler, whose callback gets a collection of events that are turned into one device
 * array for the view model. Which SM columns appear depends on IPCameraMode and a config flag,
 * applied first from OnInit and again on each login change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Renvetec.Core;
using Renvetec.Controls;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;
using UtilitiesBase.DragDropActions;

namespace QuaviZa
{
    [UsedImplicitly]
    public partial class SystemAttributes : UtilitiesModule
    {
        #region Fields
        private readonly IScripts _scripts;

        private readonly ISmRegistrationInfo _smRegistrationInfo;
        private readonly IConfig _config;

        /// <summary>
        /// Each event kind has its own handler, so adds, offline changes and removals are
        /// dispatched separately.
        /// </summary>
        private readonly BulkEventHandler<RenvetecDeviceEventArgs> _deviceAddedHandler;
        private readonly BulkEventHandler<RenvetecDeviceEventArgs> _deviceOfflineHandler;
        private readonly BulkEventHandler<RenvetecDeviceEventArgs> _deviceRemovedHandler;

        /// <summary>
        /// Not readonly because OnMouseClick replaces it with the other grouping.
        /// </summary>
        private GroupView _viewModel;

        private readonly IRenvetecDeviceDisplayInfo _deviceDisplayInfo;
        #endregion

        #region Constructors

        public SystemAttributes(IDeviceList deviceList, IScripts scripts, ISettings settings, IAuthorization authorization, IDeviceFilterProvider deviceFilterProvider, ISmRegistrationInfo smRegistrationInfo, IConfig config)
            : base(deviceList, settings, authorization, deviceFilterProvider)
        {
            _scripts = scripts;
            _smRegistrationInfo = smRegistrationInfo;
            _config = config;

            _deviceAddedHandler = new BulkEventHandler<RenvetecDeviceEventArgs>(this);
            _deviceOfflineHandler = new BulkEventHandler<RenvetecDeviceEventArgs>(this);
            _deviceRemovedHandler = new BulkEventHandler<RenvetecDeviceEventArgs>(this);

            // Must run before the view model is built below, since ModelGroupView is given
            // lvDeviceGroups and lvDevices, which are null until this call.
            InitializeComponent();

            _deviceDisplayInfo = new SettingsDeviceInfo(authorization, config);
            _viewModel = new ModelGroupView(lvDeviceGroups, lvDevices, deviceList, DeviceFilterProvider, _smRegistrationInfo, _deviceDisplayInfo);
        }
        #endregion

        protected override void OnInit()
        {
            Images.CreateImageList(ilDevices);

            // Both lists start out sorted by their first column.
            ListViewColumnSorter.PerformSort(lvDeviceGroups, 0);
            ListViewColumnSorter.PerformSort(lvDevices, 0);
            ListViewHelper.EnableDoubleBuffer(lvDeviceGroups);
            ListViewHelper.EnableDoubleBuffer(lvDevices);

            _settings.Persister.AddControlToPersist(lvDevices);
            _settings.Persister.AddControlToPersist(lvDeviceGroups);

            // Applies the column layout for the current login once at startup, using the same code
            // that runs on later login changes.
            OnLoginInfoChanged(this, EventArgs.Empty);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Both registrations are skipped when the main window lacks the matching interface.
            if (MainWindow is IHasContextMenus<ContextMenu>)
                ((IHasContextMenus<ContextMenu>)MainWindow).RegisterContextMenu(cmDevices);
            if (MainWindow is IDragDropController)
                ((IDragDropController)MainWindow).RegisterDragDropTarget(new ListViewDragDropTarget(lvDevices));
        }

        protected override void OnActiveChanged()
        {
            base.OnActiveChanged();

            if (IsActive)
            {
                // Scripts load on the first activation only; later activations reuse them.
                if (!_scripts.IsLoaded)
                    _scripts.LoadScripts();
            }
            else
            {
                // While inactive, both lists are emptied and a collection is forced to release the
                // removed items.
                ListViewHelper.Clear(lvDeviceGroups);
                ListViewHelper.Clear(lvDevices);
                GC.Collect();
            }
        }

        protected override void OnLoginInfoChanged(object sender, EventArgs e)
        {
            if (_authorization.IPCameraMode)
            {
                // SM State is hidden by setting its width to 0 rather than being removed, so its
                // position stays fixed for the inserts in the else branch.
                lvDeviceGroups.Columns.Remove(smCountHeader);
                smStateHeader.Width = 0;
                lvDevices.Columns.Remove(syncedHeader);
                lvDevices.Columns.Remove(smSyncedHeader);
                lvDevices.Columns.Remove(registeredHeader);
                lvDevices.Columns.Remove(smRegisteredHeader);
            }
            else
            {
                if(!lvDeviceGroups.Columns.Contains(smCountHeader))
                    lvDeviceGroups.Columns.Insert(2, smCountHeader);
                smStateHeader.Width = 100;
                // Device columns 0 to 4 are Name, IP, MAC, Version and SM State, so the
                // registration and sync columns start at 5. With the merge flag off and all four
                // absent, they land as SM Registered 5, Registered 6, SM Synced 7, Synced 8.
                int columnIndex = 5;
                bool mergeDeviceSMAttributes = _config.Read("Module.SystemAttributes.MergeDeviceSMAttributes", true);
                ColumnIf(!mergeDeviceSMAttributes, smRegisteredHeader, ref columnIndex);
                ColumnIf(true, registeredHeader, ref columnIndex);
                ColumnIf(!mergeDeviceSMAttributes, smSyncedHeader, ref columnIndex);
                ColumnIf(true, syncedHeader, ref columnIndex);
            }

            base.OnLoginInfoChanged(sender, e);
        }

        /// <summary>
        /// Inserts the header at columnIndex and advances it when asked and absent, or removes the
        /// header when not asked and present. An insert of a header already shown leaves
        /// columnIndex unchanged.
        /// </summary>
        private void ColumnIf(bool insertColumn, ColumnHeader header, ref int columnIndex)
        {
            bool columnExists = lvDevices.Columns.Contains(header);

            if (insertColumn)
            {
                if(!columnExists)
                    lvDevices.Columns.Insert(columnIndex++, header);
            }
            else
            {
                if (columnExists)
                {
                    // After a removal, columnIndex points at the freed slot, so the next insert
                    // fills it. With the merge flag on and all four shown, removing SM Registered
                    // at 6 sets the index to 6, and Registered, already present, stays at 5.
                    columnIndex = lvDevices.Columns.IndexOf(header);
                    if (columnIndex != -1)
                        lvDevices.Columns.RemoveAt(columnIndex);
                }
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);

            // The grouping toggle works only in the internal version, on a right click with Ctrl
            // held.
            if (!_authorization.InternalVersion || e.Button != MouseButtons.Right || ModifierKeys != Keys.Control)
                return;

            // Alternates between grouping by model and grouping by device type, then repopulates
            // through FilterChanged.
            if (_viewModel is ModelGroupView)
                _viewModel = new DeviceTypeGroupView(lvDeviceGroups, lvDevices, _deviceList, DeviceFilterProvider, _smRegistrationInfo, _deviceDisplayInfo);
            else
                _viewModel = new ModelGroupView(lvDeviceGroups, lvDevices, _deviceList, DeviceFilterProvider, _smRegistrationInfo, _deviceDisplayInfo);

            _viewModel.FilterChanged();
        }

        #region Event Handlers
        private void lvDeviceGroups_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores the event raised when the selection is cleared, so the device list keeps its
            // contents.
            if (lvDeviceGroups.SelectedItems.Count == 0)
                return;

            _viewModel.PopulateDevices();
        }

        private void lvDeviceGroups_MouseUp(object sender, MouseEventArgs e)
        {
            // A click that leaves no group selected empties the device list; when the group holds
            // a single device, focus moves to it.
            if (lvDeviceGroups.SelectedItems.Count == 0)
                ListViewHelper.Clear(lvDevices);
            else if (lvDevices.Items.Count == 1)
                lvDevices.Select();
        }

        private void lvDeviceGroups_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            _viewModel.SortGroups(e.Column);
        }

        private void lvDevices_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            _viewModel.SortDevices(e.Column);
        }

        private void lvDevices_DoubleClick(object sender, EventArgs e)
        {
            // Falls back to the SSH action when no "Go to device" action is registered; with
            // neither, a double click does nothing.
            IDeviceAction action = MainWindow.GetAction("Go to device") ?? MainWindow.GetAction(typeof(SshInto));
            if (action != null)
                action.PerformAction(SelectedDevices);
        }

        private void miSelectAll_Click(object sender, EventArgs e)
        {
            ControlHelper.SelectAll(lvDevices, true);
        }

        protected override void OnDeviceAdded(object sender, RenvetecDeviceEventArgs e)
        {
            // An event is dropped before queuing unless its device has a Device and matches the
            // current filter. The batch passed to DevicesAdded is also filtered again.
            var filter = e.RenvetecDevice.Device != null && DeviceFilterProvider.DeviceFilter.IsMatch(e.RenvetecDevice);
            if (!filter)
                return;
            _deviceAddedHandler.Dispatch(sender, e, events => _viewModel.DevicesAdded(DeviceFilterProvider.DeviceFilter.EnumerateFilteredDevices(events.Select(@event => @event.EventArgs.RenvetecDevice)).ToArray()));
        }

        protected override void OnDeviceOffline(object sender, RenvetecDeviceEventArgs e)
        {
            // Unlike additions, offline and removal events are not filtered, so the view model
            // gets every such device.
            _deviceOfflineHandler.Dispatch(sender, e, events => _viewModel.DevicesOffline(events.Select(@event => @event.EventArgs.RenvetecDevice).ToArray()));
        }

        protected override void OnDeviceRemoved(object sender, RenvetecDeviceEventArgs e)
        {
            _deviceRemovedHandler.Dispatch(sender, e, events => _viewModel.DevicesRemoved(events.Select(@event => @event.EventArgs.RenvetecDevice).ToArray()));
        }

        protected override void OnFilterChanged(IDeviceFilter deviceFilter)
        {
            _viewModel.FilterChanged();
        }
        #endregion

        public void ShowNoDevicesSelectedMessage()
        {
            MessageBox.Show(this, "No devices are selected.", "No devices", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        public void ShowTooManyDevicesSelectedMessage()
        {
            MessageBox.Show(this, "Only one device at a time may be specified.", "Too many devices", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        #region Overrides of UtilitiesModule
        public override string ModuleName { get { return "System Attributes"; } }
        public override int ModuleOrder { get { return 1; } }
        /// <summary>
        /// Only items that are DeviceItem count; each becomes a pair of its RenvetecDevice and its
        /// Device.
        /// </summary>
        public override DevicePair[] SelectedDevices
        {
            get
            {
                return lvDevices.SelectedItems.OfType<DeviceItem>().Select(di => new DevicePair(di.RenvetecDevice, di.Device)).ToArray();
            }
        }
        #endregion

    }
}
