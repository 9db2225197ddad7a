/*
 * Turns a WinForms user control into a tab module by mapping outside events onto virtual hooks
 * whose defaults do nothing. The constructor connects device-list notifications and login/logout
 * events straight to those hooks, so they run on whichever thread raises them. Filter changes are
 * instead queued onto the control's UI thread. A subclass overrides only the hooks and descriptive
 * properties it needs, and IsActive passes real changes on to OnActiveChanged.
 */
using System;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase
{
	/// <summary>
	/// Base of the modules the main window shows as tabs. It passes on the device list's
	/// changes, the filter's changes and the login changes to the Onxxx overrides, and calls
	/// OnInit once, when the module first loads.
	/// </summary>
	public abstract class UtilitiesModule : UserControl, IUtilitiesModule
	{
		protected readonly IDeviceList _deviceList;
		protected readonly ISettings _settings;
		protected readonly IAuthorization _authorization;
		private bool _isActive;

		protected UtilitiesModule(IDeviceList deviceList, ISettings settings, IAuthorization authorization, IDeviceFilterProvider deviceFilterProvider)
		{
			_deviceList = deviceList;
			_settings = settings;
			_authorization = authorization;
			DeviceFilterProvider = deviceFilterProvider;

			_deviceList.CollectionChanged += OnCollectionChanged;
			_authorization.UserLogin += OnLoginInfoChanged;
			_authorization.UserLogout += OnLoginInfoChanged;
			// The lambda ignores the value pushed by Changed and reads
			// DeviceFilterProvider.DeviceFilter only when the queued action runs. If two changes
			// arrive before the UI thread catches up, both calls therefore see the newer filter.
			DeviceFilterProvider.Changed.Subscribe(x => OnUiThread(() => OnFilterChanged(DeviceFilterProvider.DeviceFilter)));
		}

		public IDeviceFilterProvider DeviceFilterProvider { get; private set; }

		public IMainWindow MainWindow { get; set; }

		public abstract string ModuleName { get; }
		public virtual int ModuleOrder { get { return 100; } }
		public virtual bool RequiresAdmin { get { return false; } }
		public virtual bool RequiresInternalVersion { get { return false; } }
		public virtual bool IsHiddenModule { get { return false; } }
		public virtual bool IsAvailable { get { return true; } }
		public virtual bool CanDisable { get { return true; } }
		public virtual DevicePair[] SelectedDevices { get { return new DevicePair[0]; } }
		public virtual IUtilitiesMenuItem[] MenuItems { get { return new IUtilitiesMenuItem[0]; } }

		public bool IsActive
		{
			get { return _isActive; }
			set
			{
				// Assigning the current value again does nothing, so OnActiveChanged runs only on
				// a real false-to-true or true-to-false change.
				if (_isActive == value) return;
				_isActive = value;
				OnActiveChanged();
			}
		}

		protected virtual void OnInit()
		{
		}

		protected virtual void OnActiveChanged()
		{
		}

		protected virtual void OnLoginInfoChanged(object sender, EventArgs e)
		{
		}

		protected virtual void OnDeviceAdded(object sender, RenvetecDeviceEventArgs e)
		{
		}

		protected virtual void OnDeviceOffline(object sender, RenvetecDeviceEventArgs e)
		{
		}

		protected virtual void OnDeviceRemoved(object sender, RenvetecDeviceEventArgs e)
		{
		}

		protected virtual void OnFilterChanged(IDeviceFilter deviceFilter)
		{
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			OnInit();
		}

		/// <summary>
		/// Any action other than Added, Offline or Removed reaches no hook at all.
		/// </summary>
		private void OnCollectionChanged(object sender, DeviceListNotificationEventArgs e)
		{
			switch (e.Action)
			{
				case DeviceListNotificationAction.Added:
					OnDeviceAdded(sender, e);
					break;
				case DeviceListNotificationAction.Offline:
					OnDeviceOffline(sender, e);
					break;
				case DeviceListNotificationAction.Removed:
					OnDeviceRemoved(sender, e);
					break;
			}
		}

		private void OnUiThread(Action action)
		{
			// BeginInvoke needs a window handle, so filter changes that come before the handle
			// exists or after disposal are dropped, not queued. A module that needs the filter
			// from the start has to read DeviceFilterProvider.DeviceFilter itself.
			if (IsDisposed || !IsHandleCreated) return;
			BeginInvoke(action);
		}
	}
}
