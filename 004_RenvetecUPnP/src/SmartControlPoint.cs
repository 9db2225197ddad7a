using System;
using System.Net;
using System.Linq;
using System.Reactive;
using System.Collections;
using System.Collections.Specialized;
using System.Threading;
using Renvetec.Core;
using Renvetec.Net;
using Renvetec.Threading;

namespace Renvetec.UPnP
{
    /// <summary>
    /// The SmartControlPoint object is an advanced API for searching for UPnP
    /// devices and services.  This class hides the plumbing of dealing with
    /// the SSDP protocol.  This control point manages the devices in its own
    /// thread, allowing the application to receive events from the control point
    /// without having to manage it themselves.
    /// </summary>
    public class SmartControlPoint : ISmartControlPoint, IDisposable
    {
        /// <summary>
        /// Invoked when a device is found.
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceAdded;

        /// <summary>
        /// Invoked when a device is updated.
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceUpdated;

        /// <summary>
        /// Invoked when a device is found online..
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceOnline;

        /// <summary>
        /// Invoked when a device is determined to be offline
        /// </summary>
        public event EventHandler<DeviceRemoveEventArgs> DeviceOffline;

        /// <summary>
        /// Invoked when a device is removed from the device list.
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceRemoved;

        /// <summary>
        /// Invoked when a device search starts or restarts.
        /// </summary>
        public event EventHandler SearchStarted;

        /// <summary>
        /// Invoked when a device search completes.
        /// </summary>
        public event EventHandler SearchComplete;

        /// <summary>
        /// Invoked when a device search is stopped.
        /// </summary>
        public event EventHandler SearchStopped;

        /// <summary>
        /// Invoked when a polling sweep is started.
        /// </summary>
        public event EventHandler PollStarted;

        /// <summary>
        /// Invoked when a polling sweep is complete.
        /// </summary>
        public event EventHandler PollComplete;

        private readonly Hashtable _devices;
        private readonly Hashtable _devicesSync;
        private readonly StringCollection _searchTypes;
        private readonly object _pollLock = new object();

        private int _pollInterval;
        private Job _pollThread;
        private JobQueue _pollThreads;
        private int _pollRetries = 1;
        private int _searchTimeout;
        private SSDP _ssdp;
        private readonly IUpnpFactory _upnpFactory;

        /// <summary>
        /// True if this object has been disposed.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// If true, the control point will check each device for its services
        /// </summary>
        private bool _loadServiceInfo;

        #region Constructors

        /// <summary>
        /// Constructs a new instance of the SmartControlPoint object.
        /// </summary>
        /// <param name="upnpFactory">Factory object to create new UPnP object instances.</param>
        /// <param name="ssdpProvider">Factory resposnible for spawning SSDP instances.</param>
        public SmartControlPoint(IUpnpFactory upnpFactory, ISsdpProvider ssdpProvider)
        {
            _upnpFactory = upnpFactory;
            _devices = new Hashtable();
            // The synchronized wrapper shares the same table and SyncRoot, so locking on
            // _devices.SyncRoot also guards calls made through _devicesSync.
            _devicesSync = Hashtable.Synchronized(_devices);
            _searchTypes = new StringCollection
                               {
                                   "upnp:rootdevice"
                               };

            // The handlers are attached after the SSDP object exists. Responses can then reach
            // SSDPResponse once listening or searching starts.
            _ssdp = ssdpProvider.CreateSsdp(DefaultSearchThreads, DefaultSearchTtl);
            _searchTimeout = DefaultSearchTimeout;
            _loadServiceInfo = false;
            _ssdp.SSDPResponse += SSDPResponse;
            _ssdp.SearchComplete += SSDPSearchComplete;
            _pollThreads = new JobQueue("SmartControlPointPollThread", DefaultPollThreads, false);
            _pollInterval = DefaultPollInterval;

            // There seems to be a bug in the WebClient that is fed an
            // invalid IE9 proxy automatically, so create a new empty proxy
            // so the web client has nothing to carry around.
            WebRequest.DefaultWebProxy = new WebProxy();
        }

        #endregion

        #region Public Methods and Properties

        /// <summary>
        /// True if the object has been disposed
        /// </summary>
        public bool IsDisposed
        {
            get { return _isDisposed; }
            private set { _isDisposed = value; }
        }

        /// <summary>
        /// Run the clean-up code for this object.  Closes the socket
        /// and SSDP objects within.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed) return; // Prevent redundant dispose

            IsDisposed = true;
            _ssdp.Dispose();
            _ssdp = null;
            StopPolling();
            _pollThreads.Dispose();
            _pollThreads = null;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Update the given device with the given UDN, taking into account some quirky devices.
        /// (For instance servers whos service UDN's aren't shown until later
        /// </summary>
        /// <param name="device">Device to update</param>
        /// <param name="udn">Replacement UDN</param>
        public void UpdateUdn(IDevice device, string udn)
        {
            // Only root devices are keys in _devices. The old key must be removed before
            // device.UDN changes, or the entry under the old UDN is left behind.
            if (device == device.Root.RootDevice)
                lock (_devices.SyncRoot)
                {
                    _devices.Remove(device.UDN);
                    _devices[udn] = device;
                    device.UDN = udn;
                }
            else
                device.UDN = udn;
        }

        /// <summary>
        /// Adds the root of the given device to this control point, or replaces
        /// the device already stored under the same UDN.
        /// </summary>
        /// <param name="device">Device to add.</param>
        /// <returns>True if the device was not yet known to this control point.</returns>
        public bool AddDevice(IDevice device)
        {
            bool isNewDevice = true;
            IDevice found;

            // The list holds roots only, so a child passed in adds or replaces its whole root.
            // Each call raises two events: Added or Updated, then Online or Offline.
            device = device.Root.RootDevice;
            lock (_devices.SyncRoot)
            {
                found = GetRootDevice(device.UDN);
                if (found != null)
                {
                    isNewDevice = false;
                    _devices[device.UDN] = device;
                }
                else
                    _devices.Add(device.UDN, device);
            }

            // Events are raised after the lock is released, so handler work does not hold up other
            // threads using the device list.
            if (isNewDevice)
                OnDeviceAdded(device);
            else
                OnDeviceUpdated(device);

            if (device.Root.IsOnline)
                OnDeviceOnline(device);
            else
                OnDeviceOffline(device);

            return isNewDevice;
        }

        /// <summary>
        /// Pass a URL for a device description.
        /// </summary>
        /// <param name="url">URL of device description to add</param>
        public bool AddDevice(string url)
        {
            // The description is loaded with a 2000 ms timeout and without service info, whatever
            // LoadServiceInfo says. A malformed URL throws from the Uri constructor.
            IRoot root = _upnpFactory.FromDescription(new Uri(url), 2000, false);
            return root != null && AddDevice(root.RootDevice);
        }

        /// <summary>
        /// Remove a device from this control point.
        /// </summary>
        /// <param name="device">Device to remove (must be the root device)</param>
        public bool RemoveDevice(IDevice device)
        {
            IDevice found = null;

            device = device.Root.RootDevice;
            lock (_devices.SyncRoot)
            {
                found = GetRootDevice(device.UDN);
                if (found == null)
                    return false;
                _devices.Remove(found.UDN);
            }

            // The stored instance is passed to the event, not the argument.
            OnDeviceRemoved(found);
            return true;
        }

        /// <summary>
        /// This API is used to flag a device as offline (or online).  Use this API
        /// to update the control point when a device is no longer available.
        /// This command can update arbitrary devices.
        /// </summary>
        /// <param name="device">Device to mark as offline</param>
        public void NotifyOnlineStatusChange(IDevice device)
        {
            if (device.Root.IsOnline)
                OnDeviceOnline(device);
            else
                OnDeviceOffline(device);
        }

        /// <summary>
        /// This API is used to flag a device as offline.  Use this API
        /// to update the control point when a device is no longer available.
        /// </summary>
        /// <param name="device">Device to mark as offline</param>
        public void MakeOffline(IDevice device)
        {
            IDevice found;

            // Only root UDNs are looked up here, so a child's UDN finds nothing and raises no
            // event.
            lock (_devices.SyncRoot)
                found = GetRootDevice(device.UDN);

            if (found != null && found.Root.IsOnline)
                OnDeviceOffline(found);
        }

        /// <summary>
        /// This API is used to flag a device as online.  Use this API
        /// to update the control point when a device is back online again.
        /// </summary>
        /// <param name="device">Device to mark as online</param>
        public void MakeOnline(IDevice device)
        {
            IDevice found;

            lock (_devices.SyncRoot)
                found = GetRootDevice(device.UDN);

            if (found != null && !found.Root.IsOnline)
                OnDeviceOnline(found);
        }

        /// <summary>
        /// This call will ping this IP address with a UPnP alive message
        /// and wait for a response.
        /// </summary>
        /// <param name="device">Device to check</param>
        public bool EnsureDeviceOnline(IDevice device)
        {
            if (device == null)
                return false;

            bool wasOnline = device.Root.IsOnline;
            bool isAlive = false;

            // Try up to 3 times to ensure there isn't a routing issue or
            // other anomoly which cause a false offline.
            for (int i = 0; i < 3; i++)
            {
                // Only a device that was online gets all three tries. One that was offline needs
                // just one answer to come back.
                isAlive = device.CheckIfOnline();

                if (isAlive || !wasOnline)
                    break;
            }

            // Update all of its children if there was a change
            if (wasOnline != isAlive)
            {
                if (isAlive)
                    MakeOnline(device);
                else
                    MakeOffline(device);
            }

            return isAlive;
        }

        /// <summary>
        /// Update the given device within this control point.
        /// </summary>
        /// <param name="device">Device to update</param>
        public bool UpdateDevice(IDevice device)
        {
            IDevice found;

            lock (_devices.SyncRoot)
            {
                device = device.Root.RootDevice;
                found = GetRootDevice(device.UDN);
                // An unknown device is neither added nor reported; the caller gets false.
                if (found == null)
                    return false;
                _devices[device.UDN] = device;
            }

            OnDeviceUpdated(device);
            return true;
        }

        /// <summary>
        /// Remove all devices from this control point.
        /// </summary>
        public void ClearDevices()
        {
            // Devices are dropped without any DeviceRemoved events.
            _devicesSync.Clear();
        }

        /// <summary>
        /// Lookup the given device in the list of root devices for this control point.
        /// </summary>
        /// <param name="device">Device to search for</param>
        /// <returns>True if the device is found, false if not.</returns>
        public bool HasDevice(IDevice device)
        {
            ArgHelper.AssertNotNull(device, "device");
            // Only root UDNs are keys, so a child device gives false.
            return _devicesSync.ContainsKey(device.UDN);
        }

        /// <summary>
        /// Searches the current device's tree for the child device.
        /// </summary>
        /// <param name="deviceUdn">UDN of device to find.</param>
        /// <returns>Device with matching UDN if found, null if not.</returns>
        public IDevice GetChildDevice(string deviceUdn)
        {
            // The values are copied before searching, and the first root whose tree holds the UDN
            // wins.
            return Devices.Select(device => Common.GetDeviceByUDN(device, deviceUdn)).FirstOrDefault(found => found != null);
        }

        /// <summary>
        /// This command will connect the SmartControlPoint to listen on all ports.
        /// This is necessary for the control point to receive discovery messages
        /// and be able to find devices.
        /// </summary>
        /// <param name="port">Port to listen for SSDP messages on</param>
        public void StartListening(int port)
        {
            _ssdp.StartListening(port);
        }

        /// <summary>
        /// This command will search for specific devices based on the
        /// types in the SearchTypes collection.  This command will start
        /// an internal thread to manage this search.
        /// </summary>
        /// <param name="ports">Ports to broadcast discovery messages on</param>
        public void Search(int[] ports)
        {
            Search(ports, _searchTimeout);
        }

        /// <summary>
        /// This command will search for specific devices based on the
        /// types in the SearchTypes collection.  This command will start
        /// an internal thread to manage this search.
        /// </summary>
        /// <param name="ports">Ports to broadcast discovery messages on</param>
        /// <param name="timeout">Timeout to broadcast discovery messages</param>
        public void Search(int[] ports, int timeout)
        {
            ArgHelper.AssertGreaterThan(timeout, "timeout", 0);
            OnSearchStarted();

            // The search types are copied when the search starts, so later edits to SearchTypes
            // affect only the next search. SearchStarted is raised before anything is sent.
            _ssdp.Search((string[])Utilities.ToArray(_searchTypes, typeof(string)), timeout, ports);
        }

        /// <summary>
        /// This method stops any active Search operation.
        /// </summary>
        /// <param name="clearBuffer">True to clear the receive buffer of any unprocessed search results</param>
        public void StopSearch(bool clearBuffer)
        {
            // Nothing happens when no search is running, so SearchStopped is raised only for a
            // search that was actually stopped.
            if (_ssdp.SearchCount <= 0)
                return; // No search under way

            _ssdp.StopSearch();

            // Purge the result buffer so that it doesn't try to find more
            // devices as they search aborts.
            if (clearBuffer)
                _ssdp.ClearReceiveBuffer();

            OnSearchStopped();
        }

        /// <summary>
        /// Search for all UPnP devices with a wild card on a given IP address.
        /// Automatically wait one second for any results.
        /// </summary>
        /// <param name="ip">IP address to search</param>
        public IDevice[] FindDevices(IPAddress ip)
        {
            return FindDevices(ip, 1000);
        }

        /// <summary>
        /// Search for all UPnP devices with a wild card on a given IP address and
        /// wait a given milliseconds until timeout.
        /// </summary>
        /// <param name="ip">IP address to search</param>
        /// <param name="timeoutMs">Timeout in Milliseconds to wait.</param>
        /// <returns>List of devices found.</returns>
        public IDevice[] FindDevices(IPAddress ip, int timeoutMs)
        {
            return FindDevices(ip, timeoutMs, new[] { 1900, 2901 });
        }

        /// <summary>
        /// Search for all UPnP devices with a wild card on a given IP address and
        /// wait a given milliseconds until timeout.
        /// </summary>
        /// <param name="ip">IP address to search</param>
        /// <param name="timeoutMs">Timeout in Milliseconds to wait.</param>
        /// <param name="ports">List of ports to search on</param>
        /// <returns>List of devices found.</returns>
        public IDevice[] FindDevices(IPAddress ip, int timeoutMs, params int[] ports)
        {
            return SearchEx.FindDevices(ip, timeoutMs, SearchTtl, _upnpFactory, ports);
        }

        /// <summary>
        /// Search for a specific UPnP device type with a default timeout.
        /// The timeout will always return after 1000 ms.
        /// </summary>
        /// <param name="searchType">Device namespace to search for</param>
        /// <returns>The device, if found - null if not.</returns>
        public IDevice FindDevice(string searchType)
        {
            // Port 1900 is the standard SSDP port. A match must come within 1000 ms.
            return FindDevice(searchType, 1000, 1900, 2901);
        }

        /// <summary>
        /// Search for a specific UPnP device type with a given timeout.
        /// </summary>
        /// <param name="searchType">Device namespace to search for</param>
        /// <param name="timeoutMs">Timeout to wait for results in Milliseconds</param>
        /// <param name="ports">List of ports to open for search</param>
        /// <returns>The device, if found - null if not.</returns>
        public IDevice FindDevice(string searchType, int timeoutMs, params int[] ports)
        {
            ArgHelper.AssertGreaterThan(timeoutMs, "timeoutMs", 0);
            ArgHelper.AssertNotNull(ports, "ports");
            ArgHelper.AssertGreaterThan(ports.Length, "ports", 0);

            // The argument checks run even after dispose; only then is null returned.
            if (IsDisposed)
                return null;

            // The search binds to any local address on a port chosen by the system. Each port gets
            // a multicast target, plus a broadcast target when EnableBroadcastSearch is set.
            SearchEx search = new SearchEx(timeoutMs, new[] { searchType }, new IPEndPoint(IPAddress.Any, 0));
            search.Ttl = SearchTtl;

            foreach (var port in ports)
            {
                search.AddRemoteEndPoint(new IPEndPoint(Constants.UPnPAddress, port));
                if (EnableBroadcastSearch)
                    search.AddRemoteEndPoint(new IPEndPoint(IPAddress.Broadcast, port));
            }

            try
            {
                // The finally block stops the search whether a device is returned, the loop ends,
                // or parsing throws.
                search.StartSearch();
                Hashtable checkedLocations = new Hashtable();
                UdpBuffer buffer;
                for ( ; ; )
                {
                    buffer = search.GetNextResult();
                    // A null result ends the loop, and the method then returns null.
                    if (buffer == null)
                        break;

                    HttpMessage httpResponse = new HttpMessage();
                    httpResponse.Parse(buffer.Data);

                    // Discard search responses that are really just searches
                    if (!string.IsNullOrEmpty(httpResponse.Directive) &&
                        httpResponse.Directive.ToUpper() == "M-SEARCH")
                        continue;

                    // Filter out any responses that don't match our specific
                    // device type.  Because we wait out a timeout, we need to
                    // compensate by discarding unmatched packets.  This also
                    // can slow other device discovery packets!
                    SSDPResponseEventArgs eventArgs = new SSDPResponseEventArgs(httpResponse);
                    if (eventArgs.SearchType != searchType)
                        continue;

                    // Discard locations already checked.
                    if (checkedLocations.ContainsKey(eventArgs.Location))
                        continue;

                    IRoot root = _upnpFactory.FromDescription(new Uri(eventArgs.Location), 2000, false);
                    if (root != null)
                        return root.RootDevice;

                    // The Hashtable is used as a set; only the key matters.
                    checkedLocations.Add(eventArgs.Location, string.Empty);
                }
            }
            finally
            {
                search.StopSearch();
            }

            return null;
        }

        /// <summary>
        /// This command will start polling for the devices.  The interval between
        /// polling is specified with PollInterval and must be greater than zero.
        /// </summary>
        public void StartPolling()
        {
            ArgHelper.AssertGreaterThan(_pollInterval, "PollInterval", 0);
            lock (_pollLock)
            {
                // A finished job is replaced, but a running one is kept, so two poll threads never
                // run at once.
                if (_pollThread != null && !_pollThread.IsComplete)
                    return; // Already started

                _pollThread = (Job)new ThreadStart(RunPollThread);
                _pollThread.Start();
            }
        }

        /// <summary>
        /// Stop running poll.
        /// </summary>
        public void StopPolling()
        {
            lock (_pollLock)
                if (_pollThread != null && !_pollThread.IsComplete)
                {
                    // Queued device checks are cancelled as well. Nulling the field makes
                    // IsPolling report false.
                    _pollThread.Cancel();
                    _pollThreads.CancelAll();
                    _pollThread = null;
                }
        }

        /// <summary>
        /// Poll all devices currently in the control point to ensure they are all
        /// still there.
        /// </summary>
        public void Poll()
        {
            OnPollStarted();

            // Devices returns a snapshot, so devices added during a sweep are checked on the next
            // one. The foreach casts each entry to Device, so stored devices must be of that type.
            foreach (Device device in Devices)
                _pollThreads.AddJob(
                    Job.Create(
                        new DeviceOnlineCheck(CheckOnline),
                        device));

            // This blocks until every check has finished, so PollComplete follows the last device
            // check on this thread.
            _pollThreads.WaitForJobs();
            OnPollComplete();
        }

        #endregion

        private void CheckOnline(IDevice device)
        {
            bool wasOnline = device.Root.IsOnline;
            bool isAlive = wasOnline;

            // Handle network timeouts for device, this could throw
            // in theory a network timeout.  In this case we'll keep our current
            // device state tracking.
            for (int i = 0; i < PollRetries; i++)
            {
                isAlive = device.CheckIfOnline();

                // Retries are spent only on a device that was online, so one missed reply does not
                // take it offline. For example, with PollRetries 3, an online device must fail
                // three checks in a row; a device already offline gets one check.
                if (isAlive || !wasOnline)
                    break;
            }

            // Our device is still offline.  Search for another UDP
            // endpoint for this device - I see this occasionally
            // with the Windows Media Player Server.
            // 
            // To resolve this issue - find a new device to replace
            // this offline device.
            if (!isAlive && !wasOnline)
            {
                IDevice anotherDevice = FindDevice(device.UDN);
                if (anotherDevice != null)
                {
                    UpdateDevice(anotherDevice); // Update this with new endpoint
                    OnDeviceOnline(anotherDevice);
                }
            }
            else if (isAlive != wasOnline)
            {
                // This is a naked device, update only it and its children

                if (!isAlive)
                    OnDeviceOffline(device);
                else
                {
                    // A device coming back has its description reloaded. If the load returns null,
                    // IsOnline stays false, so the next sweep sees an offline-to-online change
                    // again and retries the load.
                    IRoot root = _upnpFactory.FromDescription(device.Root.DeviceDescriptionUrl, 2000, LoadServiceInfo);
                    if (root != null)
                    {
                        UpdateDevice(root.RootDevice);
                        OnDeviceOnline(root.RootDevice);
                    }
                }
            }
        }

        /// <summary>
        /// Callback for the poll thread.  It will poll the given interval and
        /// check all of the devices to make sure they are still online.
        /// </summary>
        private void RunPollThread()
        {
            for (; ; )
            {
                try
                {
                    // The sleep comes first, so the first sweep runs one interval after polling
                    // starts. Only ThreadInterruptedException ends the loop; any other exception
                    // from Poll leaves this method.
                    Thread.Sleep(_pollInterval);
                    Poll();
                }
                catch (ThreadInterruptedException)
                {
                    return;
                }
            }
        }

        // Device management stuff
        protected IDevice GetRootDevice(string udn)
        {
            return (IDevice)_devices[udn];
        }

        protected static IDevice GetParentDevice(IDevice device)
        {
            return device.ParentDevice;
        }

        protected IDevice GetDevice(string udn)
        {
            IDevice device;

            // Roots are scanned in full before any child, so a root whose UDN matches wins over a
            // deeper device with the same UDN.
            lock (_devices.SyncRoot)
            {
                // Start with our root devices
                foreach (object o in _devices.Values)
                {
                    device = (IDevice)o;
                    if (device.UDN == udn)
                        return device;
                }

                IDevice foundDevice;
                foreach (object o in _devices.Values)
                {
                    device = (IDevice)o;
                    foundDevice = FindDeviceRecursive(device, udn);
                    if (foundDevice != null)
                        return foundDevice;
                }
            }

            return null;
        }

        protected IService GetService(string parentUDN, string serviceType)
        {
            IDevice device = GetDevice(parentUDN);
            if (device != null)
            {
                Service service;
                foreach (IService s in device.Services)
                {
                    service = (Service)s;
                    if (service.ServiceType == serviceType)
                        return service;
                }
            }

            return null;
        }

        /// <summary>
        /// The search is depth-first and returns the first match. The start device itself is not
        /// compared.
        /// </summary>
        protected static IDevice FindDeviceRecursive(IDevice start, string udn)
        {
            IDevice device;
            foreach (IDevice d in start.Devices)
            {
                device = d;
                if (device.UDN == udn)
                    return device;
                IDevice found = FindDeviceRecursive(device, udn);
                if (found != null)
                    return found;
            }

            return null;
        }

        // SSDP event handlers
        protected virtual void SSDPResponse(object sender, SSDPResponseEventArgs e)
        {
            // Service announcements/search results are ignored in this layer
            if (e.IsService)
                return;

            // Add the root device since we have found it.
            if (_searchTypes.Contains(e.Type) ||
                !e.IsAvailable) // Always invoke offline event!
                OnDevice(e);
        }

        protected virtual void SSDPSearchComplete(object sender, EventArgs e)
        {
            if (SearchComplete != null)
                SearchComplete(this, e);
        }


        // Event invoker and event handling logic
        protected virtual void OnDevice(SSDPResponseEventArgs e)
        {
            // A byebye is applied to any device in the tree, roots and children alike, through
            // GetDevice.
            if (!e.IsAvailable)
            {
                IDevice device = GetDevice(e.UDN);
                if (device != null)
                    OnDeviceOffline(device);
                return;
            }

            // Create a new UPnPDevice with just the root
            Uri deviceDescriptionUrl = new Uri(e.Location);
            IRoot root = _upnpFactory.FromDescription(deviceDescriptionUrl, Renvetec.Net.Http.HttpRequestTimeout, LoadServiceInfo);

            // Creating the device description could have thrown an exception
            // but because we already know the device is there - mark it offline
            // and fake a device instance.
            if (root == null)
            {
                // When the description cannot be loaded, a placeholder root is stored under the
                // announced UDN and location. It takes the announced type, or Basic:1 if none was
                // given.
                root = _upnpFactory.NewRoot();
                root.RootDevice = _upnpFactory.NewDevice();
                root.DeviceDescriptionUrl = deviceDescriptionUrl; ;
                root.IsOnline = false;
                root.RootDevice.UDN = e.UDN;
                root.RootDevice.DeviceType = !string.IsNullOrEmpty(e.Type) ? e.Type : "urn:schemas-upnp-org:device:Basic:1";
                root.RootDevice.FriendlyName = "Unreachable Device - " + e.UDN;
            }
            if (!AddDevice(root.RootDevice))
                UpdateDevice(root.RootDevice);
        }

        protected virtual void OnDeviceAdded(IDevice device)
        {
            if (DeviceAdded != null)
                DeviceAdded(this, new DeviceEventArgs(device));
        }

        protected virtual void OnDeviceOnline(IDevice device)
        {
            // The state is set before the event is raised, so handlers already read the new
            // IsOnline value.
            device.Root.IsOnline = true;

            if (DeviceOnline != null)
                DeviceOnline(this, new DeviceEventArgs(device));
        }

        protected virtual void OnDeviceUpdated(IDevice device)
        {
            if (DeviceUpdated != null)
                DeviceUpdated(this, new DeviceEventArgs(device));
        }
        
        protected virtual void OnDeviceRemoved(IDevice device)
        {
            if (DeviceRemoved != null)
                DeviceRemoved(this, new DeviceEventArgs(device));
        }

        protected virtual void OnDeviceOffline(IDevice device)
        {
            // The state is set before the event is raised, so handlers already read IsOnline as
            // false.
            device.Root.IsOnline = false;

            // Offline
            DeviceRemoveEventArgs eventArgs = new DeviceRemoveEventArgs(device);
            if (DeviceOffline != null)
                DeviceOffline(this, eventArgs);
            // An offline handler can set RemoveDevice. RemoveDevice works on the root, so one
            // offline child can remove its whole root tree.
            if (eventArgs.RemoveDevice)
                RemoveDevice(device);
        }
        
        protected virtual void OnSearchStarted()
        {
            if (SearchStarted != null)
                SearchStarted(this, EventArgs.Empty);
        }

        protected virtual void OnSearchStopped()
        {
            if (SearchStopped != null)
                SearchStopped(this, EventArgs.Empty);
        }
        
        protected virtual void OnPollStarted()
        {
            if (PollStarted != null)
                PollStarted(this, EventArgs.Empty);
        }

        protected virtual void OnPollComplete()
        {
            if (PollComplete != null)
                PollComplete(this, EventArgs.Empty);
        }

        #region Const Fields and Properties

        public const int DefaultSearchThreads = 5;
        public const short DefaultSearchTtl = 10;
        public const int DefaultSearchTimeout = 10000;
        public const int DefaultPollThreads = 5;
        public const int DefaultPollInterval = 0;

        /// <summary>
        /// If true, the control point will check each device for its services
        /// </summary>
        public bool LoadServiceInfo
        {
            get { return _loadServiceInfo; }
            set { _loadServiceInfo = value; }
        }


        /// <summary>
        /// The number of threads to initialize to send out socket
        /// messages on.  Use the SearchPorts array to specify which
        /// ports to open these sockets on.
        /// </summary>
        public int SearchThreads
        {
            get
            {
                // SSDP object manages this for us
                return _ssdp.Threads;
            }
            set
            {
                // SSDP object manages this for us
                _ssdp.Threads = value;
            }
        }

        /// <summary>
        /// The socket TTL to use for messages sent with this object.
        /// </summary>
        public short SearchTtl
        {
            get
            {
                // SSDP object manages this for us
                return _ssdp.Ttl;
            }
            set
            {
                // SSDP object manages this for us
                _ssdp.Ttl = value;
            }
        }

        public bool EnableBroadcastSearch
        {
            get
            {
                return _ssdp.EnableBroadcastSearch;
            }
            set
            {
                _ssdp.EnableBroadcastSearch = value;
            }
        }

        /// <summary>
        /// The SSDP search timeout in MS.  Defaults to 10 seconds.
        /// </summary>
        public int SearchTimeout
        {
            get { return _searchTimeout; }
            set { _searchTimeout = value; }
        }

        /// <summary>
        /// The number of threads to initialize to send out polling messages in
        /// parallel.  If you have a lot of devices, this can help minimize the amount
        /// of time it takes to find all of your devices and see if they are running.
        /// </summary>
        public int PollThreads
        {
            get { return _pollThreads.MaxConcurrentJobs; }
            set { _pollThreads.MaxConcurrentJobs = value; }
        }

        /// <summary>
        /// The time in Milliseconds to wait between polling.  Polling sees
        /// if devices drop offline unexpectedly.  0, or less - pauses polling.
        /// Default setting is 0 (polling paused).
        /// </summary>
        public int PollInterval
        {
            get { return _pollInterval; }
            set
            {
                // The value is stored before StartPolling runs because StartPolling checks
                // _pollInterval. A running poll thread keeps sleeping on the old interval, so any
                // positive change restarts it.
                _pollInterval = value;

                // With zero or less, polling stops. The default of 0 means no polling until a
                // positive value is set.
                if (value <= 0)
                {
                    StopPolling();
                    return;
                }
                else if (IsPolling)
                    StopPolling();

                StartPolling();
            }
        }

        /// <summary>
        /// The maximum numbers of polls to attempt on a device that's not
        /// found on a network poll.  Defaults to 1
        /// </summary>
        public int PollRetries
        {
            get
            {
                return _pollRetries;
            }

            set
            {
                // At least one check per device is required, so the poll loop always runs at least
                // once.
                ArgHelper.AssertGreaterThan(value, "PollRetries", 0);
                _pollRetries = value;
            }
        }

        /// <summary>
        /// True if this control point is polling for online devices.
        /// </summary>
        public bool IsPolling
        {
            get
            {
                // This reports whether the field is set, not whether the job is still running.
                // Only StopPolling clears it.
                lock (_pollLock)
                    return _pollThread != null;
            }
        }

        /// <summary>
        /// The collection of search types.  This collection is a collection
        /// of AddDevice namespaces or types to search for.  Example:
        ///
        ///    -urn:schemas-upnp-org:device:MediaServer
        ///    -urn:schemas-upnp-org:device:MediaRenderer
        /// </summary>
        public StringCollection SearchTypes
        {
            // This is the live collection, so edits change at once which SSDP responses
            // SSDPResponse accepts.
            get { return _searchTypes; }
        }

        /// <summary>
        /// Returns a list of root devices in this control point.
        /// </summary>
        public IDevice[] Devices
        {
            get
            {
                // Send back our current list of devices
                lock (_devices.SyncRoot)
                    return _devices.Values.Cast<IDevice>().ToArray();
            }
        }
        #endregion
    }
}
