/*
 * Runs SSDP discovery over UDP. Listeners bound to local endpoints receive advertisements, while
 * Search objects send requests from every local address and receive the replies. Both kinds of
 * socket feed raw packets into OnDataReceived, which queues them on a JobQueue whose workers parse
 * each packet, drop M-SEARCH requests and repeated advertisements from the same location, and
 * raise SSDPResponse. Search completion goes through the same queue, and SearchComplete fires once
 * the last active search has finished. INetworkInfo address events rebind or close listeners as
 * interfaces change, and Dispose detaches those events, closes the sockets and disposes the queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Renvetec.Core;
using Renvetec.Net;
using Renvetec.Threading;

namespace Renvetec.UPnP
{
    public partial class SSDP : IDisposable
    {
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Caps the number of packets waiting in the job queue. OnDataReceived drops new packets
        /// once JobCount reaches this value, and a value of zero or less removes the cap.
        /// </summary>
        public int MaxJobsQueued
        {
            get
            {
                return _maxJobsQueued;
            }

            set
            {
                _maxJobsQueued = value;
            }
        }
        public short Ttl { get; set; }
        public bool EnableBroadcastSearch { get; set; }
        /// <summary>
        /// Maps directly to the job queue's concurrency limit, so it sets how many received packets
        /// are parsed in parallel.
        /// </summary>
        public int Threads
        {
            get
            {
                return _threads.MaxConcurrentJobs;
            }

            set
            {
                _threads.MaxConcurrentJobs = value;
            }
        }
        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while listeners are
        /// being added or removed.
        /// </summary>
        public IPEndPoint[] ListeningOn
        {
            get
            {
                lock (_listeners)
                {
                    var copy = new IPEndPoint[_listeners.Count];
                    _listeners.Keys.CopyTo(copy, 0);
                    return copy;
                }
            }
        }

        public int SearchCount
        {
            get { return _searches.Count; }
        }

        /// <summary>
        /// The stored value is used for listeners created later, and setting it also applies it to
        /// every listener already open.
        /// </summary>
        public int ListenerReceiveBuffer
        {
            get { return _listenerReceiveBuffer; }
            set
            {
                _listenerReceiveBuffer = value;
                lock (_listeners)
                    TryEach<UdpListener, SocketException>(_listeners.Values, listener => listener.ReceiveBuffer = value);
            }
        }
        /// <summary>
        /// The stored value is used for searches started later by AddSearch and is also applied to
        /// all active searches. In the loop, a SocketException from one search is ignored so the
        /// remaining searches are still updated.
        /// </summary>
        public int SearchReceiveBuffer
        {
            get { return _searchReceiveBuffer; }
            set
            {
                _searchReceiveBuffer = value;
                lock (_searches)
                {
                    TryEach<Search, SocketException>(_searches, s => s.ReceiveBuffer = value);
                    foreach (var s in _searches)
                        try
                        {
                            s.ReceiveBuffer = value;
                        }
                        catch (SocketException) { }
                }
            }
        }

        /// <summary>
        /// Maps each bound local endpoint to its listener; the key also serves as the duplicate
        /// check in AddListener.
        /// </summary>
        private readonly Dictionary<IPEndPoint, UdpListener> _listeners;
        /// <summary>
        /// Maps each Location value to the earliest time another advertisement from it will be
        /// accepted; read and written by AddAdvertisement.
        /// </summary>
        private readonly Hashtable _advertisements = new Hashtable();
        /// <summary>
        /// Maps a key (RemoveSearch passes the Search itself) to the list of UDN strings already
        /// recorded for it, through AddResponse and ClearResponses.
        /// </summary>
        private readonly Hashtable _responses;
        private readonly List<Search> _searches;
        /// <summary>
        /// A single worker queue shared by packet parsing and search-complete notifications.
        /// </summary>
        private readonly JobQueue _threads;
        private int _listenerReceiveBuffer, _searchReceiveBuffer;
        private readonly INetworkInfo _networkInfo;
        private int _maxJobsQueued = 10000;
        /// <summary>
        /// Ten seconds: repeated advertisements from the same Location inside this window are
        /// suppressed.
        /// </summary>
        public readonly TimeSpan MinAdvertisementInterval = TimeSpan.FromMilliseconds(10000);

        /// <summary>
        /// Defaults the multicast TTL to 4.
        /// </summary>
        public SSDP(INetworkInfo networkInfo, int receivingThreads) : this(networkInfo, 4, receivingThreads) { }
        public SSDP(INetworkInfo networkInfo, short ttl, int receivingThreads)
        {
            Ttl = ttl;
            _listeners = new Dictionary<IPEndPoint, UdpListener>();
            _searches = new List<Search>();
            _responses = new Hashtable();
            EnableBroadcastSearch = true;
            // Default socket receive buffers are 1 MiB for listeners and 2 MiB for searches.
            _listenerReceiveBuffer = 1048576;
            _searchReceiveBuffer = 2097152;
            _threads = new JobQueue("SSDPReceiverThread", receivingThreads, false);
            _networkInfo = networkInfo;
            // AddressRemoved is routed to OnNetworkInfoChanged, which closes the listeners bound
            // to the removed address.
            _networkInfo.AddressAdded += OnNetworkAddressAdded;
            _networkInfo.AddressRemoved += OnNetworkInfoChanged;
        }

        /// <summary>
        /// Repeat calls do nothing because of IsDisposed. The flag is set first so that
        /// OnDataReceived drops packets still arriving while sockets close. The job queue is
        /// disposed last, after listeners and searches have been stopped.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            _networkInfo.ReleaseEvents(this);
            StopListening();
            lock (_searches)
            {
                foreach (var s in _searches) s.StopSearch();
                _searches.Clear();
            }
            _threads.Dispose();
            GC.SuppressFinalize(this);
        }

        public event EventHandler SearchComplete;
        public event EventHandler<SSDPResponseEventArgs> SSDPResponse;
        public event EventHandler<AddressAddedArgs> NetworkAddressAdded;

        #region Listeners

        public void StartListening(System.Int32 port = 1900)
        {
            ArgHelper.AssertGreaterThan(port, "port", 0);
            // Binds to the wildcard IPv4 address on the given port, which is 1900 by default.
            StartListening(new IPEndPoint(IPAddress.Any, port));
        }
        public void StartListening(System.Net.IPEndPoint localEP)
        {
            if (localEP == null) throw new ArgumentNullException("localEP");
            AddListener(localEP);
        }
        /// <summary>
        /// Disposes and forgets every listener under one lock, then calls CancelAll on the job
        /// queue that holds the packets they queued.
        /// </summary>
        public void StopListening()
        {
            lock (_listeners)
            {
                TryEach<UdpListener, SocketException>(_listeners.Values.Where(udp => udp != null), udp => udp.Dispose());
                _listeners.Clear();
            }
            _threads.CancelAll();
        }

        public void StopListening(int port)
        {
            // Matching keys are collected into a list first, because removing entries while
            // enumerating the dictionary's keys would break the enumeration. RemoveListener then
            // takes the lock once per endpoint.
            var remove = new List<IPEndPoint>();
            lock (_listeners)
                remove.AddRange(_listeners.Keys.Where(ep => ep.Port == port));
            foreach (var ep in remove)
                RemoveListener(ep);
        }

        public void StopListening(IPAddress address)
        {
            // Uses the same collect-then-remove pattern, matching on address only, so every port
            // bound to that address is closed.
            var remove = new List<IPEndPoint>();
            lock (_listeners)
                remove.AddRange(_listeners.Keys.Where(ep => ep.Address.Equals(address)));
            foreach (var ep in remove)
                RemoveListener(ep);
        }

        public void StopListening(IPEndPoint localEP)
        {
            RemoveListener(localEP);
        }

        /// <summary>
        /// Each option is set in its own try block, so a SocketException on one option does not
        /// skip the rest. The TTL comes from Ttl, and the outgoing multicast interface comes from
        /// the listener's own bound address.
        /// </summary>
        protected virtual void ConfigureListener(UdpListener listener, IPAddress remoteIP)
        {
            try
            {
                listener.JoinMulticastGroup(remoteIP, Ttl);
            }
            catch (SocketException) { }
            try
            {
                listener.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                        BitConverter.ToInt32(listener.LocalEp.Address.GetAddressBytes(), 0));
            }
            catch (SocketException) { }
            try
            {
                listener.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, 1);
            }
            catch (SocketException) { }
            try
            {
                listener.ReceiveBuffer = _listenerReceiveBuffer;
            }
            catch (SocketException) { }
        }

        protected IEnumerable<IPEndPoint> GetListenersByAddress(IPAddress addr)
        {
            lock (_listeners)
                return _listeners.Keys.Where(ep => ep.Address.Equals(addr)).ToArray();
        }

        protected void AddListener(IPEndPoint localEP)
        {
            UdpListener udp;
            // The entry is reserved under the lock before the socket starts, so a second call for
            // the same endpoint returns early. StartListening itself runs outside the lock.
            lock (_listeners)
            {
                if (_listeners.ContainsKey(localEP)) return;
                udp = new UdpListener(localEP);
                _listeners.Add(localEP, udp);
            }
            udp.ReceiveCallback = OnDataReceived;
            try
            {
                udp.StartListening();
            }
            catch
            {
                // When starting fails, the entry is removed only if the map still holds this same
                // instance. The socket is then disposed and the original exception rethrown.
                UdpListener current;
                lock (_listeners)
                    if (_listeners.TryGetValue(localEP, out current) && current == udp) _listeners.Remove(localEP);
                try
                {
                    udp.Dispose();
                }
                catch (SocketException) { }
                throw;
            }
            // Multicast setup runs only after the socket has started listening, and it joins the
            // UPnP group address.
            ConfigureListener(udp, Constants.UPnPAddress);
        }

        /// <summary>
        /// An endpoint that is not in the map is a no-op, and the socket is disposed outside the
        /// lock.
        /// </summary>
        protected void RemoveListener(IPEndPoint ep)
        {
            UdpListener udp;
            lock (_listeners)
            {
                if (_listeners.ContainsKey(ep))
                {
                    udp = _listeners[ep];
                    _listeners.Remove(ep);
                }
                else return;
            }
            try
            {
                udp.Dispose();
            }
            catch (SocketException) { }
        }

        protected void RemoveListener(UdpListener udp)
        {
            lock (_listeners)
                _listeners.Remove(udp.LocalEp);
            try
            {
                udp.Dispose();
            }
            catch (SocketException) { }
        }

        #endregion

        #region Search

        /// <summary>
        /// Builds one Search per local address, bound to port 0 so the system picks the port. For
        /// each requested port it adds the targets that match that address's family: the UPnP
        /// multicast group, the site-local IPv6 group, and, when EnableBroadcastSearch is set, the
        /// broadcast or global address. If no ports are passed, the searches have no remote
        /// endpoints.
        /// </summary>
        public void Search(String[] targets, int timeout, params Int32[] ports)
        {
            var noListeners = true;
            ArgHelper.AssertNotNull(targets, "targets");
            // With no local addresses nothing can be sent, so completion is signalled at once.
            // Because the sender is this SSDP rather than a Search, SearchComplete fires without
            // checking SearchCount.
            if (_networkInfo.AddressCount == 0)
            {
                OnSearchComplete(this, EventArgs.Empty);
                return;
            }
            var exceptions = new List<Exception>();
            foreach (var addr in _networkInfo.AddressList)
            {
                var s = new Search(timeout, targets, new IPEndPoint(addr, 0),
                        new IPEndPoint[] { });
                foreach (var port in ports)
                {
                    if (addr.AddressFamily == Constants.UPnPAddress.AddressFamily)
                        s.AddRemoteEndPoint(new IPEndPoint(Constants.UPnPAddress, port));
                    if (addr.AddressFamily == Constants.IPv6SiteLocalAddress.AddressFamily)
                        s.AddRemoteEndPoint(new IPEndPoint(Constants.IPv6SiteLocalAddress, port));
                    if (EnableBroadcastSearch)
                    {
                        if (addr.AddressFamily == IPAddress.Broadcast.AddressFamily)
                            s.AddRemoteEndPoint(new IPEndPoint(IPAddress.Broadcast, port));
                        else if (addr.AddressFamily == Constants.IPv6GlobalAddress.AddressFamily)
                            s.AddRemoteEndPoint(new IPEndPoint(Constants.IPv6GlobalAddress, port));
                    }
                }
                try
                {
                    AddSearch(s);
                    noListeners = false;
                }
                catch (SocketException e)
                {
                    // AddSearch has already added the search to the list before StartSearch threw,
                    // so it is taken back out here.
                    RemoveSearch(s);
                    exceptions.Add(e);
                }
            }
            // Errors are raised only when every address failed. For example, with two addresses
            // and one SocketException, the call returns normally.
            if (noListeners && exceptions.Count > 0)
            {
                throw new AggregateException(exceptions);
            }
        }

        public void Search(Search s)
        {
            AddSearch(s);
        }

        public void SearchSync(Search s)
        {
            Search(s);
            // Blocks the caller until the search reports completion.
            s.WaitForComplete();
        }

        public void StopSearch(int port)
        {
            lock (_searches)
                StopSearchInternal(port);
        }

        public void StopSearch(params int[] ports)
        {
            lock (_searches)
                foreach (var port in ports)
                    StopSearchInternal(port);
        }

        public void StopSearch()
        {
            lock (_searches)
            {
                foreach (var s in _searches)
                {
                    s.StopSearch();
                }
                _searches.Clear();
            }
        }

        public void ClearReceiveBuffer()
        {
            _threads.CancelAll();
        }

        protected void AddSearch(Search s)
        {
            // Ttl and the buffer size are applied before StartSearch. Complete is hooked before
            // the search starts, so even a search that finishes immediately reaches
            // OnSearchComplete.
            lock (_searches)
            {
                _searches.Add(s);
                s.Ttl = Ttl;
                s.ReceiveBuffer = _searchReceiveBuffer;
                s.Complete += OnSearchComplete;
                s.StartSearch(OnDataReceived);
            }
        }

        /// <summary>
        /// Callers hold the _searches lock. Only the first search bound to that local port is
        /// affected, and it is removed and unhooked from Complete before StopSearch runs on it.
        /// </summary>
        protected void StopSearchInternal(int port)
        {
            var s = _searches.FirstOrDefault(s1 => s1.LocalEndPoint.Port == port);
            if (s == null) return;
            RemoveSearch(s);
            s.StopSearch();
        }

        protected void RemoveSearch(Search s)
        {
            lock (_searches)
            {
                s.Complete -= OnSearchComplete;
                _searches.Remove(s);
                // Also drops the response record stored with this search as its key.
                ClearResponses(s);
            }
        }
        #endregion

        /// <summary>
        /// For example, the first advertisement from a Location at t=0 stores t=10 s and returns
        /// true. A repeat at t=4 s returns false and leaves the stored time unchanged. One at t=12
        /// s returns true and stores t=22 s.
        /// </summary>
        protected bool AddAdvertisement(SSDPResponseEventArgs args)
        {
            bool ok;
            lock (_advertisements.SyncRoot)
            {
                ok = true;
                var now = DateTime.Now;
                var adv = _advertisements[args.Location];
                if (adv != null)
                {
                    var lastTime = (DateTime)adv;
                    if (now < lastTime) ok = false;
                }
                if (ok) _advertisements[args.Location] = now.Add(MinAdvertisementInterval);
                return ok;
            }
        }

        /// <summary>
        /// Returns true the first time a UDN is recorded under a key and false for a duplicate,
        /// creating the key's list on first use.
        /// </summary>
        protected bool AddResponse(object key, string udn)
        {
            lock (_responses.SyncRoot)
            {
                var entries = (ArrayList)_responses[key];
                if (entries == null)
                {
                    entries = new ArrayList();
                    _responses[key] = entries;
                }
                if (entries.Contains(udn)) return false;
                entries.Add(udn);
                return true;
            }
        }

        protected void ClearResponses(object key)
        {
            lock (_responses.SyncRoot)
                _responses.Remove(key);
        }

        /// <summary>
        /// Subscribed to AddressRemoved, so it closes every listener bound to the removed address.
        /// </summary>
        protected virtual void OnNetworkInfoChanged(object sender, AddressEventArgs e)
        {
            StopListening(e.IPAddress);
        }
        /// <summary>
        /// Listeners bound to the new address or to the IPv4 or IPv6 wildcard are closed and
        /// reopened. NetworkAddressAdded then lets handlers add ports to AddressAddedArgs, and a
        /// listener is started on the new address for each port; AddListener skips any endpoint
        /// that is already open.
        /// </summary>
        protected virtual void OnNetworkAddressAdded(object sender, AddressEventArgs e)
        {
            // restart listeners
            foreach (var ep in GetListenersByAddress(e.IPAddress))
            {
                var epCopy = ep;
                StopListening(epCopy);
                StartListening(epCopy);
            }
            foreach (var ep in GetListenersByAddress(IPAddress.Any))
            {
                var epCopy = ep;
                StopListening(epCopy);
                StartListening(epCopy);
            }
            foreach (var ep in GetListenersByAddress(IPAddress.IPv6Any))
            {
                var epCopy = ep;
                StopListening(epCopy);
                StartListening(epCopy);
            }
            var addrOrNone = new AddressAddedArgs(e.IPAddress);
            if (NetworkAddressAdded != null)
                NetworkAddressAdded(this, addrOrNone);
            foreach (var port in addrOrNone.Ports)
                StartListening(new IPEndPoint(addrOrNone.IPAddress, port));
        }
        protected virtual void OnSSDPResponse(SSDPResponseEventArgs e)
        {
            if (SSDPResponse != null)
                SSDPResponse(this, e);
        }
        /// <summary>
        /// Runs on the socket's receive path and only queues work. Packets are dropped after
        /// disposal or when the queue is full: with the default of 10000, a packet arriving while
        /// 10000 are already waiting is discarded.
        /// </summary>
        protected virtual void OnDataReceived(object sender, UdpBuffer e)
        {
            if (IsDisposed) return;
            if (MaxJobsQueued <= 0 || _threads.JobCount < MaxJobsQueued)
                _threads.AddJob(Job.Create(new DataReceivedHandler(OnDataReceivedAsync), sender, e));
        }
        /// <summary>
        /// Runs on a queue worker. Packets that Parse rejects with ArgumentException are dropped,
        /// and M-SEARCH requests are ignored regardless of case. Everything else is raised only
        /// when AddAdvertisement accepts its Location.
        /// </summary>
        protected virtual void OnDataReceivedAsync(object sender, UdpBuffer e)
        {
            HttpMessage msg = new HttpMessage();
            try
            {
                msg.Parse(e.Data, 0, e.Size);
            }
            catch (ArgumentException)
            {
                return;
            }
            if (!String.IsNullOrEmpty(msg.Directive) && msg.Directive.ToUpper() == "M-SEARCH") return;
            var ssdpArgs = new SSDPResponseEventArgs(msg);
            if (AddAdvertisement(ssdpArgs))
                OnSSDPResponse(ssdpArgs);
        }
        protected virtual void OnSearchComplete(object sender, EventArgs e)
        {
            // Moves completion handling onto the job queue's workers.
            _threads.AddJob(new Job(new EventHandler(OnSearchCompleteInternal), sender, e));
        }
        /// <summary>
        /// SearchComplete is raised only when the finishing search was the last one in the list.
        /// Senders that are not a Search, as from Search with no addresses, signal at once.
        /// </summary>
        protected virtual void OnSearchCompleteInternal(object sender, EventArgs e)
        {
            var signalDone = true;
            if (sender is Search)
            {
                lock (_searches)
                {
                    RemoveSearch((Search)sender);
                    signalDone = SearchCount == 0;
                }
            }
            if (!signalDone) return;
            if (SearchComplete != null) SearchComplete(this, e);
        }
    }
}
