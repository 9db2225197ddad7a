using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Renvetec.Controls;
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;
using UtilitiesBase.DragDropActions;

namespace QuaviZa
{
	/// <summary>
	/// The program's window: the filter and Add Virtual Devices, the device list with the
	/// device-action menu, and the modules as tabs. Device actions and drag-drop actions work
	/// through it; StartUpdate runs the update agent behind the modal update dialog.
	/// </summary>
	public class MainWindow : MainWindowBase, IDragDropController, IHasContextMenus<ContextMenu>, IDeviceFilterProvider
	{
		private readonly IUpdateAgent _updateAgent;
		private readonly DeviceList _deviceList;
		private readonly Settings _settings;
		private readonly IAuthorization _authorization;
		private readonly UpdateDialog _updateDialog;
		private readonly DeviceListControl _devices;
		private readonly ListView _deviceView;
		private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
		// Its width as the text box's minimum: Mono's ToolStrip sizes the box by its text box's preferred size.
		private readonly ToolStripTextBox _filterText = new ToolStripTextBox { TextBox = { MinimumSize = new Size(300, 23) } };
		private readonly Subject<IDeviceFilter> _filterChanged = new Subject<IDeviceFilter>();
		private readonly List<IDeviceAction> _actions = new List<IDeviceAction>();
		private readonly List<IDragDropAction> _dragDropActions = new List<IDragDropAction>();
		private readonly List<IDragDropTarget> _dragDropTargets = new List<IDragDropTarget>();
		private IUtilitiesModule[] _modules = new IUtilitiesModule[0];
		private IDeviceFilter _filter;
		private Control _menuSource;

		public MainWindow(IUpdateAgent updateAgent, DeviceList deviceList, Settings settings, IAuthorization authorization,
			ISmRegistrationInfo smRegistrationInfo, IRenvetecDeviceDisplayInfo displayInfo, AddVirtualDevices addVirtualDevices)
		{
			_updateAgent = updateAgent;
			_deviceList = deviceList;
			_settings = settings;
			_authorization = authorization;
			_updateDialog = new UpdateDialog(updateAgent, smRegistrationInfo);
			_filter = new WindowFilter(string.Empty, _settings.DefaultFilterMethod, smRegistrationInfo);

			Text = AppConfig.Name;
			Size = new Size(1100, 700);
			Icon = Images.RenvetecIcon;

			_devices = new DeviceListControl(smRegistrationInfo, displayInfo) { Dock = DockStyle.Fill };
			foreach (var column in new[] { "Name", "IP Address", "MAC Address", "Version", "SM State", "Registered", "Synced" })
				_devices.ColumnHeaders.Add(column, 120);
			_devices.DeviceList = new WindowDeviceList(_deviceList, this);
			_deviceView = _devices.Controls.OfType<ListView>().First();
			RegisterContextMenu(_deviceView.ContextMenu = new ContextMenu());

			var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
			split.Panel1.Controls.Add(_devices);
			split.Panel2.Controls.Add(_tabs);
			var tools = new ToolStrip();
			tools.Items.Add(new ToolStripLabel("Filter:"));
			tools.Items.Add(_filterText);
			// Devices a search can't reach, added by their IP addresses.
			tools.Items.Add(new ToolStripButton("Add Virtual Devices...", null, (sender, e) => addVirtualDevices.ShowDialog(this)));
			Controls.Add(split);
			Controls.Add(tools);
			// Once the split has the window's size, so the distance is not scaled from its default size.
			split.SplitterDistance = 260;

			_filterText.TextChanged += (sender, e) => { if (_settings.AutoApplyFilter) ApplyFilter(); };
			_filterText.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) ApplyFilter(); };
			_tabs.SelectedIndexChanged += (sender, e) => UpdateActiveModule();

			// The list is refilled a moment after a device is added, removed, goes offline or comes back, once per
			// burst. A device's row keeps its own cells current, so a device's change keeps the rows and their selection.
			_deviceList.Changed.Where(x => x.Action != DeviceListNotificationAction.Changed).Throttle(TimeSpan.FromMilliseconds(500))
				.Subscribe(x => OnUiThread(() => _devices.DeviceList = new WindowDeviceList(_deviceList, this)));
		}

		/// <summary>
		/// Joins the actions (each sub-action under the instance of its ParentActionType), the
		/// drag-drop actions and the modules that the authorization and the settings allow.
		/// </summary>
		public void Initialize(IEnumerable<IDeviceAction> actions, IEnumerable<IDragDropAction> dragDropActions, IEnumerable<IUtilitiesModule> modules)
		{
			var allowed = actions.Where(IsAllowed).ToList();
			foreach (var action in allowed)
			{
				if (action.ParentActionType == null)
				{
					action.MainWindow = this;
					_actions.Add(action);
					continue;
				}
				var parent = allowed.FirstOrDefault(a => a.GetType() == action.ParentActionType)
					?? allowed.FirstOrDefault(a => action.ParentActionType.IsInstanceOfType(a));
				if (parent != null)
					parent.AddSubAction(action);
				else
					ErrorLog.WriteWarning("No parent " + action.ParentActionType + " for action " + action.Name);
			}

			foreach (var action in dragDropActions)
				RegisterDragDropAction(action);
			RegisterDragDropTarget(new ListViewDragDropTarget(_deviceView));

			_modules = modules.Where(m => !_settings.IsDisabled(m) && !m.IsHiddenModule && m.IsAvailable
			                              && (!m.RequiresAdmin || _authorization.IsAdmin)
			                              && (!m.RequiresInternalVersion || _authorization.InternalVersion))
				.OrderBy(m => m.ModuleOrder).ToArray();
			foreach (var module in _modules)
			{
				module.MainWindow = this;
				var page = new TabPage(module.ModuleName);
				var control = module as Control ?? HostWpfModule(module);
				control.Dock = DockStyle.Fill;
				page.Controls.Add(control);
				page.Tag = module;
				_tabs.TabPages.Add(page);
			}
		}

		private bool IsAllowed(IDeviceAction action)
		{
			return (!action.InternalOnly || _authorization.InternalVersion)
			       && (!action.RequiresAdmin || _authorization.IsAdmin)
			       && (!action.RequiresRenvetec || !_authorization.IPCameraMode);
		}

		/// <summary>
		/// A WPF module goes into an ElementHost; this runs only where WPF does.
		/// </summary>
		private static Control HostWpfModule(IUtilitiesModule module)
		{
			return new System.Windows.Forms.Integration.ElementHost { Child = (System.Windows.UIElement)module };
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			UpdateActiveModule();
			if (_settings.SearchOnStartup)
				_deviceList.StartSearch();
			if (_settings.SmSearchOnStartup)
				_deviceList.SmGetDevicesAsync();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			_settings.SaveSettings();
			base.OnFormClosed(e);
		}

		private void UpdateActiveModule()
		{
			var active = GetActiveModule();
			foreach (var module in _modules)
				module.IsActive = module == active;
		}

		private void OnUiThread(Action action)
		{
			if (IsDisposed || !IsHandleCreated) return;
			BeginInvoke(action);
		}

		#region Modules and actions

		public override IUtilitiesModule[] Modules
		{
			get { return _modules; }
		}

		public override T GetModule<T>()
		{
			return _modules.OfType<T>().FirstOrDefault();
		}

		public override IUtilitiesModule GetActiveModule()
		{
			return _tabs.SelectedTab == null ? null : (IUtilitiesModule)_tabs.SelectedTab.Tag;
		}

		public override void SetActiveModule(IUtilitiesModule module)
		{
			foreach (TabPage page in _tabs.TabPages)
				if (page.Tag == module)
					_tabs.SelectedTab = page;
		}

		private IEnumerable<IDeviceAction> AllActions(IEnumerable<IDeviceAction> actions)
		{
			return actions.SelectMany(a => new[] { a }.Concat(AllActions(a.SubActions)));
		}

		public override IDeviceAction GetAction(string name)
		{
			return AllActions(_actions).FirstOrDefault(a => a.Name == name);
		}

		public override IDeviceAction GetAction(Type type)
		{
			return AllActions(_actions).FirstOrDefault(type.IsInstanceOfType);
		}

		public override T GetAction<T>()
		{
			// The action of that very type before one derived from it (UpdateAction before Push Update).
			return AllActions(_actions).OfType<T>().OrderBy(a => a.GetType() != typeof(T)).FirstOrDefault();
		}

		/// <summary>
		/// The selection of whichever list opened the menu: a module's, or the device list's.
		/// </summary>
		public override DevicePair[] SelectedDevices
		{
			get
			{
				var module = GetActiveModule();
				if (module is Control && _menuSource != null && ((Control)module).Contains(_menuSource))
					return module.SelectedDevices;
				return _devices.SelectedDevices;
			}
		}

		/// <summary>
		/// Adds the device actions to the end of the menu each time it opens.
		/// </summary>
		public void RegisterContextMenu(ContextMenu menu)
		{
			var count = menu.MenuItems.Count;
			menu.Popup += (sender, e) =>
			{
				_menuSource = menu.SourceControl;
				while (menu.MenuItems.Count > count)
					menu.MenuItems.RemoveAt(count);
				if (count > 0)
					menu.MenuItems.Add("-");
				var selected = SelectedDevices;
				var actions = _actions.Where(a => a.SubActionCount > 0 || !(a is DeviceActionGroup)).ToArray();
				Array.Sort(actions, new DeviceActionComparer());
				foreach (var action in actions)
				{
					var item = action.GetMenuItem();
					item.Enabled = action.CanPerform(selected);
					menu.MenuItems.Add(item);
				}
			};
		}

		#endregion

		#region Updates and prompts

		public override UpdateDialog UpdateDialog
		{
			get { return _updateDialog; }
		}

		public override void AddUpdate(UpdateArgs args)
		{
			_updateAgent.AddUpdate(args);
		}

		public override void StartUpdate(UpdateAgent.UpdateMethod method)
		{
			_updateDialog.Run(this, () => _updateAgent.StartUpdate(method));
		}

		public override void StartUpdate(ICollection devices, UpdateAgent.UpdateMethod method)
		{
			_updateDialog.Run(this, () => _updateAgent.StartUpdate(devices, method));
		}

		public override void StartUpdate(ICollection devices, UpdateAgent.UpdateMethod method, object data)
		{
			_updateDialog.Run(this, () => _updateAgent.StartUpdate(devices, method, data));
		}

		public override bool PromptForLogin(ref string user, ref string password)
		{
			using (var dialog = new UserPassDialog { GroupName = "Login", User = user, Password = password })
			{
				if (dialog.ShowDialog(this) != DialogResult.OK)
					return false;
				user = dialog.User;
				password = dialog.Password;
				return true;
			}
		}

		#endregion

		#region Filter

		public IDeviceFilter DeviceFilter
		{
			get { return _filter; }
		}

		public IObservable<IDeviceFilter> Changed
		{
			get { return _filterChanged; }
		}

		public override void SetFilter(string expression)
		{
			// A changed text applies itself where filters apply as they are typed.
			var changed = _filterText.Text != expression;
			_filterText.Text = expression;
			if (!changed || !_settings.AutoApplyFilter)
				ApplyFilter();
		}

		private void ApplyFilter()
		{
			_filter = new WindowFilter(_filterText.Text, _settings.DefaultFilterMethod, ((WindowFilter)_filter).SmRegistrationInfo);
			_devices.DeviceList = new WindowDeviceList(_deviceList, this);
			_filterChanged.OnNext(_filter);
		}

		/// <summary>
		/// The device list as the filter lets it through, one row per device.
		/// </summary>
		private class WindowDeviceList : FilteredDeviceList
		{
			private readonly MainWindow _window;

			public WindowDeviceList(IDeviceList deviceList, MainWindow window)
				: base(deviceList)
			{
				_window = window;
			}

			protected override bool FilterRenvetecDevice(RenvetecDevice device)
			{
				return _window.DeviceFilter.IsMatch(device);
			}

			// One row per device: its main device.
			protected override bool FilterDevicePair(DevicePair pair)
			{
				return pair.Device == pair.RenvetecDevice.MainDevice && base.FilterDevicePair(pair);
			}
		}

		/// <summary>
		/// The filter box's text: "key is 'value'" or "key in ('a', 'b')" (as the filter actions
		/// write it; the key "name" is the friendly name), otherwise text matched by the default
		/// filter method against a device's name, IP address, model and MAC address.
		/// </summary>
		private class WindowFilter : IDeviceFilter
		{
			private static readonly Regex Expression = new Regex(@"^\s*name\s+(is|in)\s+\(?\s*('(?:[^']|'')*'(?:\s*,\s*'(?:[^']|'')*')*)\s*\)?\s*$", RegexOptions.IgnoreCase);
			private static readonly Regex Quoted = new Regex("'((?:[^']|'')*)'");
			private readonly string[] _names;
			private readonly DeviceFilter _text;

			public WindowFilter(string text, FilterMethod method, ISmRegistrationInfo smRegistrationInfo)
			{
				SmRegistrationInfo = smRegistrationInfo;
				var match = Expression.Match(text ?? string.Empty);
				if (match.Success)
					_names = Quoted.Matches(match.Groups[2].Value).Cast<Match>().Select(m => m.Groups[1].Value.Replace("''", "'")).ToArray();
				else
					_text = new DeviceFilter { FilterMethod = string.IsNullOrEmpty(text) ? FilterMethod.AcceptAll : method, Value = text };
			}

			public ISmRegistrationInfo SmRegistrationInfo { get; private set; }

			public IEnumerable<RenvetecDevice> FilterRenvetecDevices(IEnumerable<RenvetecDevice> devices)
			{
				return devices.Where(IsMatch);
			}

			public ArrayList Filter(ICollection devices)
			{
				return new ArrayList(devices.OfType<RenvetecDevice>().Where(IsMatch).ToArray());
			}

			public bool IsMatch(RenvetecDevice device)
			{
				if (device == null) return false;
				var name = SmRegistrationInfo.GetFriendlyName(device);
				if (_names != null) return _names.Contains(name);
				return IsMatch(name) || IsMatch(device.IPAddress == null ? null : device.IPAddress.ToString())
				       || IsMatch(device.Model) || IsMatch(device.Mac);
			}

			public bool IsMatch(string value)
			{
				return _names != null ? _names.Contains(value) : _text.IsMatch(value);
			}
		}

		#endregion

		#region Drag and drop

		public DragDropData DragDropData { get; private set; }

		public ContextMenu BuildContextMenu(DragDropData data)
		{
			var menu = new ContextMenu();
			UpdateContextMenu(menu, data);
			return menu;
		}

		public void UpdateContextMenu(ContextMenu menu, DragDropData data)
		{
			DragDropData = data;
			menu.MenuItems.Clear();
			foreach (var action in _dragDropActions.Where(a => a.ShowAction(data)))
				menu.MenuItems.Add(action.GetMenuItem());
		}

		public void RegisterDragDropTarget(IDragDropTarget target)
		{
			target.Controller = this;
			target.Target.AllowDrop = true;
			target.Target.DragEnter += OnDragEnter;
			target.Target.DragOver += OnDragEnter;
			target.Target.DragDrop += OnDragDrop;
			_dragDropTargets.Add(target);
		}

		public void UnregisterDragDropTarget(IDragDropTarget target)
		{
			target.Target.DragEnter -= OnDragEnter;
			target.Target.DragOver -= OnDragEnter;
			target.Target.DragDrop -= OnDragDrop;
			_dragDropTargets.Remove(target);
		}

		public void RegisterDragDropAction(IDragDropAction action)
		{
			action.Controller = this;
			action.MainWindow = this;
			_dragDropActions.Add(action);
		}

		public void UnregisterDragDropAction(IDragDropAction action)
		{
			_dragDropActions.Remove(action);
		}

		private IDragDropTarget TargetOf(object sender)
		{
			return _dragDropTargets.FirstOrDefault(t => t.Target == sender);
		}

		private void OnDragEnter(object sender, DragEventArgs e)
		{
			var target = TargetOf(sender);
			e.Effect = target != null && e.Data.GetDataPresent(target.RequiredDataFormat) ? target.Effects : DragDropEffects.None;
		}

		/// <summary>
		/// A drop shows the menu of the drag-drop actions that take what was dropped on the
		/// devices under the cursor.
		/// </summary>
		private void OnDragDrop(object sender, DragEventArgs e)
		{
			var target = TargetOf(sender);
			if (target == null) return;
			var menu = BuildContextMenu(target.GetDragDropData(e));
			if (menu.MenuItems.Count > 0)
				menu.Show(target.Target, target.Target.PointToClient(new Point(e.X, e.Y)));
		}

		#endregion
	}
}
