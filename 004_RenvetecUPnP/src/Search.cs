/*
 * Runs SSDP discovery searches: each Search opens a UDP listener, joins the multicast group of
 * each distinct remote address, and sends every search type to every remote endpoint twice.
 * Started searches go into one static list, and a single shared collector thread polls that list
 * every 500 ms. The collector closes and completes each search whose IsComplete deadline has
 * passed. Received packets push that deadline out through LastResponse and are handed to
 * ReceiveCallback. SearchEx also queues the packets so callers can pull them in a blocking loop,
 * and FindDevices uses this to collect the root devices answering at one IP address.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Renvetec.UPnP {
    using Core;
    using Renvetec.Net;
    using Threading;

    public class Search {
        /// <summary>
        /// Started, not yet completed searches of every instance; guarded by its SyncRoot and
        /// drained by the collector thread.
        /// </summary>
        private static readonly ArrayList _searches = new ArrayList();
        public const int DefaultSmartSearchTimeout = 2000;
        /// <summary>
        /// The one collector for all searches; the collector clears it under the list lock when it
        /// exits, so a later StartThread creates a new one.
        /// </summary>
        private static Job _searchThread;
        private readonly ArrayList _remoteEndPoints;
        private readonly object _syncLock = new object();
        private int _receiveBuffer;
        private UdpListener _udp;

        /// <summary>
        /// Timeout and SmartTimeout are in milliseconds. Remote endpoints pass through
        /// AddRemoteEndPoint, so duplicates are dropped.
        /// </summary>
        public Search(int timeout = 20, string[] searchTypes = null, IPEndPoint localEndPoint = null, params IPEndPoint[] remoteEndPoints) {
            SearchTypes = new StringCollection();
            LocalEndPoint = localEndPoint ?? new IPEndPoint(IPAddress.Any, 0);
            // MinValue marks "not started" for IsStarted; for LastResponse it means no reply has
            // arrived yet.
            SearchStartTime = DateTime.MinValue;
            LastResponse = DateTime.MinValue;
            Timeout = timeout;
            SmartTimeout = DefaultSmartSearchTimeout;
            _remoteEndPoints = new ArrayList();
            if(remoteEndPoints != null) {
                foreach(var endPoint in remoteEndPoints)
                    AddRemoteEndPoint(endPoint);
            }
            if(searchTypes != null)
                SearchTypes.AddRange(searchTypes);
        }

        public void WaitForComplete() {
            // Woken by CloseClient's PulseAll. A search that only times out is closed by the
            // collector, so this may return up to about 500 ms after the deadline.
            lock(SyncLock)
                while(!IsComplete)
                    Monitor.Wait(SyncLock);
        }

        public void StartSearch() {
            // Throws when no remote endpoint was added, since there would be nothing to send to.
            ArgHelper.AssertGreaterThan(_remoteEndPoints.Count, "RemoteEndPoints", 0);
            try {
                lock(SyncLock) {
                    // A second call is a no-op. SearchStartTime is set only after the sends
                    // succeed, so a failed start can be retried.
                    if(IsStarted) //Already started
                        return;
                    CreateClient();
                    SendSearches();
                    SearchStartTime = DateTime.Now;
                }
            } catch(SocketException) {
                // Disposes the half-built listener so a socket failure does not leave it open
                // before the exception reaches the caller.
                CloseClient();
                throw;
            }
            lock(_searches.SyncRoot) {
                _searches.Add(this);
                // Called while holding the list lock, the same lock the collector takes before it
                // clears _searchThread and exits.
                StartThread();
            }
        }
        public void StartSearch(DataReceivedHandler receiveCallback) {
            ReceiveCallback = receiveCallback;
            StartSearch();
        }
        public void StopSearch() {
            bool listed;
            lock(_searches.SyncRoot) {
                // Complete fires here only if the collector has not already expired this search,
                // so handlers are not raised twice.
                listed = _searches.Contains(this);
                _searches.Remove(this);
            }
            CloseClient();
            if(listed)
                OnComplete();
        }

        protected void StartThread() {
            // Reuses the running collector. Only one thread serves all searches.
            if(_searchThread != null && !_searchThread.IsComplete)
                return;
            _searchThread = (Job)new ThreadStart(RunSearchCollector);
            _searchThread.Name = "UPnPSearchCollector";
            _searchThread.Start();
        }

        protected void CreateClient() {
            _udp = new UdpListener(LocalEndPoint) {
                ReceiveCallback = OnDataReceived
            };

            // Ttl, receive buffer and broadcast are best effort; a socket that rejects an option
            // is still used.
            try { _udp.Ttl = Ttl; }
            catch(SocketException) {}

            try { _udp.ReceiveBuffer = _receiveBuffer; }
            catch(SocketException) {}

            try { _udp.EnableBroadcast = true; }
            catch(SocketException) {}

            // Collects distinct addresses, so endpoints on one group with different ports join it
            // only once.
            var addresses = new ArrayList();
            foreach(var remoteEndPoint in _remoteEndPoints)
                if(!addresses.Contains(((IPEndPoint)remoteEndPoint).Address))
                    addresses.Add(((IPEndPoint)remoteEndPoint).Address);
            // Listening starts before the multicast joins. A failed join is ignored and the search
            // continues.
            _udp.StartListening();
            foreach(IPAddress address in addresses) {
                try { _udp.JoinMulticastGroup(address, Ttl); }
                catch(SocketException) {}
            }
        }
        protected void SendSearches() {
            var search = new SSDPSearchMessage();
            // Timeout is in milliseconds. For example, Timeout 5000 gives 5 seconds, so MX 0
            // becomes 5, MX 3 stays 3, and MX 10 is capped to 5.
            var timeoutSeconds = Timeout / 1000;
            var mx = MX;
            if(mx <= 0 || mx > timeoutSeconds)
                mx = timeoutSeconds;
            search.MX = mx.ToString();
            foreach(string searchType in SearchTypes) {
                foreach(IPEndPoint remoteEndPoint in _remoteEndPoints) {
                    // One message object is reused; only ST changes per search type before each
                    // packet is built.
                    search.ST = searchType;
                    var bytes = search.BuildPacket();
                    // We send it twice as UDP is unreliable
                    _udp.Send(bytes, remoteEndPoint);
                    _udp.Send(bytes, remoteEndPoint);
                }
            }
        }
        protected void CloseClient() {
            UdpListener udp = null;
            // The listener is detached under the lock, so IsComplete immediately reads true and
            // WaitForComplete waiters are pulsed. It is disposed outside the lock.
            lock(SyncLock) {
                udp = _udp;
                _udp = null;
                Monitor.PulseAll(SyncLock);
            }
            lock(_searches.SyncRoot)
                _searches.Remove(this);
            // Repeated calls are harmless, since later calls find _udp already null.
            if(udp != null)
                udp.Dispose();
        }

        private static void RunSearchCollector() {
            while(true) {
                try {
                    // Each call removes at most one search, so it loops until none are complete.
                    while(ExpireNextSearch()) {
                        //Tight loop expires things as quickly as possible
                    }
                    lock(_searches.SyncRoot) {
                        // When no searches remain the thread ends instead of polling forever.
                        if(_searches.Count == 0) {
                            _searchThread = null;
                            return;
                        }
                    }
                    // This sleep sets the granularity: a timed-out search may wait up to about
                    // half a second before it is closed.
                    Thread.Sleep(500);
                } catch(ThreadInterruptedException) {
                    return;
                }
            }
        }
        private static bool ExpireNextSearch() {
            Search search = null;
            lock(_searches.SyncRoot) {
                foreach(Search testSearch in _searches) {
                    if(!testSearch.IsComplete)
                        continue;
                    search = testSearch;
                    // Breaking right after Remove avoids continuing to enumerate a modified list.
                    _searches.Remove(testSearch);
                    break;
                }
            }
            // Close and Complete run after the list lock is released, so handlers can start or
            // stop other searches without blocking the collector.
            if(search != null) {
                search.CloseClient();
                search.OnComplete();
                return true;
            }
            return false;
        }

        #region Events

        public event EventHandler Complete;

        #endregion

        #region Search Helpers

        public void AddRemoteEndPoint(IPEndPoint endPoint) {
            if(!_remoteEndPoints.Contains(endPoint))
                _remoteEndPoints.Add(endPoint);
        }
        public void RemoveRemoteEndPoint(IPEndPoint endPoint) {
            _remoteEndPoints.Remove(endPoint);
        }
        public bool HasRemoteEndPoint(IPEndPoint endPoint) {
            return _remoteEndPoints.Contains(endPoint);
        }

        #endregion
        #region Event Firing

        protected virtual void OnDataReceived(object sender, UdpBuffer buffer) {
            lock(SyncLock)
                LastResponse = DateTime.Now;
            if(ReceiveCallback != null)
                ReceiveCallback(this, buffer);
        }
        protected virtual void OnComplete() {
            // Closing first means IsComplete is already true when Complete handlers run.
            CloseClient();
            if(Complete != null)
                Complete(this, EventArgs.Empty);
        }

        #endregion

        #region Properties
        public DataReceivedHandler ReceiveCallback { get; set; }
        public short Ttl { get; set; }
        public StringCollection SearchTypes { get; private set; }
        public IPEndPoint LocalEndPoint { get; private set; }
        public IPEndPoint RemoteEndPoint {
            // The first endpoint added; indexing an empty list throws.
            get { return (IPEndPoint)_remoteEndPoints[0]; }
        }
        public IPEndPoint[] RemoteEndPoints {
            get { return (IPEndPoint[])_remoteEndPoints.ToArray(typeof(IPEndPoint)); }
        }
        public int MX { get; set; }
        public int Timeout { get; set; }
        public int SmartTimeout { get; set; }
        public DateTime SearchStartTime { get; private set; }
        public DateTime LastResponse { get; private set; }
        protected object SyncLock {
            get { return _syncLock; }
        }
        public bool IsStarted {
            get { return SearchStartTime != DateTime.MinValue; }
        }
        public bool IsComplete {
            get {
                lock(SyncLock) {
                    if(!IsStarted)
                        return false;
                    // A closed listener means the search was stopped or expired, whatever the
                    // time.
                    if(_udp == null) //We stopped the search
                        return true;
                    // For example, Timeout 5000 and SmartTimeout 2000 with start at T and no
                    // reply: LastResponse+2000 is far earlier, so the deadline is T+7s. With a
                    // reply at T+6s the deadline becomes T+8s; with a reply at T+1s it stays T+7s.
                    var timeout = SearchStartTime.AddMilliseconds(Timeout);
                    if(SmartTimeout > 0) {
                        var lastResponseTimeout = LastResponse.AddMilliseconds(SmartTimeout);
                        if(lastResponseTimeout > timeout)
                            timeout = lastResponseTimeout;
                        else
                            timeout = timeout.AddMilliseconds(SmartTimeout);
                    }
                    return DateTime.Now > timeout;
                }
            }
        }
        public int ReceiveBuffer {
            get { return _receiveBuffer; }
            set {
                _receiveBuffer = value;
                // Applies to a live listener at once; otherwise CreateClient uses the stored
                // value.
                if(_udp != null)
                    _udp.ReceiveBuffer = value;
            }
        }

        #endregion
    }

    public class SearchEx : Search {
        /// <summary>
        /// Packets not yet taken by GetNextResult, in arrival order; its SyncRoot also serves as
        /// the wait and pulse object.
        /// </summary>
        private readonly ArrayList _results = new ArrayList();

        public SearchEx(int timeout, string[] searchTypes, IPEndPoint localEndPoint)
            : base(timeout, searchTypes, localEndPoint) {}

        public static IDevice[] FindDevices(IPAddress ip, int timeoutMs, short ttl,
            IUpnpFactory upnpFactory, params int[] ports) {
            ArgHelper.AssertGreaterThan(timeoutMs, "timeoutMs", 0);
            ArgHelper.AssertNotNull(ports, "ports");
            ArgHelper.AssertGreaterThan(ports.Length, "ports", 0);
            var devices = new ArrayList();
            // Searches only for root devices from an ephemeral local port; ttl is used for both
            // sends and multicast joins.
            var search = new SearchEx(timeoutMs, new[] { "upnp:rootdevice" }, new IPEndPoint(IPAddress.Any, 0)) { Ttl = ttl };
            foreach(int port in ports)
                search.AddRemoteEndPoint(new IPEndPoint(ip, port));
            try {
                search.StartSearch();
                var rootDevices = new Hashtable();
                while(true) {
                    var result = search.GetNextResult();
                    if(result == null)
                        break;
                    // Replies from hosts other than the requested IP are dropped.
                    if(!EndPointMatchesIP(ip, result.RemoteEndPoint))
                        continue;
                    var message = new HttpMessage();
                    message.Parse(result.Data);
                    if(!string.IsNullOrEmpty(message.Directive) && message.Directive.ToUpper() == "M-SEARCH")
                        continue; // a 'self' search that we sent, don't want to capture it as it could be a copy
                    var args = new SSDPResponseEventArgs(message);
                    // Several responses can advertise one Location; each description is fetched
                    // only once.
                    if(rootDevices.ContainsKey(args.Location))
                        continue;
                    // Fetched with the shared smart-timeout value as its own timeout.
                    var root = upnpFactory.FromDescription(new Uri(args.Location), DefaultSmartSearchTimeout, false);
                    if(root != null)
                        devices.Add(root.RootDevice);
                    // A null result is recorded too, so a Location that failed to load is not
                    // fetched again.
                    rootDevices.Add(args.Location, root);
                }
            } finally {
                // Stops the search even if parsing or fetching throws, releasing the socket and
                // removing it from the collector list.
                search.StopSearch();
            }
            return (IDevice[])devices.ToArray(typeof(IDevice));
        }
        private static bool EndPointMatchesIP(IPAddress ip, EndPoint remoteEndPoint) {
            return remoteEndPoint is IPEndPoint && Equals(((IPEndPoint)remoteEndPoint).Address, ip);
        }
        public UdpBuffer GetNextResult() {
            lock(_results.SyncRoot) {
                for(;;) {
                    // Queued packets are still returned after completion; null comes only once the
                    // queue is empty.
                    if(_results.Count > 0) {
                        var result = (UdpBuffer)_results[0];
                        _results.RemoveAt(0);
                        return result;
                    }
                    // Returns null without waiting if the search was never started, instead of
                    // blocking forever.
                    if(!IsStarted || IsComplete)
                        break;
                    // Woken by new data or by OnComplete; the loop then checks the queue and
                    // completion again.
                    Monitor.Wait(_results.SyncRoot);
                }
            }
            return null;
        }

        protected override void OnDataReceived(object sender, UdpBuffer buffer) {
            base.OnDataReceived(sender, buffer);
            lock(_results.SyncRoot) {
                _results.Add(buffer);
                Monitor.PulseAll(_results.SyncRoot);
            }
        }
        protected override void OnComplete() {
            base.OnComplete();
            lock(_results.SyncRoot)
                Monitor.PulseAll(_results.SyncRoot);
        }

        #region Properties
        public UdpBuffer[] Results {
            // A copy taken under the lock; items already removed by GetNextResult are not
            // included.
            get { lock(_results.SyncRoot) return (UdpBuffer[])Utilities.ToArray(_results, typeof(UdpBuffer)); }
        }
        #endregion
    }
}
