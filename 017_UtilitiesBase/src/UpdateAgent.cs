/*
 * Runs one batch operation at a time across a set of devices. A caller queues UpdateArgs, either
 * through StartUpdate with a device collection or through AddUpdate followed by StartUpdate.
 * StartUpdateInternal then hands RunUpdateThread to a one-job queue, which feeds each UpdateArgs
 * to the chosen UpdateMethod on a second, multi-job queue, optionally spaced out by
 * MaxUpdatesPerSecond. _updateLock guards IsUpdating, the pending args and the raising of most
 * events, so the args can only change while no run is active. The public per-device methods fit
 * UpdateMethod and act through SystemManager SOAP calls, rewritten description files served by a
 * hosted UPnP device, SCP transfers or scripts run over SSH, reporting results as LogEntry items
 * through UpdateInfo.
 */
namespace UtilitiesBase
{
	#region Using Directives

using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using System.Threading;
using System.Reactive.Linq;

using SeldaVio;
using SeldaVio.Renvetec;

using Renvetec.Core;
using Renvetec.Net;
using Renvetec.Threading;
using Renvetec.UPnP;

using Tamir.SharpSsh;

	#endregion

	/// <summary>
	/// Dispose and the finalizer tear down both queues, the SSH sessions and the hosted device,
	/// then delete the written description files.
	/// </summary>
	public sealed class UpdateAgent : IUpdateAgent, IDisposable
	{
		#region UpdateMethod Delegate

		/// <summary>
		/// Signature of a per-device job: each queued UpdateArgs is passed as the only argument.
		/// The public methods below that take UpdateArgs all fit it, so any of them can be passed
		/// to StartUpdate.
		/// </summary>
		public delegate void UpdateMethod(UpdateArgs args);

		#endregion
		#region UpdateExceptionArgs Class

		/// <summary>
		/// Event data for UpdateError. OnUpdateError fills it with the device taken from the failed
		/// job's UpdateArgs and with that job's exception.
		/// </summary>
		public class UpdateExceptionArgs : EventArgs
		{
			#region Constructors

			public UpdateExceptionArgs(RenvetecDevice device, Exception ex)
			{
				RenvetecDevice = device;
				Exception = ex;
			}

			#endregion
			#region Constants

			#endregion
			#region Public Properties

			public RenvetecDevice RenvetecDevice { get; private set; }

			public Exception Exception { get; private set; }

			#endregion
			#region Public Fields

			#endregion
			#region Public Methods

			#endregion
			#region Non-Public Properties

			#endregion
			#region Non-Public Fields

			#endregion
			#region Non-Public Methods

			#endregion
		}
		#endregion
		#region Constructors

		/// <summary>
		/// Order matters here: the folders exist before the UPnP device is created over TempPath
		/// and given the UtilitiesDeviceDescs virtual folder. That folder is where
		/// UpdateDescription writes files and where GetRelativePath turns their paths into URLs.
		/// networkInfo and upnpFactory are only used to build that device and are not kept.
		/// </summary>
		public UpdateAgent(INetworkInfo networkInfo,
			               SSH ssh,
			               IDeviceListBloated deviceList,
			               ISmAttributes smAttributes,
			               IConfig config,
						   IUpnpFactory upnpFactory)
		{
			_ssh = ssh;
			_deviceList = deviceList;
			_smAttributes = smAttributes;
			_config = config;

			_maxUpdatesPerSecond = DefaultUpdatesPerSecond;

			_updateArgs = new ArrayList();

			EnsureFolderExists(Configuration.PublicPath);
			EnsureFolderExists(BackupPath);
			EnsureFolderExists(DeviceDescsPath);

			// _updateThreads runs the per-device jobs, starting from DefaultUpdateThreads.
			// _updateThread only ever receives RunUpdateThread, and its JobError handler logs an
			// exception that escapes a run.
			_updateThreads = new JobQueue("UpdateAgentJobQueue", DefaultUpdateThreads, false);
			_updateThread = new JobQueue("UpdateAgentThread", 1, false);
			_updateThread.JobError += OnUpdateThreadError;

			var path = TempPath + Path.DirectorySeparatorChar;
			UpdateDevice = upnpFactory.CreateServerRootDevice(networkInfo, path, "QuaviZa", UDN);
			UpdateDevice.VirtualFolders.Add("UtilitiesDeviceDescs", DeviceDescsPath);
			UpdateDevice.StartDevice();

			// Every finished per-device job, failed or not, advances UpdatesComplete through this
			// handler.
			_updateThreads.JobComplete += UpdateThreads_JobCompleted;

			// Only keys starting with UpdateAgent. reach OnConfigChanged, which mirrors them into
			// the fields and the job queue.
			_config.ChangedItems
				.Where(e => e.Key.StartsWith("UpdateAgent."))
				.Subscribe(OnConfigChanged);
		}

		#endregion
		#region Public Properties

		public IRootDevice UpdateDevice { get; private set; }

		/// <summary>
		/// Set true in StartUpdateInternal and cleared by the run's finally block, by StopUpdate
		/// and by Dispose. StartUpdate, AddUpdate and ClearUpdates check it under _updateLock.
		/// </summary>
		public bool IsUpdating { get; private set; }

		/// <summary>
		/// Both counters are reset by RunUpdateThread at the start of each run. UpdatesComplete
		/// rises by one per finished job, so progress is UpdatesComplete out of TotalUpdates.
		/// </summary>
		public int TotalUpdates { get; private set; }

		public int UpdatesComplete { get; private set; }

		/// <summary>
		/// Throttle for queuing jobs: 0 turns it off. Otherwise RunUpdateThread sleeps 1000/value
		/// ms between jobs, but only when a run has more args than the value. The new value is also
		/// persisted as a long.
		/// </summary>
		public int MaxUpdatesPerSecond
		{
			get
			{
				return _maxUpdatesPerSecond;
			}
			set
			{
				value.AssertGreaterThan("MaximumUpdates", -1);
				value.AssertLessThan("MaximumUpdates", 51);

				_maxUpdatesPerSecond = value;
				_config.Set("UpdateAgent.MaximumUpdates", (long) value);
			}
		}

		/// <summary>
		/// When true, UpdateDescription always rewrites and republishes the description file, even
		/// if no UDN, disabled flag or serial number has changed.
		/// </summary>
		public bool UpdateRealFriendlyNames
		{
			get { return _updateRealFriendlyNames; }
			set
			{
				_updateRealFriendlyNames = value;
				_config.Set("UpdateAgent.UpdateRealFriendlyNames", value);
			}
		}

		/// <summary>
		/// Reads and writes the per-device queue's MaxConcurrentJobs directly, and stores the value
		/// as a long under UpdateAgent.UpdateThreads.
		/// </summary>
		public int UpdateThreads
		{
			get
			{
				return _updateThreads.MaxConcurrentJobs;
			}
			set
			{
				value.AssertGreaterThan("UpdateThreads", 0);
				value.AssertLessThan("UpdateThreads", 31);

				_updateThreads.MaxConcurrentJobs = value;

				_config.Set("UpdateAgent.UpdateThreads", (long) value);
			}
		}

		#endregion
		#region Public Fields

		public static readonly string Guid = AppConfig.AssemblyGuid;
		public static readonly string UDN = Common.SecurityModeUDN;
		public readonly long Id = Ids.Next();

		public const int DefaultUpdatesPerSecond = 10;
		public const int DefaultUpdateThreads = 10;

		/// <summary>
		/// TempPath is the same folder as Configuration.PublicPath and is the root the hosted
		/// device serves. Backups go in a Backup subfolder, while rewritten descriptions live under
		/// the system temp folder and are deleted on Dispose.
		/// </summary>
		public static readonly string TempPath = Configuration.PublicPath;
		public static readonly string BackupPath = Path.Combine(Configuration.PublicPath, "Backup");
		public static readonly string DeviceDescsPath = Path.Combine(Path.GetTempPath(), "UtilitiesDeviceDescs");

		#endregion
		#region Public Methods

		/// <summary>
		/// Clearing IsUpdating under the lock makes a second StopUpdate, or one called with no run
		/// active, return at once.
		/// </summary>
		public void StopUpdate()
		{
			lock(_updateLock)
			{
				if(!IsUpdating) return;

				IsUpdating = false;
			}

			// Cancelled and waited for outside the lock: the run takes it as it finishes, and an
			// interrupt while it waits there would skip its clean-up. Only the run is cancelled:
			// once interrupted it cancels its jobs itself, after the last is queued. Cancelling
			// them here too would interrupt a job twice.
			_updateThread.CancelAll();

			_ssh.KillSessions();
			_updateThread.WaitForJobs();
		}

		/// <summary>
		/// Runs method once per device, with null as the data of every UpdateArgs.
		/// </summary>
		public void StartUpdate(ICollection devices, UpdateMethod method)
		{
			StartUpdate(devices, method, null);
		}

		/// <summary>
		/// Replaces any args queued with AddUpdate by one UpdateArgs per device, all sharing the
		/// same data object. Every element of devices must be a RenvetecDevice, or the foreach cast
		/// throws before the run starts. An empty collection still starts a run, with TotalUpdates
		/// 0.
		/// </summary>
		public void StartUpdate(ICollection devices, UpdateMethod method, object data)
		{
			lock(_updateLock)
			{
				if(IsUpdating)
					throw new InvalidOperationException("Unable to start an update while an existing update is in progress.");
				
				_updateArgs.Clear();

				foreach(RenvetecDevice device in devices)
					_updateArgs.Add(new UpdateArgs(device, data));

				StartUpdateInternal(method);
			}
		}

		/// <summary>
		/// Runs method over whatever AddUpdate has queued, so the args can differ per device, such
		/// as the AttributeUpdateArgs needed by SetAttribute.
		/// </summary>
		public void StartUpdate(UpdateMethod method)
		{
			lock(_updateLock)
			{
				if(IsUpdating)
					throw new InvalidOperationException("Unable to start an update while an existing update is in progress.");

				StartUpdateInternal(method);
			}
		}

		/// <summary>
		/// The run enumerates _updateArgs, so changes are refused while IsUpdating is set. Queued
		/// args stay until a run finishes, and the run then clears them.
		/// </summary>
		public void AddUpdate(UpdateArgs args)
		{
			lock(_updateLock)
			{
				if(IsUpdating)
					throw new InvalidOperationException("Can't add updates while other updates are in progress.");

				_updateArgs.Add(args);
			}
		}

		public void ClearUpdates()
		{
			lock(_updateLock)
			{
				if(IsUpdating)
					throw new InvalidOperationException("Can't remove updates while updates are in progress.");

				_updateArgs.Clear();
			}
		}

		/// <summary>
		/// Needs a loaded description. The device's fields are changed between BeginUpdate and
		/// EndUpdate, marking it unsynced and offline after the reset call.
		/// </summary>
		public void ResetSync(UpdateArgs args)
		{
			if(!EnsureDeviceDescription(args.RenvetecDevice)) return;

			RenvetecCommon.ResetSynced(args.RenvetecDevice.Device);
			args.RenvetecDevice.BeginUpdate();
			args.RenvetecDevice.IsSynced = ThreeStateBool.False;
			args.RenvetecDevice.IsOnline = false;
			args.RenvetecDevice.EndUpdate();
		}

		/// <summary>
		/// Announces the device to the System Manager's DeviceRegistry service with DeviceAlive. It
		/// then records DeviceState.Sync for the device's UDN in the local attribute cache and
		/// flags the device online with changes. The device lock is held through the SOAP call and
		/// both updates. Only SoapException is caught, so other failures propagate out of the job.
		/// </summary>
		public void MarkOnline(UpdateArgs args)
		{
			try
			{
				if(!EnsureSystemManager(args.RenvetecDevice)) return;

				using(args.RenvetecDevice.GetLock())
				{
					var service = SystemManager.Device.Root.RootDevice.GetService("urn:schemas-dranetia-com:service:DeviceRegistry:1");

					// A missing service is turned into a SoapException so that the same catch
					// below logs it.
					if(service == null)
						throw new SoapException("Unable to find System Manager DeviceRegistry service.", null);

					var action = service.AddAction("DeviceAlive");
					action.AddArgument("deviceUdn", args.RenvetecDevice.UDN);
					action.AddArgument("deviceDescUrl", args.RenvetecDevice.DescriptionURL);
					action.AddArgument("timeout", "1800");
					action.AddArgument("recurse", "1");
					action.AddArgument("synch", "1");
					action.AddArgument("sync", "1");
					action.AddArgument("sysCfgQuery", string.Empty);
					action.AddArgument("pageReq", string.Empty);

					action.InvokeAndClear();
					
					_smAttributes.SetAttributeValue(SmDeviceStateAccessor.DefaultAttribute,
						args.RenvetecDevice.UDN, DeviceState.Sync);
					
					args.RenvetecDevice.IsOnline = true;
					args.RenvetecDevice.HasChanges = true;
				}
			}
			catch(SoapException ex)
			{
				LogError(args.RenvetecDevice,
				              "Unable to mark device online. " +
				              ex.Message);
			}
		}

		/// <summary>
		/// Tries DeleteDevice and then DeleteDevices. The device is removed from the list if the
		/// first returned true or the second did not throw. Failure therefore requires
		/// DeleteDevices to have thrown, so the logged exception is always the one from
		/// DeleteDevices.
		/// </summary>
		public void DeleteDevice(UpdateArgs args)
		{
			if(!EnsureSystemManager(args.RenvetecDevice)) return;

			var success = false;
			Exception ex = null;

			try
			{
				success = SystemManager.DeleteDevice(args.RenvetecDevice.Device);
			}
			catch(SoapException sex)
			{
				ex = sex;
			}

			try
			{
				SystemManager.DeleteDevices(args.RenvetecDevice.Device);
				success = true;
			}
			catch(SoapException sex)
			{
				ex = sex;
			}


			if(success)
				_deviceList.RemoveDevice(args.RenvetecDevice);
			else
				LogError(args.RenvetecDevice, ex, "Unable to delete device.");
		}

		/// <summary>
		/// args.Data must be the IDevice holding the new description. Friendly names are pushed to
		/// the System Manager first, even when the stored description is not loaded. The file is
		/// only rewritten when UpdateRealFriendlyNames is set, or when a UDN, a disabled flag, the
		/// serial number or productSerial differs between the stored and new trees.
		/// </summary>
		public void UpdateDescription(UpdateArgs args)
		{
			using(args.RenvetecDevice.GetLock())
			{
				var device = (IDevice) args.Data;

				if(EnsureSystemManager(args.RenvetecDevice))
					UpdateSmFriendlyNames(args.RenvetecDevice, device.Root.RootDevice);

				if(!EnsureDeviceDescription(args.RenvetecDevice)) return;

				// Colons are replaced with underscores, so a UDN such as uuid:abc-1 becomes the
				// file uuid_abc-1.xml in DeviceDescsPath.
				var filename = DeviceDescsPath + Path.DirectorySeparatorChar + args.RenvetecDevice.UDN.Replace(":", "_") + ".xml";
				var filenameRel = GetRelativePath(filename);

				try
				{
					if(UpdateRealFriendlyNames ||
					   HaveUdnsChanged(args.RenvetecDevice.Device, device.Root.RootDevice) ||
					   HaveDevicesBeenDisabled(args.RenvetecDevice.Device, device.Root.RootDevice) ||
					   device.SerialNumber != args.RenvetecDevice.Device.SerialNumber ||
					   device.GetProperty("productSerial") != args.RenvetecDevice.Device.GetProperty("productSerial"))
					{
						var descXml = device.Root.ToXml();
						Utilities.WriteStringToFile(descXml, filename);
						// After writing, the device is pointed at the file's URL on the hosted
						// device. Its UDNs and its list entry are moved to the new tree's, and it
						// is marked offline until MarkOnline sets it online again.
						RenvetecCommon.SetDescription(args.RenvetecDevice.Device, filenameRel, UpdateDevice.LocalIPEndPoints);
						UpdateUdns(args.RenvetecDevice.Device, device.Root.RootDevice);
						_deviceList.UpdateUdn(args.RenvetecDevice, device.Root.RootDevice.UDN);
						args.RenvetecDevice.IsOnline = false;
					}
				}
				catch(IOException ex)
				{
					LogError(args.RenvetecDevice, ex, "An error occurred while creating the new device description file.");
				}
				catch(UnauthorizedAccessException ex)
				{
					LogError(args.RenvetecDevice, ex, "An error occurred while creating the new device description file.");
				}
			}
		}

		/// <summary>
		/// Copies UDNs from the new tree onto the old one. Each old child is paired with the first
		/// new child of the same DeviceType that is not yet paired and not disabled. For example,
		/// old children Camera, Camera and new children Camera (disabled), Camera, Camera pair old
		/// 1 with new 2 and old 2 with new 3. Old children without a match keep their UDN.
		/// </summary>
		private void UpdateUdns(IDevice oldDevice, IDevice newDevice)
		{
			oldDevice.UDN = newDevice.UDN;

			var existing = new ArrayList(newDevice.Devices);

			foreach(var oldChild in oldDevice.Devices)
			{
				foreach(IDevice newChild in existing)
				{
					if(oldChild.DeviceType != newChild.DeviceType ||
						newChild.Disabled) continue;

					// Removing the paired child stops a second old child of the same type from
					// taking it. The break right after keeps the loop from enumerating the changed
					// list.
					existing.Remove(newChild);

					UpdateUdns(oldChild, newChild);

					break;
				}
			}
		}

		/// <summary>
		/// Compares disabled flags only between devices with equal UDNs, walking children matched
		/// by UDN. A child missing from the new tree is skipped here, because HaveUdnsChanged
		/// already reports that case in UpdateDescription.
		/// </summary>
		private bool HaveDevicesBeenDisabled(IDevice oldDevice, IDevice newDevice)
		{
			if(oldDevice.UDN != newDevice.UDN) return false;
			if(oldDevice.Disabled != newDevice.Disabled) return true;

			foreach(var oldChild in oldDevice.Devices)
			{
				var newChild = newDevice.GetDeviceByUDN(oldChild.UDN);

				if(newChild == null) continue;

				if(HaveDevicesBeenDisabled(oldChild, newChild))
					return true;
			}

			return false;
		}

		/// <summary>
		/// True when the root UDNs differ, or when any old child has no new child with the same
		/// DeviceType and UDN, checked recursively. Children present only in the new tree are not
		/// counted.
		/// </summary>
		private bool HaveUdnsChanged(IDevice oldDevice, IDevice newDevice)
		{
			if(oldDevice.UDN != newDevice.UDN)
				return true;

			foreach(var oldChild in oldDevice.Devices)
			{
				IDevice newChild = null;

				foreach(var device in newDevice.GetDevices(oldChild.DeviceType))
				{
					if(device.UDN != oldChild.UDN) continue;

					newChild = device;

					break;
				}

				if(newChild == null)
					return true;

				if(HaveUdnsChanged(oldChild, newChild))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Writes each device's friendly name to the System Manager and to the local cache, depth
		/// first over subdevices. A SoapException is logged for that device, and the walk continues
		/// with its subdevices.
		/// </summary>
		private void UpdateSmFriendlyNames(RenvetecDevice renvetec, IDevice device)
		{
			try
			{
				using(renvetec.GetLock())
				{
					SystemManager.SetDeviceAttributeValue(device.UDN, "friendlyName", device.FriendlyName, true);
					_smAttributes.SetAttributeValue("friendlyName", device.UDN, device.FriendlyName);
					renvetec.HasChanges = true;
				}
			}
			catch(SoapException ex)
			{
				LogError(renvetec,
				              ex, 
				              "Error updating the friendly name on the System Manager.");
			}

			foreach(var subdevice in device.Devices)
				UpdateSmFriendlyNames(renvetec, subdevice);
		}

		/// <summary>
		/// Pushes the configuration XML to the device and marks it offline. Only SoapException is
		/// caught here.
		/// </summary>
		public void UpdateDranetiaConfig(UpdateArgs args)
		{
			if(!EnsureDeviceDescription(args.RenvetecDevice)) return;

			// Data must be a DranetiaConfig.
			var config = (DranetiaConfig) args.Data;

			try
			{
				RenvetecCommon.SetDranetiaConfiguration(args.RenvetecDevice.Device, config.GetXml());
				args.RenvetecDevice.IsOnline = false;
			}
			catch(SoapException ex)
			{
				LogError(args.RenvetecDevice, ex, "An error occurred while updating the dranetia configuration.");
			}
		}

		/// <summary>
		/// args.Data must be an object[] holding a string[] of local files and the remote path, and
		/// the transfer logs in as root. For a local file that exists, its name is appended to the
		/// remote path: a.bin sent to /tmp or to /tmp/ both become /tmp/a.bin. A name that is not
		/// an existing local file is passed to To with the remote path unchanged. A failed transfer
		/// is logged and the remaining files continue.
		/// </summary>
		public void ScpFilesTo(UpdateArgs args)
		{
			Scp scp = null;

			var arr = (object[]) args.Data;
			var files = (string[]) arr[0];
			var remote = (string) arr[1];
						
			try
			{
				scp = _ssh.CreateScp(args.RenvetecDevice.IPAddress, "root");

				if(scp.Connected)
				{
					string to;

					foreach(var file in files)
					{
						try
						{
							to = remote;
							if(File.Exists(file))
							{
								if(to.EndsWith("/"))
									to += Path.GetFileName(file);
								else
									to = to + "/" + Path.GetFileName(file);
							}
							scp.To(file, to, true);
						}
						catch(SshTransferException ex)
						{
							LogError(args.RenvetecDevice,
							              ex,
							              string.Format("An error occurred transfering file '{0}' to the device.", file));
						}
					}
				}
				else
					LogError(args.RenvetecDevice, "Unable to establish connection with the device.");
			}
			finally
			{
				if(scp != null && scp.Connected)
					scp.Dispose();
			}
		}

		/// <summary>
		/// Uses the same data shape as ScpFilesTo, but the string is the local folder. The shell
		/// created here is disposed once the copy finishes.
		/// </summary>
		public void ScpFilesFrom(UpdateArgs args)
		{
			SshShell shell = null;

			var arr = (object[]) args.Data;
			var files = (string[]) arr[0];
			var local = (string) arr[1];

			try
			{
				shell = CreateShell(args.RenvetecDevice);

				ScpFilesFrom(shell, args.RenvetecDevice, files, local);
			}
			finally
			{
				if(shell != null && shell.Connected)
					shell.Dispose();
			}
		}

		public void ScpFilesFrom(SshShell shell, RenvetecDevice device, string[] remoteFiles, string localPath)
		{
			Scp scp = null;

			try
			{
				if(shell.Connected)
				{
					var parentDirectory = string.Empty;
					localPath = localPath.TrimEnd('\\', '/');

					scp = _ssh.CreateScp(shell.Session);

					foreach(var file in remoteFiles)
					{
						// some of the devices don't properly handle file globbing in the scp.From
						// so we will handle this ourselves.
						var results = SSH.SendCommand(shell, string.Format("for FILE in {0}; do echo $FILE; done", file));
						// The shell loop prints one path per line. Splitting on any newline style
						// and dropping empty entries leaves the expanded names, and if nothing
						// remains the pattern itself is tried.
						var files = Regex.Split(results, "\r?\n|\r");
						files = files.RemoveNullOrEmpty();

						if(files.Length == 0) files = new[] {file};

						foreach(var f in files)
						{
							try
							{
								parentDirectory = localPath + Path.DirectorySeparatorChar + device.IPAddress;
								EnsureFolderExists(parentDirectory);
								scp.From(f, parentDirectory, true);
							}
							catch(SshTransferException ex)
							{
								OnUpdateInfo(new LogEntry(LogEntryType.Error, device,
								                                   string.Format(
									                                   "An error occurred transfering file '{0}' from the device. {1}",
									                                   f, ex)));
							}
						}
					}
				}
				else
					LogError(device, "Unable to establish connection with the device.");
			}
			finally
			{
				if(scp != null && scp.Connected)
					scp.Close(false);
			}
		}

		/// <summary>
		/// args must actually be an AttributeUpdateArgs, so StartUpdate with a device collection,
		/// which builds plain UpdateArgs, cannot drive this method. The local cache is cleared only
		/// when the System Manager reports the attribute deleted.
		/// </summary>
		public void RemoveAttribute(UpdateArgs args)
		{
			var updateArgs = (AttributeUpdateArgs) args;

			if(!EnsureSystemManager(args.RenvetecDevice))
				return;

			try
			{
				using(updateArgs.RenvetecDevice.GetLock())
				{
					if(!SystemManager.DeleteDeviceAttribute(updateArgs.Device.UDN, updateArgs.Name))
						return;

					_smAttributes.SetAttributeValue(updateArgs.Name, updateArgs.Device.UDN, null);
					updateArgs.RenvetecDevice.HasChanges = true;
				}
			}
			catch(SoapException ex)
			{
				LogError(updateArgs.RenvetecDevice,
				              ex,
				              "Error removing attribute from the System Manager.");
			}
		}

		/// <summary>
		/// Same cast rule as RemoveAttribute. The value is written to the System Manager first and
		/// mirrored into the local cache only if that call does not throw.
		/// </summary>
		public void SetAttribute(UpdateArgs args)
		{
			var updateArgs = (AttributeUpdateArgs) args;

			if(!EnsureSystemManager(args.RenvetecDevice))
				return;

			try
			{
				using(updateArgs.RenvetecDevice.GetLock())
				{
					SystemManager.SetDeviceAttributeValue(updateArgs.Device.UDN, updateArgs.Name, updateArgs.Value, true);

					_smAttributes.SetAttributeValue(updateArgs.Name, updateArgs.Device.UDN, updateArgs.Value);
					updateArgs.RenvetecDevice.HasChanges = true;
				}
			}
			catch(SoapException ex)
			{
				LogError(updateArgs.RenvetecDevice,
				              ex,
				              "Error updating attribute on the System Manager.");
			}
		}

		/// <summary>
		/// Shared wrapper for the camera toggles. It needs a loaded description, then logs either
		/// success or any exception as an error, instead of letting the exception fail the job.
		/// </summary>
		private void EnsureDeviceDescriptionAction(UpdateArgs args, Action action)
		{
			if(!EnsureDeviceDescription(args.RenvetecDevice)) return;

			try
			{
				action();
				LogInfo(args.RenvetecDevice, "The action completed successfully");
			}
			catch(Exception ex)
			{
				LogError(args.RenvetecDevice, "The action failed with error: " + ex);
			}
		}

		public void EnableCameraAudio(UpdateArgs args)
		{
			EnsureDeviceDescriptionAction(args, () => SetCameraConfigAttribute(args.RenvetecDevice, "audioEnable", true));
		}

		public void DisableCameraAudio(UpdateArgs args)
		{
			EnsureDeviceDescriptionAction(args, () => SetCameraConfigAttribute(args.RenvetecDevice, "audioEnable", false));
		}

		public void EnableMotionDetection(UpdateArgs args)
		{
			EnsureDeviceDescriptionAction(args, () => SetCameraConfigAttribute(args.RenvetecDevice, "motionDetectionEnable", true));
		}

		public void DisableMotionDetection(UpdateArgs args)
		{
			EnsureDeviceDescriptionAction(args, () => SetCameraConfigAttribute(args.RenvetecDevice, "motionDetectionEnable", false));
		}

		public void EnableTermination(UpdateArgs args)
		{
			EnsureDeviceDescriptionAction(args, () => SetCameraConfigAttribute(args.RenvetecDevice, "termination", true));
		}

		public void DisableTermination(UpdateArgs args)
		{
			EnsureDeviceDescriptionAction(args, () => SetCameraConfigAttribute(args.RenvetecDevice, "termination", false));
		}

		private void SetCameraConfigAttribute(RenvetecDevice device, string attribute, bool value)
		{
			SetCameraConfigAttribute(device, attribute, value ? "1" : "0");
		}

		/// <summary>
		/// Edits the configuration XML of every Camera subdevice by replacing the text inside the
		/// named element, e.g. &lt;audioEnable&gt;0&lt;/audioEnable&gt; becomes
		/// &lt;audioEnable&gt;1&lt;/audioEnable&gt;. The attribute name goes into the pattern
		/// unescaped, which works for the plain names used here. A configuration that lacks the
		/// element, or already holds the value, is not sent back.
		/// </summary>
		private void SetCameraConfigAttribute(RenvetecDevice device, string attribute, string value)
		{
			var devices = device.Device.GetDevices("urn:schemas-dranetia-com:device:Camera:1");

			if(devices.Count == 0)
			{
				LogInfo(device, "No cameras found on selected device.");
				return;
			}

			foreach(var dev in devices)
			{
				var config = RenvetecCommon.GetCameraConfiguration(dev);

				var new_config = Utilities.RegexReplace(config,
				                                             "<" + attribute + ">[^<]*</" + attribute + ">",
				                                             "<" + attribute + ">" + value + "</" + attribute + ">");

				if(config != new_config)
					RenvetecCommon.SetCameraConfiguration(dev, new_config);
			}
		}

		public void GetNvrAssocsAndNames(UpdateArgs args)
		{
			GetNvrAssocs(args);
			GetNvrNames(args);
		}

		/// <summary>
		/// Registers SYS_NvrAssoc for camera devices before fetching it, and logs an error when the
		/// fetch reports failure. args is not used.
		/// </summary>
		public void GetNvrAssocs(UpdateArgs args)
		{
			_smAttributes.RegisterAttribute("SYS_NvrAssoc", new[] {"urn:schemas-dranetia-com:device:Camera:1"});
			if(!_smAttributes.GetSmAttribute("SYS_NvrAssoc"))
				LogError(null,
				              "Unable to obtain NVR Association list from SM.");
		}

		/// <summary>
		/// Registers and fetches both NVR name attributes. Unlike GetNvrAssocs, the fetch results
		/// are not checked.
		/// </summary>
		public void GetNvrNames(UpdateArgs args)
		{
			_smAttributes.RegisterAttribute("SYS_UpnpFriendlyName",
				new[] {"urn:schemas-dranetia-com:device:NetworkVideoRecorder:1"});
			_smAttributes.RegisterAttribute("friendlyName",
				new[] {"urn:schemas-dranetia-com:device:NetworkVideoRecorder:1"});

			_smAttributes.GetSmAttribute("SYS_UpnpFriendlyName");
			_smAttributes.GetSmAttribute("friendlyName");
		}

		public void LogInfo(RenvetecDevice device, string info)
		{
			var entry = new LogEntry(LogEntryType.Success,
			                              device,
			                              info);

			OnUpdateInfo(entry);
		}

		public void LogError(RenvetecDevice device, string info)
		{
			var entry = new LogEntry(LogEntryType.Error,
			                              device,
			                              info);

			OnUpdateInfo(entry);
		}

		/// <summary>
		/// The message comes from GetFormattedException, using info and
		/// LogEntry.GetFriendlyErrorMessage for each exception.
		/// </summary>
		public void LogError(RenvetecDevice device, Exception ex, string info)
		{
			var error = ex.GetFormattedException(info, exception => LogEntry.GetFriendlyErrorMessage(exception, ""));

			var entry = new LogEntry(LogEntryType.Error, device,
			                              error);

			OnUpdateInfo(entry);
		}

		/// <summary>
		/// Checks only that SystemManager.Device is set. When it is not, this logs the error and
		/// callers return early without failing the job.
		/// </summary>
		public bool EnsureSystemManager(RenvetecDevice device)
		{
			if(SystemManager.Device == null)
			{
				LogError(device,
				              "A System Manager is required, but has not been found.");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Asks the device list to refresh once when the description is missing or has no services,
		/// then checks again. A false result is logged, and callers then do nothing for this
		/// device.
		/// </summary>
		public bool EnsureDeviceDescription(RenvetecDevice device)
		{
			if(device.Device == null || !device.Device.HasAnyServices())
				_deviceList.RefreshDevice(device);

			if(device.Device == null || !device.Device.HasAnyServices())
			{
				LogError(device, 
				              "Device description file has not been loaded yet. This may occur if a device was found in an SM search, but is not online.");
				
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns false, after logging, when the description has no SoftwareUpdate service.
		/// </summary>
		public bool EnsureSoftwareUpdate(RenvetecDevice device)
		{
			if(device.Device.GetService("urn:schemas-dranetia-com:service:SoftwareUpdate:1") == null)
			{
				LogError(device,
					"The device could not be updated because it does not have a software update service.");
				
				return false;
			}

			return true;
		}

		/// <summary>
		/// Called under _updateLock. IsUpdating is set before the run is queued, so a concurrent
		/// StartUpdate sees it and throws.
		/// </summary>
		private void StartUpdateInternal(UpdateMethod method)
		{
			IsUpdating = true;
			_updateMethod = method;

			_updateThread.AddJob(new ThreadStart(RunUpdateThread));
		}

		/// <summary>
		/// The run itself, executing on _updateThread: it queues one job per UpdateArgs calling
		/// _updateMethod, then waits for them all. For example, 25 args at 10 per second give a 100
		/// ms sleep after each job, about 2.5 s to queue them all. With 8 args, or with a limit of
		/// 0, all jobs are queued at once.
		/// </summary>
		private void RunUpdateThread()
		{
			var cancelled = false;

			try
			{
				var delay = 0;

				TotalUpdates = _updateArgs.Count;
				UpdatesComplete = 0;

				if(MaxUpdatesPerSecond > 0 && _updateArgs.Count > MaxUpdatesPerSecond)
					delay = 1000/MaxUpdatesPerSecond;

				OnUpdateStarted();

				if(delay > 0)
				{
					foreach(var o in _updateArgs)
					{
						var args = (UpdateArgs) o;

						_updateThreads.AddJob(Job.Create(_updateMethod, new object[] {args}));
						Thread.Sleep(delay);
					}
				}
				else
				{
					foreach(var o in _updateArgs)
					{
						var args = (UpdateArgs) o;

						_updateThreads.AddJob(Job.Create(_updateMethod, new object[] {args}));
					}
				}

				_updateThreads.WaitForJobs();
			}
			catch(ThreadInterruptedException)
			{
				// An interrupt during a sleep or the wait lands here. The jobs already queued are
				// cancelled and waited for before the run counts as cancelled.
				_updateThreads.CancelAll();
				_updateThreads.WaitForJobs();
				cancelled = true;
			}
			finally
			{
				// Cleared under the lock, so StartUpdate, AddUpdate and ClearUpdates see a
				// consistent idle state.
				lock(_updateLock)
				{
					IsUpdating = false;
					_updateArgs.Clear();
					_updateMethod = null;
				}
			}

			// Raised once the run is cleared away, so a handler may start the next update.
			if(cancelled)
				OnUpdateCancelled();
			else
				OnUpdateCompleted();
		}

		/// <summary>
		/// Opens an SSH shell to the device's IP address as root. Callers own the shell and dispose
		/// it.
		/// </summary>
		public SshShell CreateShell(RenvetecDevice device)
		{
			return _ssh.CreateShell(device.IPAddress, "root");
		}

		/// <summary>
		/// Returns the remote exit code; the script's output is discarded.
		/// </summary>
		public int RunScript(RenvetecDevice device, string script, bool logErrors = true)
		{
			var result = string.Empty;
			return RunScript(device, script, logErrors, ref result);
		}

		public int RunScript(RenvetecDevice device, string script, ref string result)
		{
			return RunScript(device, script, true, ref result);
		}

		/// <summary>
		/// Opens a shell for this one script and disposes it afterwards. The exit code starts at 0
		/// and is set by the shell overload.
		/// </summary>
		public int RunScript(RenvetecDevice device, string script, bool logErrors, ref string result)
		{
			SshShell shell = null;

			try
			{
				shell = CreateShell(device);

				var exitCode = 0;
				RunScript(device, shell, script, logErrors, ref result, ref exitCode);
				return exitCode;
			}
			finally
			{
				if(shell != null && shell.Connected)
					shell.Dispose();
			}
		}

		public void RunScript(RenvetecDevice device, SshShell shell, string script, ref string result, ref int exitCode)
		{
			RunScript(device, shell, script, true, ref result, ref exitCode);
		}

		/// <summary>
		/// Exports the device variables, writes the script to /Utilities_Script.sh, makes it
		/// executable and runs it, reading the exit code with echo $?. Every failure path leaves
		/// exitCode at 1: no connection, file not created, unparsable status, or connection lost
		/// after running. The finally block removes the script file while the shell is still
		/// connected.
		/// </summary>
		public void RunScript(RenvetecDevice device, SshShell shell, string script, bool logErrors, ref string result, ref int exitCode)
		{
			try
			{
				if(shell.Connected)
				{
					AddScriptVariables(shell, device);

					SSH.WriteFile(shell, "/Utilities_Script.sh", script);
					SSH.SendCommand(shell, "chmod +x /Utilities_Script.sh");

					if(!SSH.FileExists(shell, "/Utilities_Script.sh"))
					{
						LogError(device, "Unable to create script file on remote host. File system may be readonly or corruption may exist.");
						result = "Unable to create script file on remote host. File system may be readonly or corruption may exist.";
						exitCode = 1;
						return;
					}

					// Reset here so that text already in the caller's ref variable is not mixed
					// into this script's output.
					result = string.Empty;
					result += SSH.SendCommand(shell, "/Utilities_Script.sh");

					if(shell.Connected)
					{
						if(!Utilities.TryParse(SSH.SendCommand(shell, "echo $?"), ref exitCode))
							exitCode = 1;
					}
					else
					{
						result += "\r\nSSH connection lost before script success or failure could be determined.";
						exitCode = 1;
						return;
					}
				}
				else
				{
					exitCode = 1;
					result = "Unable to establish SSH connection with device. Please ensure that SSH is enabled via the web interface on the device.";
					if(logErrors) LogError(device, result);
					return;
				}
			}
			catch(IOException ex)
			{
				// When the IO error comes after some output was collected, that output and its
				// exit code are kept. Otherwise the error text becomes the result.
				if(string.IsNullOrEmpty(result))
				{
					result = "Error: " + ex.Message;
					exitCode = 1;
				}
			}
			finally
			{
				if(shell != null && shell.Connected)
					SSH.SendCommand(shell, "rm -f /Utilities_Script.sh");
			}
			// Empty output counts as failure: result becomes "No output from script." and exitCode
			// 1, even when the script exited with 0.
			if(!string.IsNullOrEmpty(result)) return;

			result = "No output from script.";
			exitCode = 1;
		}

		/// <summary>
		/// Each export is followed by Expect before the next line is written. REMOTE_EP lists the
		/// hosted device's endpoints one per line: for two endpoints A and B, ep builds as \nA\nB
		/// and Substring(1) drops the leading newline. With no endpoints, REMOTE_EP is not
		/// exported.
		/// </summary>
		private void AddScriptVariables(SshShell shell, RenvetecDevice device)
		{
			shell.WriteLine(string.Format("export MODEL_NAME=\"{0}\"", device.Model));
			shell.Expect();
			shell.WriteLine(string.Format("export UDN=\"{0}\"", device.UDN));
			shell.Expect();
			shell.WriteLine(string.Format("export IP_ADDRESS=\"{0}\"", device.IPAddress));
			shell.Expect();

			var ep = string.Empty;

			foreach(var endpoint in UpdateDevice.LocalIPEndPoints)
				ep = ep + "\n" + endpoint;

			if(ep.Length <= 0) return;

			shell.WriteLine(string.Format("export REMOTE_EP=\"{0}\"", ep.Substring(1)));
			shell.Expect();
		}

		/// <summary>
		/// Maps a file under DeviceDescsPath to the URL at which the hosted device serves it.
		/// </summary>
		private string GetRelativePath(string path)
		{
			return UpdateDevice.GetRelativeUrl(path);
		}

		private void EnsureFolderExists(string path)
		{
			if(!Directory.Exists(path))
				Directory.CreateDirectory(path);
		}

		#endregion
		#region Non-Public Properties

		#endregion
		#region Non-Public Fields

		/// <summary>
		/// Pending per-device args for the next run. They are only changed under _updateLock while
		/// no run is active, and cleared when a run ends.
		/// </summary>
		private readonly ArrayList _updateArgs;
		/// <summary>
		/// Guards IsUpdating, _updateArgs, _updateMethod and the progress counter, and serialises
		/// the raising of UpdateStarted, UpdateError, UpdateProgressChange and UpdateInfo.
		/// </summary>
		private readonly object _updateLock = new object();
		private UpdateMethod _updateMethod;
		private JobQueue _updateThread;
		private JobQueue _updateThreads;

		private SSH _ssh;
		private readonly IDeviceListBloated _deviceList;
		private readonly ISmAttributes _smAttributes;
		private readonly IConfig _config;

		private int _maxUpdatesPerSecond;
		private bool _updateRealFriendlyNames;

		#endregion
		#region Non-Public Methods

		/// <summary>
		/// Mirrors config changes into the fields without going back through the setters. Values
		/// are stored as longs, hence the long defaults and the int casts.
		/// </summary>
		private void OnConfigChanged(ConfigChangedEventArgs args)
		{
			switch(args.Key)
			{
				case "UpdateAgent.MaximumUpdates":
					_maxUpdatesPerSecond = (int)_config.Read(args.Key, (long)DefaultUpdatesPerSecond);
					break;
				case "UpdateAgent.UpdateThreads":
					_updateThreads.MaxConcurrentJobs = (int)_config.Read(args.Key, (long)DefaultUpdateThreads);
					break;
				case "UpdateAgent.UpdateRealFriendlyNames":
					_updateRealFriendlyNames = _config.Read(args.Key, false);
					break;
			}
		}

		/// <summary>
		/// Logs an exception that escaped RunUpdateThread itself. Failures of per-device jobs go
		/// through UpdateThreads_JobCompleted instead.
		/// </summary>
		private void OnUpdateThreadError(object sender, EventArgs eventArgs)
		{
			var job = (Job) sender;
			ErrorLog.WriteEntry(job.Exception);
		}

		/// <summary>
		/// Raises UpdateError and UpdateProgressChange under the lock, so the counter and the
		/// handlers see one job at a time. The error log is written after the lock is released.
		/// </summary>
		private void UpdateThreads_JobCompleted(object sender, EventArgs e)
		{
			var job = sender as Job;

			lock(_updateLock)
			{
				if(job.Exception != null)
					OnUpdateError(job);

				UpdatesComplete += 1;
				OnUpdateProgressChanged();
			}

			if(job.Exception != null)
				ErrorLog.WriteEntry(job.Exception);
		}
		
		/// <summary>
		/// Under the lock, marks the agent idle, disposes both queues and the hosted device, and
		/// ends SSH sessions. It then deletes the written description files outside the lock,
		/// ignoring any file or folder that cannot be read or deleted.
		/// </summary>
		public void Dispose()
		{
			lock(_updateLock)
			{
				IsUpdating = false;

				if(_updateThread != null)
				{
					_updateThread.Dispose();
					_updateThread = null;
				}
				if(_updateThreads != null)
				{
					_updateThreads.Dispose();
					_updateThreads = null;
				}

				_ssh.KillSessions();

				((IDisposable) UpdateDevice).Dispose();
			}

			try
			{
				var files = Directory.GetFiles(DeviceDescsPath);
				foreach(var file in files)
				{
					try
					{
						File.Delete(file);
					}
					catch
					{
					}
				}
			}
			catch {}

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs the same Dispose; a completed Dispose suppresses this finalizer.
		/// </summary>
		~UpdateAgent()
		{
			Dispose();
		}

		private void OnUpdateStarted()
		{
			lock(_updateLock)
				if(UpdateStarted != null)
					UpdateStarted(this, EventArgs.Empty);
		}

		private void OnUpdateProgressChanged()
		{
			if(UpdateProgressChange != null)
				UpdateProgressChange(this, EventArgs.Empty);
		}

		/// <summary>
		/// job.Arguments is the object[] built in RunUpdateThread, and its first element is the
		/// UpdateArgs.
		/// </summary>
		private void OnUpdateError(Job job)
		{
			if(UpdateError != null)
			{
				var device = (((object[]) job.Arguments)[0] as UpdateArgs).RenvetecDevice;
				var ex = job.Exception;
				UpdateError(this, new UpdateExceptionArgs(device, ex));
			}
		}

		private void OnUpdateCancelled()
		{
			if(UpdateCancelled != null)
				UpdateCancelled(this, EventArgs.Empty);
		}

		/// <summary>
		/// Takes _updateLock so that entries from parallel jobs reach UpdateInfo handlers one at a
		/// time.
		/// </summary>
		private void OnUpdateInfo(LogEntry e)
		{
			lock(_updateLock)
				if(UpdateInfo != null)
					UpdateInfo(this, new EventArgs<LogEntry>(e));
		}

		/// <summary>
		/// IsUpdating is cleared again under the lock. UpdateCompleted is raised outside the lock,
		/// as UpdateCancelled is.
		/// </summary>
		private void OnUpdateCompleted()
		{
			lock(_updateLock)
				IsUpdating = false;

			if(UpdateCompleted != null)
				UpdateCompleted(this, EventArgs.Empty);
		}

		#endregion
		#region Events

		public event EventHandler<UpdateExceptionArgs> UpdateError;
		public event EventHandler UpdateStarted;
		public event EventHandler UpdateProgressChange;
		public event EventHandler UpdateCompleted;
		public event EventHandler UpdateCancelled;
		public event EventHandler<EventArgs<LogEntry>> UpdateInfo;

		#endregion
	}
}
