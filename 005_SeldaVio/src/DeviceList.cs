/*
 * Keeps a map from UDN to RenvetecDevice that is filled from four sources: control point events, a
 * second SSDP listener, queries to the SM server, and an optional XML cache file. Control point
 * add, online and update events all go to AddDeviceInternal, which creates or reuses the entry
 * under the table lock; TriggerDeviceEvents then raises Added, Online, Offline or Changed once the
 * lock is released. Offline events only mark a device offline and never remove it. When a device
 * holding the SM comes online, an SM search job starts: it lists the SM's online and offline
 * devices, builds their trees and queues one creation job per device. It also subscribes to the SM
 * registry, whose state deltas refresh devices. The singleton Instance is built by a nested
 * class's static constructor over the shared control point, factory and network.
 */
using Renvetec.Core;
using Renvetec.Gena;
using Renvetec.Net;
using Renvetec.Threading;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Text;
using System.Threading;

namespace SeldaVio
{
    /// <summary>
    /// Every read or change of _devices takes _devices.SyncRoot. Notifications are raised after
    /// that lock is released, with one exception: CreateRenvetecDevice is called while the lock is
    /// held.
    /// </summary>
    public class DeviceList : IDisposable, ISystemManagerEvents, INotificationHandler, IDeviceListBloated, ISystemManagerDeviceList, IDeviceCache, IEnumerable<RenvetecDevice>
    {
        /// <summary>
        /// The singleton works over the program's shared control point, factory and network.
        /// </summary>
        private DeviceList() : this(RenvetecCommon.ControlPoint, RenvetecCommon.Factory, RenvetecCommon.NetworkInfo)
        {
        }

        public DeviceList(ISmartControlPoint scp, IUpnpFactory factory, INetworkInfo networkInfo)
        {
            // Times the constructor; watch.Trace at the end records how long it took.
            Stopwatch watch = new Stopwatch();

            watch.Start();
            _fileLock = new object();
            _devices = new Hashtable();
            // _devicesSync wraps the same table. It is used only for the DeviceCount read; all
            // other access locks SyncRoot directly.
            _devicesSync = Hashtable.Synchronized(_devices);
            _factory = factory;
            // Used later by SubscribeToSmEvents to receive the SM registry's GENA events.
            _events = new EventSubscriber(networkInfo);

            _scp = scp;
            // Added, online and updated events share one handler. AddDeviceInternal works out from
            // the stored entry whether the device is new, changed, or has a changed online state.
            _scp.DeviceAdded += OnDeviceAdded;
            _scp.DeviceOnline += OnDeviceAdded;
            _scp.DeviceUpdated += OnDeviceAdded;
            // Offline does not remove the entry: OnDeviceRemoved sets e.RemoveDevice to false and
            // only marks roots offline.
            _scp.DeviceOffline += OnDeviceRemoved;
            _scp.SearchStarted += OnSearchStarted;
            // Both completion and stop clear IsUpnpSearching through the same handler.
            _scp.SearchComplete += OnSearchComplete;
            _scp.SearchStopped += OnSearchComplete;

            // The listener starts on a pool thread so that its socket setup does not hold up the
            // caller; a port that cannot be bound is logged.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // This listener feeds SmListener_SSDPResponse. It binds port 2901, which is
                    // also one of the two ports StartSearch searches on.
                    _smListener = new SSDP(networkInfo, 1, 2);
                    _smListener.MaxJobsQueued = 1000;
                    _smListener.SSDPResponse += SmListener_SSDPResponse;
                    _smListener.StartListening(2901);
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    ErrorLog.WriteEntry("Failed to listen for SSDP announcements.", e);
                }
            });

            // Once SM attributes first arrive, OnSmAttributesObtained calls Change on every listed
            // device so that they show the new values.
            SmAttributes.Instance.SmAttributesObtained += OnSmAttributesObtained;

            DisposeManager.RegisterInstance(this);

            watch.Trace("DeviceList ctor");
        }

        /// <summary>
        /// The cache is saved first, while the devices are still listed. Then the listener is
        /// disposed, any SM search job is cancelled, and the event subscriptions and attribute
        /// fetching are stopped.
        /// </summary>
        public void Dispose()
        {
            if (Enabled)
                SaveCache();
            // Set from a pool thread, so it may still be null here if the listener never started
            // or its port could not be bound.
            if (_smListener != null)
            {
                _smListener.Dispose();
                _smListener = null;
            }
            StopSmSearch();
            _events.Dispose();
            SmAttributes.Instance.StopGetSmAttributes();
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// A lazy iterator over a snapshot of Devices; a null predicate selects every device. An
        /// offline device that passes the predicate is refreshed synchronously while the caller
        /// iterates, which can mean loading its description. It is yielded only if that refresh
        /// brings it online.
        /// </summary>
        public IEnumerable<RenvetecDevice> GetOnlineRenvetecDevices(Predicate<RenvetecDevice> predicate = null)
        {
            if (predicate == null) predicate = delegate { return true; };

            foreach (RenvetecDevice device in Devices.Where(d => predicate(d)))
            {
                if (device.IsOnline)
                {
                    yield return device;
                }
                else
                {
                    RefreshDevice(device);
                    if (device.IsOnline)
                    {
                        yield return device;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the device from the list of devices, and adds the new UDN.  
        /// This can be an expensive operation given that it's directly related to the control devices and the gui.
        /// The gui instantiates the device as a tab and its encoder settings are tied directly to that instance of the renvetec device,
        /// thus when the UDN changes, the tabs need to proactively pick up the changes.
        /// </summary>
        /// <param name="device">The device to change UDNs.</param>
        /// <param name="udn">The new UDN.</param>
        public void UpdateUdn(RenvetecDevice device, string udn)
        {
            lock (_devices.SyncRoot)
            {
                // The old key must go before device.UDN changes, because Remove uses the UDN the
                // device still holds. If udn equals the old UDN, the entry is removed and then put
                // back unchanged.
                _devices.Remove(device.UDN);
                _devices[udn] = device;
                device.UDN = udn;
                // Only a device that already has its UPnP tree has anything to rename in the
                // control point.
                if (device.Device != null)
                    _scp.UpdateUdn(device.Device, udn);
            }
        }
        
        public void Clear()
        {
            // Events are unhooked before the table is emptied, so state changes on the dropped
            // devices no longer reach DeviceOnlineStateChanged.
            lock (_devices.SyncRoot)
            {
                foreach (RenvetecDevice device in _devices.Values)
                    UnregisterDeviceEvents(device);

                _devices.Clear();
            }
            // The control point is cleared outside the lock. OnCleared then raises a Cleared
            // notification that carries a null device.
            _scp.ClearDevices();
            OnCleared();
        }

        public void AddDevice(RenvetecDevice device)
        {
            AddDeviceInternal(device);
        }

        public void AddDevice(IDevice device)
        {
            // The device is listed here directly only when _scp.AddDevice returns false.
            if (!_scp.AddDevice(device))
                AddDeviceInternal(device);
        }

        public void RemoveDevice(RenvetecDevice device)
        {
            RemoveDeviceInternal(device);
        }
        
        [Obsolete]
        public void MakeDeviceOffline(RenvetecDevice device)
        {
            device.IsOnline = false;
        }

        [Obsolete]
        public void MakeDeviceOnline(RenvetecDevice device)
        {
            device.IsOnline = true;
        }

        public void MakeDevicesOffline(IPAddress address)
        {
            // Each IsOnline assignment goes through the device's own setter. When
            // OnlineStateChanged fires, DeviceOnlineStateChanged handles the notification.
            foreach(RenvetecDevice device in this.GetDevices(address))
                device.IsOnline = false;
        }

        public bool HasDevice(string udn)
        {
            lock (_devices.SyncRoot)
            {
                return HasDeviceInternal(udn);
            }
        }
        
        public RenvetecDevice GetDevice(string udn)
        {
            lock (_devices.SyncRoot)
            {
                // The Hashtable indexer returns null for a missing key, so an unknown UDN gives
                // null rather than an exception.
                return GetDeviceInternal(udn);
            }
        }
        
        public IEnumerable<DevicePair> GetDevicePairs()
        {
            // Deferred: each enumeration takes a fresh snapshot and flattens every device's child
            // devices. A device with three children gives three pairs, each pairing the same
            // RenvetecDevice with one child.
            var devicePairs = from renvetecDevice 
                                  in GetRenvetecDevices()
                              from device
                                  in renvetecDevice.Device.GetChildDevices()
                              select new DevicePair(renvetecDevice, device);

            return devicePairs;
        }

        public IEnumerable<DevicePair> GetDevicePairs(IDeviceFilter filter, string deviceType)
        {
            // Same flattening as above, but over devices passed by the filter and children of
            // deviceType only.
            var devicePairs = from renvetecDevice
                                  in GetRenvetecDevices(filter)
                              from device
                                  in renvetecDevice.Device.GetChildDevices(deviceType)
                              select new DevicePair(renvetecDevice, device);

            return devicePairs;
        }

        public IEnumerable<DevicePair> GetDevicePairs(string deviceType)
        {
            var devicePairs = from renvetecDevice
                                  in GetRenvetecDevices()
                              from device
                                  in renvetecDevice.Device.GetChildDevices(deviceType)
                              select new DevicePair(renvetecDevice, device);

            return devicePairs;
        }

        public IEnumerable<RenvetecDevice> GetRenvetecDevices()
        {
            // Returns the array copy from Devices, so callers can iterate while the table changes.
            return Devices;
        }

        public IEnumerable<RenvetecDevice> GetRenvetecDevices(IDeviceFilter filter)
        {
            return filter.FilterRenvetecDevices(Devices);
        }

        /// <summary>
        /// Get the devices that are of the type that was passed in.
        /// </summary>
        public ArrayList GetDevices(params Type[] types)
        {
            ArrayList list = new ArrayList();

            // A device matching two of the given types is added twice. An empty types array gives
            // an empty list.
            foreach (RenvetecDevice device in Devices)
                foreach (Type type in types)
                    if (type.IsInstanceOfType(device))
                        list.Add(device);

            return list;
        }

        public bool HasOfflineDevices()
        {
            foreach (RenvetecDevice d in Devices)
                if (!d.IsOnline)
                    return true;
            return false;
        }

        public void RefreshDevice(RenvetecDevice device)
        {
            // The device lock keeps Device and IsOnline from being changed by another refresh or
            // creation job midway.
            using (ChangeLock lck = device.GetLock())
            {
                // The control point's copy is tried first. Only if it has none and a description
                // URL is known is the description fetched over the network.
                IDevice upnpDevice = _scp.GetChildDevice(device.UDN);

                if (upnpDevice == null && !string.IsNullOrEmpty(device.DescriptionURL))
                {
                    upnpDevice = LoadDescription(device.DescriptionURL);
                }

                // The fetched or found tree may be rooted at another device, so it is narrowed to
                // the node whose UDN matches this device. No match means the device counts as
                // offline.
                if (upnpDevice != null)
                    upnpDevice = upnpDevice.GetDeviceByUDN(device.UDN);

                if (upnpDevice != null)
                {
                    device.Device = upnpDevice;
                    device.IsOnline = true;
                }
                else
                {
                    device.IsOnline = false;
                }

                // Attributes are requested whether the refresh succeeded or not.
                SmAttributes.Instance.GetSmAttributes(device);
            }
        }

        /// <summary>
        /// Job entry point; data must be an RenvetecDevice.
        /// </summary>
        private static void RefreshDevice(object data)
        {
            // Runs against the singleton Instance, not against any particular list.
            RenvetecDevice device = data as RenvetecDevice;
            ArgHelper.AssertNotNull(device, "data");
            Instance.RefreshDevice(device);
        }

        /// <summary>
        /// Null when the description cannot be loaded.
        /// </summary>
        private IDevice LoadDescription(string url)
        {
            Uri uri;
            // Relative or malformed URLs return null without any request. Otherwise the factory
            // fetches with Common.UpnpTimeout and passes _scp.LoadServiceInfo along for the
            // services.
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
                return null;
            var root = _factory.FromDescription(uri, Common.UpnpTimeout, _scp.LoadServiceInfo);
            return root == null ? null : root.RootDevice;
        }

        private static void RefreshDeviceByUdn(object data)
        {
            var udn = data as string;
            ArgHelper.AssertNotNullOrEmpty(udn, "data");
            // Only a device the control point already knows is handed back to _scp.AddDevice; an
            // unknown UDN does nothing.
            var upnpDevice = Instance._scp.GetChildDevice(udn);
            if (upnpDevice != null)
                Instance._scp.AddDevice(upnpDevice);
        }

        private void RemoveDeviceInternal(RenvetecDevice device)
        {
            RenvetecDevice renvetecDevice;
            lock (_devices.SyncRoot)
            {
                // The stored instance is looked up by UDN, so the entry is removed even when the
                // caller passes a different object with that UDN. An unknown UDN raises no
                // notifications.
                renvetecDevice = GetDeviceInternal(device.UDN);
                if (renvetecDevice == null)
                    return;

                UnregisterDeviceEvents(renvetecDevice);
                if (renvetecDevice.Device != null)
                    _scp.RemoveDevice(renvetecDevice.Device);
                _devices.Remove(renvetecDevice.UDN);
            }
            // Raised outside the lock with the caller's object: Offline first, then Removed.
            OnDeviceOffline(device);
            OnDeviceRemoved(device);
        }

        private void AddDeviceInternal(IDevice device)
        {
            var isNew = false;
            var wasOnline = false;
            // Every announcement is normalised to its root, so the list is keyed by root UDNs; a
            // child's event updates its root's entry.
            device = device.Root.RootDevice;
            var renvetecDevice = AddDeviceInternal(device, out isNew);
            if (renvetecDevice == null)
                return;

            // wasOnline is read before the new Device is attached, so TriggerDeviceEvents compares
            // the old state with the root's current one.
            wasOnline = renvetecDevice.IsOnline;
            renvetecDevice.Device = device;
            
            // IsOnline is assigned only when it differs from the root's state, so an unchanged
            // state is never set again.
            if (renvetecDevice.IsOnline != device.Root.IsOnline)
                renvetecDevice.IsOnline = device.Root.IsOnline;

            TriggerDeviceEvents(renvetecDevice, isNew, wasOnline);
        }

        private void AddDeviceInternal(RenvetecDevice device)
        {
            bool isNew = true;
            bool wasOnline = false;
            lock (_devices.SyncRoot)
            {
                // If the UDN is already listed, the stored instance is kept and the passed one is
                // discarded along with its online state. Only Changed, or Online or Offline, is
                // raised for the stored entry.
                var deviceInList = GetDeviceInternal(device.UDN);
                if (deviceInList == null)
                {
                    _devices[device.UDN] = device;
                    RegisterDeviceEvents(device);
                }
                else
                {
                    isNew = false;
                    wasOnline = deviceInList.IsOnline;
                    device = deviceInList;
                }
            }

            TriggerDeviceEvents(device, isNew, wasOnline);
        }

        private RenvetecDevice AddDeviceInternal(IDevice device, out bool isNew)
        {
            // A tree counts as a Renvetec device when the given device type appears anywhere in
            // it; otherwise a NonRenvetecDevice is listed.
            var isRenvetecDevice = (device.GetDevice("urn:schemas-dranetia-com:device:Dranetia:1") != null);
            return AddDeviceInternal(device, isRenvetecDevice, out isNew);
        }

        /// <summary>
        /// Lookup, creation and insertion happen under one lock, so concurrent adds of the same UDN
        /// produce a single entry. CreateRenvetecDevice is called while that lock is held. If it
        /// returns null, nothing is inserted and null is returned. A device listed as non-Renvetec
        /// from its announcement alone (its description could not be loaded) is removed and listed
        /// anew once a description shows it to be a Renvetec device.
        /// </summary>
        private RenvetecDevice AddDeviceInternal(IDevice device, bool isRenvetecDevice, out bool isNew)
        {
            RenvetecDevice renvetecDevice;
            NonRenvetecDevice replaced;
            lock (_devices.SyncRoot)
            {
                renvetecDevice = GetDeviceInternal(device.UDN);
                // Worked cases: no entry gives isNew true. A NonRenvetecDevice entry with
                // isRenvetecDevice true gives replaced set and isNew true. A RenvetecDevice entry,
                // or a NonRenvetecDevice with isRenvetecDevice false, gives isNew false and keeps
                // the entry.
                replaced = isRenvetecDevice ? renvetecDevice as NonRenvetecDevice : null;
                isNew = renvetecDevice == null || replaced != null;
                if (isNew)
                {
                    if (isRenvetecDevice)
                    {
                        if (CreateRenvetecDevice != null)
                            renvetecDevice = CreateRenvetecDevice(device);
                        else
                            renvetecDevice = new RenvetecDevice();
                    }
                    else
                    {
                        renvetecDevice = new NonRenvetecDevice();
                    }

                    // When the factory declines, nothing changes and any NonRenvetecDevice entry
                    // stays listed.
                    if (renvetecDevice == null)
                        return null;
                    
                    if (replaced != null)
                        UnregisterDeviceEvents(replaced);
                    renvetecDevice.UDN = device.UDN;
                    RegisterDeviceEvents(renvetecDevice);
                    _devices[device.UDN] = renvetecDevice;
                }
            }
            // Removed for the replaced entry is raised outside the lock, before the caller raises
            // Added for its successor.
            if (replaced != null)
                OnDeviceRemoved(replaced);
            return renvetecDevice;
        }

        private void TriggerDeviceEvents(RenvetecDevice device, bool isNew, bool wasOnline)
        {
            // Examples: a new offline device raises Added, then Offline. A known device that was
            // online and now is not raises Offline, then Changed. A known device whose state is
            // unchanged raises only Changed.
            if (isNew)
            {
                OnDeviceAdded(device);
                if (device.IsOnline)
                    OnDeviceOnline(device);
                else
                    OnDeviceOffline(device);
            }
            else
            {
                if (wasOnline != device.IsOnline)
                {
                    if (device.IsOnline)
                        OnDeviceOnline(device);
                    else
                        OnDeviceOffline(device);
                }
                OnDeviceChanged(device);
            }
        }

        private void RegisterDeviceEvents(RenvetecDevice device)
        {
            device.OnlineStateChanged += DeviceOnlineStateChanged;        
        }

        private void UnregisterDeviceEvents(RenvetecDevice device)
        {
            device.OnlineStateChanged -= DeviceOnlineStateChanged;
        }

        private void DeviceOnlineStateChanged(object sender, System.EventArgs e)
        {
            RenvetecDevice device = sender as RenvetecDevice;

            if (device == null)
                return;

            // A device with a UPnP tree reports the change to the control point. One without a
            // tree has no such path, so Online or Offline is raised here directly.
            if (device.Device != null)
                _scp.NotifyOnlineStatusChange(device.Device);
            else
            {
                if (device.IsOnline)
                    OnDeviceOnline(device);
                else
                    OnDeviceOffline(device);
            }
        }

        private RenvetecDevice GetDeviceInternal(string udn)
        {
            return (RenvetecDevice)_devices[udn];
        }

        private bool HasDeviceInternal(string udn)
        {
            return _devices.ContainsKey(udn);
        }

        private readonly Hashtable _devices;
        private readonly Hashtable _devicesSync;
        /// <summary>
        /// Serialises SaveCache and LoadCache so the file is never read while it is being written.
        /// </summary>
        private readonly object _fileLock;
        private readonly ISmartControlPoint _scp;
        private readonly IUpnpFactory _factory;
        private readonly EventSubscriber _events;
        private string _searchType;
        private SSDP _smListener;
        /// <summary>
        /// The running SM search job, guarded by _smSearchLock. It is null when no search has
        /// started or the last one was stopped.
        /// </summary>
        private Job _smSearchThread;
        private readonly object _smSearchLock = new object();
        /// <summary>
        /// On by default: SmGetDevices also lists the SM's offline devices unless this is cleared.
        /// </summary>
        private bool _searchOfflineDevices = true;
        
        public void StartSearch()
        {
            // Searches ports 1900 and 2901; the second is the port the SSDP listener binds.
            _scp.Search(new[] { 1900, 2901 });
        }

        public void StopSearch()
        {
            _scp.StopSearch(true);
        }

        public void StopSmSearch()
        {
            lock (_smSearchLock)
            {
                // The job is cancelled and forgotten, so the next SmGetDevicesAsync starts a new
                // one.
                if (_smSearchThread == null)
                    return;
                _smSearchThread.Cancel();
                _smSearchThread = null;
            }
        }

        public void SmGetDevicesAsync()
        {
            lock (_smSearchLock)
            {
                // At most one SM search runs at a time. A call made while one is running is
                // ignored, while a completed job is replaced.
                if (_smSearchThread != null && !_smSearchThread.IsComplete)
                    return;

                // Set before the job starts, so IsSearching is true as soon as this returns.
                IsSmSearching = true;
                _smSearchThread = (Job)new ThreadStart(this.SmGetDevices);
                _smSearchThread.Name = "SMSearchThread";
                _smSearchThread.Start();
            }
        }

        public static bool EnsureSmOnline()
        {
            return EnsureDeviceOnline(SeldaVio.SystemManager.Device);
        }

        public static bool EnsureDeviceOnline(IDevice device)
        {
            if (device == null)
                return false;

            // Worked cases: a root believed offline gets one check. A root believed online gets up
            // to three checks, stopping at the first success. A null device returns false at once.
            bool isOnline = device.Root.IsOnline;
            bool checkStatus = false;

            for (int i = 0; i < 3; i++)
            {
                checkStatus = device.CheckIfOnline();
                if ((checkStatus == true) || (isOnline == false))
                {
                    break;
                }
            }

            // Control point state is changed only when the check disagrees with the stored state.
            // For example, a root believed online that fails all three checks is made offline, and
            // false is returned.
            if (isOnline != checkStatus)
            {
                if (checkStatus)
                    RenvetecCommon.ControlPoint.MakeOnline(device);
                else
                    RenvetecCommon.ControlPoint.MakeOffline(device);
            }
            return checkStatus;
        }

        public void SmGetDevices()
        {
            try
            {
                // The started notification always has a matching complete from the finally block,
                // even when the SM cannot be reached.
                OnSmSearchStarted();
                if (!EnsureSmOnline())
                    return;

                using (Helper.Trace("SmSearch"))
                using (JobQueue queue = new JobQueue("SmSearchJobQueue", 60, false))
                {
                    // Online devices are queued first, then attribute fetching starts, then
                    // offline devices are queued. WaitForJobs blocks until every queued creation
                    // job has finished.
                    SmGetOnlineDevices(queue);
                    SmAttributes.Instance.StartGetSmAttributes();
                    ArrayList orphanedDevices = null;
                    if(SearchOfflineDevices)
                        orphanedDevices = SmGetOfflineDevices(queue);

                    queue.WaitForJobs();

                    // With SearchOfflineDevices off there are no orphans. The using blocks and the
                    // finally still run on this return.
                    if (orphanedDevices == null)
                        return;

                    // Each orphan record is {device, result}. Its parent was not in the SM
                    // results, so it is looked up among the control point's devices instead.
                    foreach (object[] data in orphanedDevices)
                    {
                        DeviceResult renvetecDeviceResult = data[1] as DeviceResult;
                        IDevice device = data[0] as IDevice;
                        var parent = this.GetChildDevice(renvetecDeviceResult.ParentUDN);
                        if (parent == null)
                            continue;

                        // The list is keyed by root UDN, so the parent's root decides which entry
                        // gets the child.
                        var renvetecDevice = GetDevice(parent.Root.RootDevice.UDN);

                        if (renvetecDevice == null)
                            continue;

                        using (ChangeLock change = renvetecDevice.GetLock())
                        {
                            // A child already attached, for example by an earlier search, is
                            // skipped so that it is never added twice.
                            if (parent.GetDeviceByUDN(device.UDN) != null)
                                continue;

                            renvetecDevice.HasChanges = true;
                            parent.AddDevice(device);
                        }
                    }
                }
            }
            catch (ThreadInterruptedException) //stopped
            {

            }
            catch (Exception e)
            {
                ErrorLog.WriteEntry(e);
                throw;
            }
            finally
            {
                OnSmSearchComplete();
            }
        }

        
        private ArrayList SmGetOfflineDevices(JobQueue queue)
        {
            ArrayList orphanedDevices;
            // Selects devices in the Offline, None or NotSynced states. CreateDevices turns the
            // results into trees, and each root gets one CreateFromDevice job.
            var query = DeviceQuery.CreateDeviceStateSearch(DeviceState.Offline, DeviceState.None, DeviceState.NotSynced);
            var results = SmGetDevices(query);
            ArrayList devices;
            CreateDevices(results, out devices, out orphanedDevices);

            foreach (var device in devices)
                queue.AddJob(Job.Create(new CreateDeviceMethod(CreateFromDevice), device));

            return orphanedDevices;
        }

        private void SmGetOnlineDevices(JobQueue queue)
        {
            // Selects only Basic devices that are both online and synced; each result gets one
            // CreateFromResult job.
            var query = DeviceQuery.CreateDeviceTypeSearch("urn:schemas-upnp-org:device:Basic:1");
            query.SetDeviceStates(DeviceState.Online, DeviceState.Synced);
            var results = SmGetDevices(query);
            foreach (var result in results)
                queue.AddJob(Job.Create(new CreateFromResultMethod(CreateFromResult), result));
        }

        private void CreateDevices(DeviceResults results, out ArrayList rootDevices, out ArrayList orphanedDevices)
        {
            IDictionary hash = new Hashtable();
            rootDevices = new ArrayList();
            orphanedDevices = new ArrayList();

            // The first pass keeps children, and roots that have no children yet, keyed by UDN.
            // Roots that arrive with children already attached go into neither output list.
            foreach (DeviceResult result in results)
            {
                IDevice device = CreateDevice(result);
                if (!device.IsRoot || device.DeviceCount == 0)
                {
                    hash[result.UDN] = new object[] {device, result};
                }
            }

            //build up the relationship between the devices
            foreach (object[] records in hash.Values)
            {
                IDevice device = (IDevice)records[0];

                // The second pass lists roots and attaches each child to a parent found in the
                // same results. A child whose parent is missing from them becomes an orphan, and
                // one with no ParentUDN is dropped.
                if (device.IsRoot)
                    rootDevices.Add(device);
                else
                {
                    DeviceResult result = (DeviceResult) records[1];
                    if (!string.IsNullOrEmpty(result.ParentUDN))
                    {
                        object[] parentData = (object[])hash[result.ParentUDN];
                        if (parentData != null)
                        {
                            IDevice parent = (IDevice)parentData[0];
                            parent.AddDevice(device);
                        }
                        else
                        {
                            //where's the master?
                            orphanedDevices.Add(records);
                        }
                    }
                }
            }
        }

        private IDevice CreateDevice(DeviceResult result)
        {
            IDevice device = null;
            // A description is loaded only for Basic devices not reported Offline; all others
            // become simple devices built from the result fields.
            if (result.DeviceType == "urn:schemas-upnp-org:device:Basic:1" && result.DeviceState != DeviceState.Offline)
            {
                //try to make it a real device up at the start, if we fail, just create a bogus device
                device = LoadDescription(result.DeviceDescUrl);
                // If the loaded tree's root has another UDN, that tree is listed as a device in
                // its own right, and this result falls back to a simple device.
                if (device != null && device.UDN != result.UDN)
                {
                    AddDevice(device);
                    device = null;
                }
            }
            return device ?? CreateSimpleDevice(result);
        }

        private IDevice CreateSimpleDevice(DeviceResult result)
        {
            IDevice device = _factory.NewDevice();
            // A device outside any description still needs a root to answer IsRoot; an empty one
            // makes it a child, which its parent's root replaces when it is attached.
            IRoot root = _factory.NewRoot();
            device.Root = root;
            // A Basic device becomes its own root, holds the description URL if that URL is
            // absolute, and is marked offline until something confirms it. Other types remain
            // children.
            if (result.DeviceType == "urn:schemas-upnp-org:device:Basic:1")
            {
                root.RootDevice = device;
                Uri url;
                if (Uri.TryCreate(result.DeviceDescUrl, UriKind.Absolute, out url))
                    root.DeviceDescriptionUrl = url;
                root.IsOnline = false;
            }
            device.DeviceType = result.DeviceType;
            device.UDN = result.UDN;
            device.FriendlyName = result.FriendlyName;
            device.ModelDescription = result.ModelDesc;
            device.ModelName = result.ModelName;
            device.ModelNumber = result.ModelNumber;
            return device;
        }

        /// <summary>
        /// Devices reported by the server are always created as RenvetecDevice, never
        /// NonRenvetecDevice. SmVerified and Device are set together under the device lock.
        /// </summary>
        private void CreateFromDevice(IDevice device)
        {
            bool isNew;
            var renvetecDevice = AddDeviceInternal(device, true, out isNew);

            if (renvetecDevice == null)
                return;

            // wasOnline is read before the device lock is taken and Device is replaced; the events
            // then compare it with the updated state.
            var wasOnline = renvetecDevice.IsOnline;
            using (var change = renvetecDevice.GetLock())
            {
                renvetecDevice.SmVerified = true;
                renvetecDevice.Device = device;
            }

            TriggerDeviceEvents(renvetecDevice, isNew, wasOnline);
            // After the list's events, the tree is handed to the control point as well.
            this._scp.AddDevice(renvetecDevice.Device);
        }

        private void CreateFromResult(DeviceResult result)
        {
            bool isNew;
            var device = CreateDevice(result);
            var renvetecDevice = AddDeviceInternal(device, true, out isNew);

            if (renvetecDevice == null)
                return;

            //if the device is alredy known, the online state may have changed after we've added it.
            var wasOnline = renvetecDevice.IsOnline;
            // The result's fields and the created device are applied by the RenvetecDevice itself.
            renvetecDevice.CreateFromResult(result, device);

            TriggerDeviceEvents(renvetecDevice, isNew, wasOnline);
            // Only a device that ended up with a tree is handed to the control point.
            if(renvetecDevice.Device != null)
                this._scp.AddDevice(renvetecDevice.Device);
        }

        private static DeviceResults SmGetDevices(DeviceQuery query)
        {
            try
            {
                // Exactly four attributes are requested so that every result carries description
                // URL, model name, friendly name and type. A SOAP failure is logged and returns an
                // empty result, so callers see no devices rather than an exception.
                query.ClearDeviceAttributes();
                query.AddDeviceAttribute("SYS_UpnpDevDescUrl");
                query.AddDeviceAttribute("SYS_UpnpModelName");
                query.AddDeviceAttribute("SYS_UpnpFriendlyName");
                query.AddDeviceAttribute("SYS_UpnpDeviceType");
                return SeldaVio.SystemManager.SmGetDevices(query);
            }
            catch (SoapException e)
            {
                ErrorLog.WriteEntry(e);
            }
            return new DeviceResults();
            
        }
        
        public delegate DeviceResults SMGetDevicesMethod(DeviceQuery query);
        public delegate RenvetecDevice CreateDeviceFromXmlMethod(string tagName);
        /// <summary>
        /// CreateDeviceMethod and CreateFromResultMethod are the typed targets that Job.Create
        /// wraps for the SM search queue.
        /// </summary>
        public delegate void CreateDeviceMethod(IDevice device);
        public delegate void CreateFromResultMethod(DeviceResult result);

        public delegate RenvetecDevice CreateRenvetecDeviceMethod(IDevice device);

        public bool SearchOfflineDevices
        {
            get { return _searchOfflineDevices; }
            set { _searchOfflineDevices = value; }
        }

        /// <summary>
        /// Singleton instance property
        /// </summary>
        public static DeviceList Instance
        {
            // The nested class's static constructor runs on the first read of Instance. It builds
            // the list and sets HasInstance, so HasInstance stays false until then and can be
            // checked without creating the list.
            get { return InstanceClass.Instance; }
        }
        
        /// <summary>
        /// Singleton instance class
        /// </summary>
        private class InstanceClass
        {
            #region Static Methods

            /// <summary>
            /// The singleton instance
            /// </summary>
            internal static readonly DeviceList Instance;
            
            static InstanceClass()
            {
                Instance = new DeviceList();
                HasInstance = true;
            }

            #endregion            
        }

        public static bool HasInstance { get; private set; }
                
        public RenvetecDevice[] Devices
        {
            get
            {
                // The copy is taken under the lock; callers iterate the array, not the live table.
                lock (_devices.SyncRoot)
                    return _devices.Values.Cast<RenvetecDevice>().ToArray();
            }
        }

        public int DeviceCount
        {
            // Read through the synchronized wrapper without taking SyncRoot.
            get { return _devicesSync.Count; }
        }

        public int DeviceOnlineCount
        {
            get
            {
                int count = 0;
                // Counts over a snapshot, so the value may already be stale when it is returned.
                foreach (RenvetecDevice device in Devices)
                    if (device.IsOnline)
                        count++;
                return count;
            }
        }

        public bool IsSearching
        {
            get
            {
                return IsUpnpSearching || IsSmSearching;
            }
        }

        public bool IsUpnpSearching { get; private set; }

        public bool IsSmSearching { get; private set; }

        public string SearchType
        {
            get
            {
                return _searchType;
            }
            set
            {
                _searchType = value;
                // Replaces the control point's search types with this single value.
                _scp.SearchTypes.Clear();
                _scp.SearchTypes.Add(value);
            }
        }

        public event EventHandler<RenvetecDeviceEventArgs> SMOnline;
        public event EventHandler<RenvetecDeviceEventArgs> SMOffline;
        [Obsolete("Use CollectionChanged instead")]
        public event EventHandler Cleared;

        [Obsolete("Use CollectionChanged instead")]
        public event EventHandler<RenvetecDeviceEventArgs> DeviceAdded;
        [Obsolete("Use CollectionChanged instead")]
        public event EventHandler<RenvetecDeviceEventArgs> DeviceOnline;
        [Obsolete("Use CollectionChanged instead")]
        public event EventHandler<RenvetecDeviceEventArgs> DeviceOffline;
        [Obsolete("Use CollectionChanged instead")]
        public event EventHandler<RenvetecDeviceEventArgs> DeviceChanged;
        [Obsolete("Use CollectionChanged instead")]
        public event EventHandler<RenvetecDeviceEventArgs> DeviceRemoved;
        /// <summary>
        /// Raised when device is added, online/offline or removed.
        /// </summary>
        public event EventHandler<DeviceListNotificationEventArgs> CollectionChanged;

        public IObservable<DeviceListNotificationEventArgs> Changed
        {
            get
            {
                // Each subscription adds its own handler to CollectionChanged, and that handler is
                // removed when the subscription is disposed.
                return Observable.FromEventPattern<DeviceListNotificationEventArgs>(h => CollectionChanged += h, h => CollectionChanged -= h)
                    .Select(e => e.EventArgs);
            }
        }

        public event EventHandler SearchStarted;
        public event EventHandler SearchComplete;

        public event EventHandler SmSearchStarted;
        public event EventHandler SmSearchComplete;

        public CreateDeviceFromXmlMethod XmlCreateDevice { get; set; }
        public CreateRenvetecDeviceMethod CreateRenvetecDevice { get; set; }

        public RenvetecDevice SystemManager
        {
            get
            {
                var device = SeldaVio.SystemManager.Device;
                // Maps the SM device to its list entry through the SM's root UDN. The result is
                // null when no SM is known or its root is not listed.
                if (device != null)
                    return GetDevice(device.Root.RootDevice.UDN);

                return null;
            }
        }

        void SmListener_SSDPResponse(object sender, SSDPResponseEventArgs e)
        {
            // Only Basic device announcements are handled. A UDN not yet listed is passed to the
            // control point by its location.
            if (e.Type != "urn:schemas-upnp-org:device:Basic:1")
                return;

            RenvetecDevice device = GetDevice(e.UDN);
            if (device == null)
            {
                _scp.AddDevice(e.Location);
            }
            else
            {
                // An announcement matching the stored state and URL is ignored. A byebye only
                // marks the device offline.
                if (device.IsOnline == e.IsAvailable && device.DescriptionURL == e.Location)
                    return;

                if (!e.IsAvailable)
                {
                    device.IsOnline = false;
                }
                else
                {
                    Uri location;
                    // For an alive device with a new location, the description is reloaded in the
                    // background. Its root goes to the control point only if the task completed
                    // with a result; failures are dropped.
                    if (Uri.TryCreate(e.Location, UriKind.Absolute, out location))
                        _factory.FromDescriptionAsync(location).ContinueWith(task =>
                        {
                            if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && task.Result != null)
                                _scp.AddDevice(task.Result.RootDevice);
                        });
                }
            }
        }

        void INotificationHandler.ProcessNotification(Notification notify)
        {
            // Only notifications carrying this state-delta property are handled. Deltas without a
            // UDN are skipped.
            var deltas = notify.GetProperty("A_ARG_TYPE_CDmUpnpStateDelta") as DmNotificationProperty;
            if (deltas == null)
                return;

            foreach(var delta in deltas.DeviceChanges)
            {
                if (string.IsNullOrEmpty(delta.Udn))
                    continue;

                var device = GetDevice(delta.Udn);

                if (delta.State != DeviceState.None)
                {
                    // The new state is recorded in SmAttributes even for a UDN that is not listed;
                    // a listed device also gets Change so that it shows the state.
                    SmAttributes.Instance.SetAttributeValue(SmDeviceStateAccessor.DefaultAttribute, delta.Udn, delta.State);
                    if (device != null)
                        device.Change();
                }

                if (!delta.HasAttributeChanges)
                    continue;

                // Attribute changes trigger a full refresh on a queued job, which keeps
                // description loading off the notification thread.
                if (device != null)
                    new Job(new WaitCallback(d => RefreshDevice((RenvetecDevice)d)), device).Queue();
            }
        }

        /// <summary>
        /// Fires when the system manager notification comes up
        /// </summary>
        /// <param name="device"></param>
        private void OnSMOnline(RenvetecDevice device)
        {
            // The SM search needs the SM: whichever search found it, what it lists is searched now.
            SmGetDevicesAsync();
            SmAttributes.Instance.StartGetSmAttributes();
            if (SMOnline != null)
                SMOnline(this, new RenvetecDeviceEventArgs(device));
        }

        /// <summary>
        /// The SM's registry events carry the state changes that ProcessNotification handles.
        /// </summary>
        private void SubscribeToSmEvents(RenvetecDevice device)
        {
            var registry = Common.GetService(device.Device, "urn:schemas-dranetia-com:service:DeviceRegistry:1");
            // The check avoids subscribing twice when a device comes online repeatedly. Listening
            // starts before the subscription so the first event can be received.
            if (registry == null || _events.HasSubscription(registry, OnSmEvent))
                return;
            _events.StartListening();
            _events.Subscribe(device, registry, OnSmEvent);
        }

        private void OnSmEvent(object sender, GenaMessage msg)
        {
            // The GENA body is parsed into a Notification tagged with its subscription, then
            // processed like any other notification.
            var notification = new Notification { Subscription = sender as GenaSubscription };
            notification.FromXml(msg.Body);
            ((INotificationHandler)this).ProcessNotification(notification);
        }

        /// <summary>
        /// Fires when the system manager notification disappears
        /// </summary>
        /// <param name="device"></param>
        private void OnSMOffline(RenvetecDevice device)
        {
            if (SMOffline != null)
                SMOffline(this, new RenvetecDeviceEventArgs(device));
        }
        
        /// <summary>
        /// Raised once for the first successfully retrieved set of system manager attributes from any device in the list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSmAttributesObtained(object sender, System.EventArgs e)
        {
            // Runs over a snapshot of the devices.
            foreach (RenvetecDevice device in this.Devices)
                device.Change();
        }

        private void OnError(object sender, UnhandledExceptionEventArgs e)
        {
            ErrorLog.WriteEntry((Exception)e.ExceptionObject);
        }

        /// <summary>
        /// Fires when system manager searching for devices begins
        /// </summary>
        private void OnSmSearchStarted()
        {
            IsSmSearching = true;
            if (SmSearchStarted != null)
                SmSearchStarted(this, System.EventArgs.Empty);
        }
        /// <summary>
        /// Fires when system manager searching for devices is complete
        /// </summary>
        private void OnSmSearchComplete()
        {
            // The flag is cleared under the same lock SmGetDevicesAsync uses, so the reset cannot
            // interleave with its check-and-start.
            lock (_smSearchLock)
            {
                IsSmSearching = false;
            }

            if (SmSearchComplete != null)
                SmSearchComplete(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Fires when device searching for devices begins
        /// </summary>
        private void OnSearchStarted(object sender, System.EventArgs e)
        {
            // Attribute fetching starts with a UPnP search too, not only with an SM search.
            SmAttributes.Instance.StartGetSmAttributes();
            IsUpnpSearching = true;
            if (SearchStarted != null)
                SearchStarted(this, e);
        }

        /// <summary>
        /// Fires when device searching for devices is complete
        /// </summary>
        private void OnSearchComplete(object sender, System.EventArgs e)
        {
            IsUpnpSearching = false;
            if (SearchComplete != null)
                SearchComplete(this, e);
        }

        /// <summary>
        /// Handle the scp's device added notifications.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDeviceAdded(object sender, DeviceEventArgs e)
        {
            OnRenvetecDeviceAdded(e.Device);
        }

        private void OnDeviceRemoved(object sender, DeviceRemoveEventArgs e)
        {
            // The handler sets RemoveDevice to false on the event args. Only root devices are
            // marked offline; nothing is removed from this list.
            e.RemoveDevice = false;
            if (e.Device.IsRoot)
            {
                OnRenvetecDeviceOffline(e.Device);
            }
        }

        private void OnRenvetecDeviceAdded(IDevice device)
        {
            AddDeviceInternal(device);
        }

        private void OnRenvetecDeviceOffline(IDevice device)
        {
            // A device that is not listed is ignored. For a listed one, the state is set and
            // Offline is then raised here directly.
            var renvetecDevice = GetDevice(device.UDN);
            if (renvetecDevice == null)
                return;

            renvetecDevice.IsOnline = false;
            OnDeviceOffline(renvetecDevice);
        }

        private void OnDeviceAdded(RenvetecDevice device)
        {
            OnCollectionChanged(device, DeviceListNotificationAction.Added);
            if (DeviceAdded != null)
                DeviceAdded(this, new RenvetecDeviceEventArgs(device));
        }

        private void OnCollectionChanged(RenvetecDevice device, DeviceListNotificationAction action)
        {
            var handler = CollectionChanged;
            if (handler != null)
                handler(this, new DeviceListNotificationEventArgs(device, action));
        }

        private void OnDeviceOnline(RenvetecDevice device)
        {
            try
            {
                // Devices without a tree only get the Online notifications from the finally block.
                if (device.Device == null)
                    return;

                var sm = SeldaVio.SystemManager.Device;
                // Adopting an SM is attempted only when none is known or the known one is offline.
                // If one is known, only a node with the same UDN is accepted. For example, a known
                // SM with UDN X whose tree has no X leaves everything unchanged.
                if (sm == null || !sm.Root.IsOnline)
                {
                    var sm5000 = device.Device.GetSM5000();

                    if (sm != null && sm5000 != null)
                    {
                        sm5000 = sm5000.GetDeviceByUDN(sm.UDN);
                    }

                    if (sm5000 != null)
                    {
                        DeviceRegistration.SetSystemManager(sm5000.Root.RootDevice);
                        OnSMOnline(device);
                    }
                }

                sm = SeldaVio.SystemManager.Device;
                // The registry subscription is set up for any device whose tree contains the
                // current SM.
                if (sm != null && device.Device.GetDeviceByUDN(sm.UDN) != null)
                    SubscribeToSmEvents(device);

                var locator = Configuration.Instance.SMLocator;
                // A locator that is already online is kept. Otherwise the device's tree is
                // searched for a locator, restricted to the configured locator's UDN when one is
                // set.
                if (locator != null && locator.Root.IsOnline) return;

                var _locator = device.Device.GetDevice("urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1");
                if (locator != null && _locator != null)
                {
                    _locator = _locator.GetDeviceByUDN(locator.UDN);
                }

                if(_locator == null) return;

                Configuration.Instance.SMLocator = _locator.Root.RootDevice;

                DeviceRegistration.SetLocator(_locator.Root.RootDevice);
                if (!DeviceRegistration.IsRegistered)
                    DeviceRegistration.SetLocator(_locator.Root.RootDevice);
            }
            finally
            {
                // The Online notifications are raised on every path, including early returns and
                // exceptions.
                OnCollectionChanged(device, DeviceListNotificationAction.Online);
                if (DeviceOnline != null)
                    DeviceOnline(this, new RenvetecDeviceEventArgs(device));
            }
         
        }

        /// <summary>
        /// SMOffline fires only when this device contains the GetSM5000 device and either no system
        /// manager is known or its root UDN matches. The finally raises the Offline notifications
        /// in every case.
        /// </summary>
        private void OnDeviceOffline(RenvetecDevice device)
        {
            
            try
            {
                if (device.Device == null)
                    return;

                var sm5000 = device.Device.GetSM5000();
                if (sm5000 == null)
                    return;

                IDevice sm = SeldaVio.SystemManager.Device;
                if (sm != null && sm.Root.RootDevice.UDN != sm5000.Root.RootDevice.UDN)
                    return;

                OnSMOffline(device);
            }
            finally
            {
                OnCollectionChanged(device, DeviceListNotificationAction.Offline);
                if (DeviceOffline != null)
                    DeviceOffline(this, new RenvetecDeviceEventArgs(device));
            }
        }

        private void OnDeviceChanged(RenvetecDevice device)
        {
            OnCollectionChanged(device, DeviceListNotificationAction.Changed);

            if (DeviceChanged != null)
                DeviceChanged(this, new RenvetecDeviceEventArgs(device));
        }

        private void OnDeviceRemoved(RenvetecDevice device)
        {
            // The device is told it is removed before any listener sees the Removed notification.
            device.Remove();
            OnCollectionChanged(device, DeviceListNotificationAction.Removed);

            if (DeviceRemoved != null)
                DeviceRemoved(this, new RenvetecDeviceEventArgs(device));
        }

        private void OnCleared()
        {
            // Cleared is the only notification with a null device.
            OnCollectionChanged(null, DeviceListNotificationAction.Cleared);

            if (Cleared != null)
                Cleared(this, System.EventArgs.Empty);
        }

        #region IDeviceCache Members

        private bool _cacheEnabled;

        /// <summary>
        /// Turning the cache on lists the devices saved at the last Dispose as their descriptions
        /// load; while on, Dispose saves the list.
        /// </summary>
        public bool Enabled
        {
            get { return _cacheEnabled; }
            set
            {
                // Setting the same value does nothing. Turning the cache off does not unlist
                // devices it loaded.
                if (_cacheEnabled == value)
                    return;
                _cacheEnabled = value;
                if (value)
                    LoadCache();
            }
        }

        /// <summary>
        /// Defaults to Devices.xml under Configuration.DeviceCachePath and can be changed before
        /// the cache is enabled.
        /// </summary>
        public string CacheFile { get; set; } = Path.Combine(Configuration.DeviceCachePath, "Devices.xml");

        public void SaveCache()
        {
            lock (_fileLock)
            {
                // The directory is created if needed. The writer replaces any existing file with
                // one devices element that holds each listed device's own XML.
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
                using (var writer = new System.Xml.XmlTextWriter(CacheFile, Encoding.UTF8))
                {
                    writer.WriteStartElement("devices");
                    foreach (var device in Devices)
                        device.WriteToXml(writer);
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// XmlCreateDevice may supply the device for an element; otherwise a cached device is made,
        /// which loads its description in the background. A damaged file is logged and left.
        /// </summary>
        private void LoadCache()
        {
            var devices = new List<RenvetecDevice>();
            lock (_fileLock)
            {
                if (!File.Exists(CacheFile))
                    return;
                try
                {
                    using (var reader = new System.Xml.XmlTextReader(CacheFile))
                    {
                        reader.MoveToContent();
                        // Each element is offered to XmlCreateDevice first. Elements that match
                        // neither it nor the RenvetecDevice name are skipped.
                        while (reader.Read())
                        {
                            if (reader.NodeType != System.Xml.XmlNodeType.Element)
                                continue;
                            var device = XmlCreateDevice != null ? XmlCreateDevice(reader.LocalName) : null;
                            if (device == null && reader.LocalName == "RenvetecDevice")
                                device = new CachedRenvetecDevice(this);
                            if (device == null)
                                continue;
                            device.ReadFromXml(reader);
                            devices.Add(device);
                        }
                    }
                }
                catch (System.Xml.XmlException e)
                {
                    ErrorLog.WriteEntry(e);
                }
            }

            // Devices are listed after the file lock is released. UDNs already listed are skipped;
            // cached devices load themselves, and others are added directly.
            foreach (var device in devices)
            {
                if (HasDevice(device.UDN))
                    continue;
                var cached = device as CachedRenvetecDevice;
                if (cached != null)
                    cached.Load();
                else
                    AddDevice(device);
            }
        }

        #endregion

        #region IEnumerable<RenvetecDevice> Members

        //copying a snapshot each time we're enumerating the list as the user can go off the rails and
        //change stuff while they're iterating.
        public IEnumerator<RenvetecDevice> GetEnumerator()
        {
            return GetRenvetecDevices().GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Forwards to the generic enumerator, so both enumerate the same snapshot.
            return GetEnumerator();
        }

        #endregion
    }
}
