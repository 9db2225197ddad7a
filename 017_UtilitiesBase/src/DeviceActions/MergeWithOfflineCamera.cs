using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using UtilitiesBase.Dialogs;
using FilteredDeviceList = SeldaVio.FilteredDeviceList;

namespace UtilitiesBase.DeviceActions
{
	/// <summary>
	/// Merges a camera with an offline camera.
	/// </summary>
	internal class MergeWithOfflineCamera : DeviceMacro
	{
		private readonly SSH _ssh;
		private readonly IDeviceListBloated _deviceList;
		private readonly ISmAttributes _smAttributes;
		private readonly ISmRegistrationInfo _smRegistrationInfo;
		private readonly INsmActionProvider _nsmActionProvider;

		public MergeWithOfflineCamera(IUpdateAgent updateAgent, SSH ssh, IDeviceListBloated deviceList, ISmAttributes smAttributes,
			ISmRegistrationInfo smRegistrationInfo, INsmActionProvider nsmActionProvider)
			: base(updateAgent)
		{
			_ssh = ssh;
			_deviceList = deviceList;
			_smAttributes = smAttributes;
			_smRegistrationInfo = smRegistrationInfo;
			_nsmActionProvider = nsmActionProvider;
		}

		public override bool RequiresRenvetec
		{
			get { return true; }
		}

		public override bool CanPerform(DevicePair[] devices)
		{
			if (devices.Length > 1)
				return false;

			return base.CanPerform(devices);
		}

		public override bool CanPerform(DevicePair device)
		{
			// Only devices exposing exactly one camera sub-device qualify, so the merge never has
			// to choose between cameras on a multi-camera unit.
			List<IDevice> camera = Common.GetDevices((device.Device ?? device.RenvetecDevice.Device), "urn:schemas-dranetia-com:device:Camera:1");

			return camera.Count == 1;
		}

		protected override void RealPerformAction(DevicePair[] devices)
		{
			// Get the camera we want to migrate
			var newCamera = devices[0];

			// Filter down to only the camera device
			var camera = Common.GetDevice((newCamera.Device ?? newCamera.RenvetecDevice.Device), "urn:schemas-dranetia-com:device:Camera:1");
			// Rebuild the pair so Device is the camera sub-device rather than the root. Every
			// attribute read and write below is keyed by the camera's UDN.
			newCamera = new DevicePair(newCamera.RenvetecDevice, camera);

			// Get the current sm-attributes, we'll refer to them later
			MainWindow.UpdateDialog.Message = "Loading Attributes from System Manager...";
			// This must finish before CheckForExistingAssociation, which reads SYS_ReplacedCamUdn
			// from the local attribute cache filled here.
			MainWindow.StartUpdate(new[] { newCamera.RenvetecDevice }, args => LoadSmAttributes());

			// Check to see if this camera has already been associated with a camera
			string associatedCamera;
			if (CheckForExistingAssociation(newCamera.Device, out associatedCamera))
			{
				var error = string.Format("The camera you selected has already been associated with a camera with the UDN of {0}.", associatedCamera);
				MainWindow.ShowError(error, "Invalid selection");
				return;
			}

			// Get the old camera to migrate
			var deviceSelection = DeviceSelectionDialog;
			deviceSelection.Text = "Select a camera to merge:";
			// The picker lists only offline cameras that are not yet part of a merge. The same
			// association check is passed in as the filter.
			deviceSelection.DeviceList = new OfflineCameraDeviceList(_deviceList, CheckForExistingAssociation);

			// Don't continue if the user cancels
			if (deviceSelection.ShowDialog(MainWindow) == DialogResult.Cancel)
				return;

			// Filter down to only the camera device
			var selectedDevices = deviceSelection.SelectedDevices;
			if (selectedDevices.Length == 0)
			{
				MainWindow.ShowError("You did not select a camera.", "Error");
				return;
			}
			if (selectedDevices.Length > 1)
			{
				MainWindow.ShowError("You can only select one camera.", "Error");
				return;
			}
			var oldCamera = selectedDevices[0];

			// Check to see if this camera has already been associated with a camera
			if (CheckForExistingAssociation(oldCamera.Device))
			{
				MainWindow.ShowError("The old camera you selected has already been associated with another camera.", "Invalid selection");
				return;
			}
			
			// The migration runs as an update against the new camera's unit.
			// MigrateCameraEventArgs reports progress on newCamera.RenvetecDevice.
			UpdateAgent.AddUpdate(new MigrateCameraEventArgs(newCamera, oldCamera));
			MainWindow.UpdateDialog.Message = "Migrating camera settings...";
			MainWindow.StartUpdate(PerformMigration);

			// Prompt them to restore a backup for this new camera
			if (MainWindow.Confirm("Do you also have a backup to restore to the camera?", "Restore a backup"))
				UnifiedRestore.PerformAction(this, devices, _ssh, UpdateAgent, _deviceList);

			// This is a local flag only; it keeps the replaced unit out of the online list after
			// the merge.
			oldCamera.RenvetecDevice.IsOnline = false;
		}

		private void PerformMigration(UpdateArgs args)
		{
			var e = (MigrateCameraEventArgs) args;
			var newCamera = e.NewCamera;
			var oldCamera = e.OldCamera;

			// Mark as back online
			UpdateAgent.MarkOnline(args);

			// Migrate sm attributes
			MigrateSmAttributes(oldCamera, newCamera);

			// Setup for recording (ie. set the source of the NVR to the new camera IP)
			SetupForRecording(oldCamera, newCamera);
		}

		private bool CheckForExistingAssociation(IDevice device)
		{
			string udn;
			return CheckForExistingAssociation(device, out udn);
		}

		private bool CheckForExistingAssociation(IDevice device, out string udnPointingToCamera)
		{
			var udn = device.UDN;

			// Get the actual camera from its UDN
			// If it has an associated camera it will exist as the create value
			// Allows support for per camera values, and global values
			var accessor = _smAttributes.GetAttribute("SYS_ReplacedCamUdn");
			// Association is checked in both directions. Suppose B has SYS_ReplacedCamUdn = A.
			// Checking A finds B through GetUdnsWithValue, and checking B finds A through its own
			// value, so both count as associated.
			udnPointingToCamera = accessor.GetUdnsWithValue(udn).FirstOrDefault() ?? (string) accessor.GetValue(udn);

			return !string.IsNullOrEmpty(udnPointingToCamera);
		}

		/// <summary>
		/// This method sets up the NVR to record on the new camera if
		/// the new camera was set to record for the old camera.
		/// </summary>
		/// <param name="oldCamera"></param>
		/// <param name="newCamera"></param>
		private void SetupForRecording(DevicePair oldCamera, DevicePair newCamera)
		{
			// The recorder comes from the old camera's SYS_NvrAssoc. If it is unknown or not an
			// NSM, recording is left untouched.
			var recorderUdn = _smAttributes.GetAttributeString("SYS_NvrAssoc", oldCamera.Device.UDN);
			var recorder = _deviceList.GetChildDevice(recorderUdn);
			
			if (recorder == null)
				return;

			if (!recorder.IsNsm())
				return;

			// Set record to true on this new camera
			// NOTE: This still won't show up if it wasn't in the config
			var ip = recorder.GetNsmEndPoint();
			// Video and audio outputs are both switched on, so the NSM records both streams from
			// the new camera.
			_nsmActionProvider.SetRecordingForService(ip, newCamera.Device, "urn:schemas-dranetia-com:service:VideoOutput:1", true);
			_nsmActionProvider.SetRecordingForService(ip, newCamera.Device, "urn:schemas-dranetia-com:service:AudioOutput:1", true);
		}

		private void MigrateSmAttributes(DevicePair oldCamera, DevicePair newCamera)
		{
			const string REPLACED = "Replaced ";

			// Get attributes individually, instead of blasting them over
			// This allows us to transfer to cameras that are not exactly alike
			// There's a chance that a config will mess up the ordering
			// or that the new device will not have a config applied, etc.
			var num = _smAttributes.GetAttributeString("CameraNumber", oldCamera.Device.UDN);
			// All values are read before any write. Overwriting the old camera further down
			// therefore cannot change what gets copied.
			var camName = _smAttributes.GetFriendlyName(oldCamera.Device);
			// The unit (root) name is carried over along with the camera name.
			var unitName = _smAttributes.GetFriendlyName(oldCamera.RenvetecDevice.Device);
			var group = _smAttributes.GetAttributeString("SYS_PERM_Group", oldCamera.Device.UDN);
			var location = _smAttributes.GetAttributeString("SYS_PERM_Location", oldCamera.Device.UDN);
			var nvr = _smAttributes.GetAttributeString("SYS_NvrAssoc", oldCamera.Device.UDN);

			// Stripping the prefix stops repeated merges from stacking it. For example, "Replaced
			// Replaced Lobby" becomes "Lobby", and the old camera then gets exactly one "Replaced
			// ".
			camName = RemovePrefix(camName, REPLACED);
			unitName = RemovePrefix(unitName, REPLACED);

			// The unit name goes on the new camera's root device. The remaining values go on its
			// camera sub-device.
			SetDeviceAttribute(newCamera.RenvetecDevice.Device, "friendlyName", unitName);
			SetDeviceAttribute(newCamera.Device, "friendlyName", camName);
			SetDeviceAttribute(newCamera.Device, "CameraNumber", num);
			SetDeviceAttribute(newCamera.Device, "SYS_PERM_Group", group);
			SetDeviceAttribute(newCamera.Device, "SYS_PERM_Location", location);
			SetDeviceAttribute(newCamera.Device, "SYS_NvrAssoc", nvr);

			// Associate these devices
			SetDeviceAttribute(newCamera.Device, "SYS_ReplacedCamUdn", oldCamera.Device.UDN);

			// Adjust existing old one
			SetDeviceAttribute(oldCamera.RenvetecDevice.Device, "friendlyName", REPLACED + unitName);
			SetDeviceAttribute(oldCamera.Device, "friendlyName", REPLACED + camName);
			// Clearing the number keeps the old and new cameras from sharing one CameraNumber.
			SetDeviceAttribute(oldCamera.Device, "CameraNumber", string.Empty);

			// Don't want to affect the group of the old one, so put it in a dead group
			// This does still mean that users logged in at the time of this same won't lose their permissions
			// And users that have been logged out since this operation will lose their permissions
			// But this case has to be persued in the future if a new group has to be created, hence this ugly hack
			SetDeviceAttribute(oldCamera.Device, "SYS_PERM_Group", "Failed Camera Group");
			SetDeviceAttribute(oldCamera.Device, "SYS_PERM_Location", "Failed Camera Location");
		}

		private void SetDeviceAttribute(IDevice device, string attributeName, string value)
		{
			// Set in sm
			SystemManager.SetDeviceAttributeValue(device.UDN, attributeName, value, true);

			// Set in our local cache, this is the only way it would take affect
			// This is kind of ugly, we might want to remove all of this later, AND remove accessmanagement from SM itself
			_smAttributes.SetAttributeValue(attributeName, device.UDN, value);
		}

		private void LoadSmAttributes()
		{
			// Register any attributes we have to register even for cases where a property isn't defined
			// That'd be like CameraNumber
			_smAttributes.RegisterAttribute("SYS_ReplacedCamUdn", "urn:schemas-dranetia-com:device:Camera:1");
			_smAttributes.RegisterAttribute("CameraNumber", "urn:schemas-dranetia-com:device:Camera:1");

			_smAttributes.RegisterAttribute("SYS_PERM_Group", "urn:schemas-dranetia-com:device:Camera:1");
			_smAttributes.RegisterAttribute("SYS_PERM_Location", "urn:schemas-dranetia-com:device:Camera:1");

			_smAttributes.RegisterAttribute("SYS_NvrAssoc", "urn:schemas-dranetia-com:device:Camera:1");

			// Load them now
			object smAttributesLock = new object();
			// The handler wakes the thread blocked in Monitor.Wait below.
			EventHandler handler = (sender, eventArgs) =>
			{
				lock (smAttributesLock)
					Monitor.Pulse(smAttributesLock);
			};

			_smAttributes.SmAttributesObtained += handler;
			// StartGetSmAttributes is called while holding the lock. The handler blocks on the
			// same lock until Wait releases it, so its Pulse cannot fire before the Wait and be
			// lost.
			lock (smAttributesLock)
			{
				_smAttributes.StartGetSmAttributes();
				Monitor.Wait(smAttributesLock);
				// Unsubscribe after waking so later SmAttributesObtained events do not pulse a
				// lock nobody waits on.
				_smAttributes.SmAttributesObtained -= handler;
			}
		}

		/// <summary>
		/// Removes multiple recursive prefixes from the value.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="prefix"></param>
		/// <returns></returns>
		private static string RemovePrefix(string value, string prefix)
		{
			// A null or empty prefix returns value unchanged, even null. A null or empty value
			// returns string.Empty.
			if (string.IsNullOrEmpty(prefix))
				return value;

			if (string.IsNullOrEmpty(value))
				return string.Empty;

			string old = value;
			// Every leading copy is stripped, so "Replaced Replaced Cam" with prefix "Replaced "
			// gives "Cam".
			while (old.StartsWith(prefix))
				old = old.Substring(prefix.Length);

			return old;
		}

		public override bool RequiresAdmin
		{
			get { return true; }
		}

		public override bool RequiresConfirmation
		{
			get { return true; }
		}

		public override bool RequiresDevices
		{
			get { return true; }
		}

		public override bool RequiresConfirmationForLots
		{
			get { return true; }
		}

		/// <summary>
		/// With the threshold at 1, any multi-device selection goes to ConfirmLotsOfDevices.
		/// </summary>
		public override int LotsOfDevices
		{
			get { return 1; }
		}

		protected override bool ConfirmLotsOfDevices()
		{
			MessageBox.Show("You have selected multiple devices. You cannot migrate an old camera to multiple new cameras. Please select a single device.",
				"Too many devices.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			// This always declines, so a multi-device selection never proceeds.
			return false;
		}

		public override string Name
		{
			get { return "Merge with Offline Camera"; }
		}

		public DeviceSelectionDialog DeviceSelectionDialog
		{
			get
			{
				var form = MainWindow.GetOwnedForm(typeof(DeviceSelectionDialog)) as DeviceSelectionDialog;
				if (form == null)
				{
					form = new DeviceSelectionDialog(_smRegistrationInfo);
					MainWindow.AddOwnedForm(form);
				}

				return form;
			}
		}

		private class OfflineCameraDeviceList : FilteredDeviceList
		{
			private readonly System.Func<IDevice, bool> checkForExistingAssociation;

			public OfflineCameraDeviceList(IDeviceList deviceList, System.Func<IDevice, bool> checkForExistingAssociation)
				: base(deviceList)
			{
				this.checkForExistingAssociation = checkForExistingAssociation;
			}

			protected override bool FilterDevice(IDevice device)
			{
				// Root offline, a camera type, and no existing association are all required.
				return !device.Root.IsOnline 
					   && device.DeviceType == "urn:schemas-dranetia-com:device:Camera:1"
					   && !checkForExistingAssociation(device);
			}
		}

		private class MigrateCameraEventArgs : UpdateArgs
		{
			public MigrateCameraEventArgs(DevicePair newCamera, DevicePair oldCamera)
				: base(newCamera.RenvetecDevice)
			{
				NewCamera = newCamera;
				OldCamera = oldCamera;
			}

			public DevicePair NewCamera { get; private set; }

			public DevicePair OldCamera { get; private set; }
		}
	}
}
