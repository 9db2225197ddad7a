using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Renvetec.Core;
using Renvetec.Threading;

namespace Renvetec.Net
{
    /// <summary> Provides information about current computer's network information. </summary>
    /// <threadsafety instance="true" />
    public sealed class NetworkInfo : INetworkInfo, IDisposable
    {
        #region Non-Public Variables

        /// <summary> List of current IP addresses associated with this host-name. </summary>
        private readonly ArrayList _addressList;

        /// <summary> This computer's host-name. </summary>
        private string _hostName;

        /// <summary> Whether this instance has been disposed. </summary>
        private bool _disposed;

        /// <summary> Whether this instance has been started. </summary>
        private bool _isStarted;

        /// <summary> Amount of time to wait before checking host-info. </summary>
        private int _pollInterval;

        /// <summary> Thread instance used to poll the host status. </summary>
        private Job _pollThread;

        /// <summary> Object used for creating a lock on this instance. </summary>
        private readonly object _threadLock = new object();

        #endregion Non-Public Variables

        #region Create / Destroy

        /// <summary>
        /// The first update runs synchronously, so the address list and host name are filled before
        /// anyone can subscribe, and no events are raised from the constructor.
        /// </summary>
        public NetworkInfo()
        {
            _disposed = false;
            _isStarted = false;
            // Poll interval in milliseconds, three seconds between checks.
            _pollInterval = 3000;
            _hostName = String.Empty;
            _addressList = new ArrayList();

            // initialize info
            UpdateNetworkInfo();
        }

        public void ReleaseAllEvents()
        {
            // remove address handlers

            if (_addressAdded != null)
            {
                // GetInvocationList returns a snapshot array, so removing handlers while iterating
                // it is allowed. Going through the public event also runs EnsureStopped.
                foreach (AddressEventHandler handler in _addressAdded.GetInvocationList())
                {
                    AddressAdded -= handler;
                }
            }

            if (_addressRemoved != null)
            {
                foreach (AddressEventHandler handler in _addressRemoved.GetInvocationList())
                {
                    AddressRemoved -= handler;
                }
            }

            if (_hostChanged != null)
            {
                foreach (EventHandler handler in _hostChanged.GetInvocationList())
                {
                    HostNameChanged -= handler;
                }
            }

            // force stop
            StopPolling();
        }

        public void ReleaseEvents(Object target)
        {
            // remove address handlers

            if (_addressAdded != null)
            {
                // Object.Equals matches by the handler's target instance; static handlers have a
                // null target, so passing null removes those.
                foreach (AddressEventHandler handler in _addressAdded.GetInvocationList())
                    if (Object.Equals(target, handler.Target))
                        AddressAdded -= handler;
            }

            if (_addressRemoved != null)
            {
                foreach (AddressEventHandler handler in _addressRemoved.GetInvocationList())
                    if (Object.Equals(target, handler.Target))
                        AddressRemoved -= handler;
            }

            if (_hostChanged != null)
            {
                foreach (EventHandler handler in _hostChanged.GetInvocationList())
                    if (Object.Equals(target, handler.Target))
                        HostNameChanged -= handler;
            }
        }

        /// <summary> Finds a free port by trying to bind random ports from the given range. </summary>
        /// <param name="ip">        IP Address to use for testing ports. </param>
        /// <param name="minPort">Minimum port number to check. </param>
        /// <param name="maxPort">Maximum port number to check. </param>
        /// <returns> Returns a free socket from the given range, or -1 if none exist </returns>
        public static int GetFreePort(IPAddress ip, int minPort, int maxPort)
        {
            ArgHelper.AssertNotNull(ip, "ip");
            // The attempt budget is twice the width of the range, e.g. 5000..5010 gives 20 random
            // tries. When maxPort is not greater than minPort the budget is zero or negative, so
            // the loop never runs and -1 is returned.
            var maxAttempts = 2 * (maxPort - minPort);
            var rand = new Random();
            var endPoint = new IPEndPoint(ip, 0);

            // One socket is created for all attempts and bound at most once on success.
            using (var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
            {
                for (int i = 0; i < maxAttempts; i++)
                {
                    try
                    {
                        // Random.Next treats the upper bound as exclusive, so maxPort itself is
                        // never picked. Random picks can repeat, which is why the budget is larger
                        // than the range.
                        endPoint.Port = rand.Next(minPort, maxPort);
                        socket.Bind(endPoint);
                        // The socket is disposed when the using block exits, so the port is
                        // released again and the caller gets only the number.
                        return endPoint.Port; // if no exception happens then port is free
                    }
                    catch (SocketException)
                    {
                        // try again with different port
                    }
                }

                return -1; // unable to find a port
            }
        }

        #endregion Create / Destroy

        #region Non-Public Methods

        /// <summary> Ensures that this instance has been started. </summary>
        private void EnsureStarted()
        {
            StartPolling();
        }

        /// <summary> Ensures the this instance is stopped. </summary>
        private void EnsureStopped()
        {
            // stop thread if no more event listeners
            if(!HasReferences)
                StopPolling();
        }

        /// <summary> Starts the polling thread. </summary>
        private void StartPolling()
        {
            // The lock keeps start and stop from racing, so at most one poll thread exists per
            // instance.
            lock (_threadLock)
            {
                // if already started simply return
                if (_isStarted) return;

                // The flag is set before the thread starts so the loop condition in RunThread is
                // already true.
                _isStarted = true;
                _pollThread = (Job) new ThreadStart(RunThread);
                _pollThread.Name = "NetworkInfoPollThread";
                _pollThread.Start();
            }
        }

        /// <summary> Stops the polling thread. </summary>
        private void StopPolling()
        {
            lock (_threadLock)
            {
                // if we are already stopped return
                if (!_isStarted) return;

                // Clearing the flag also ends RunThread's loop at its next check, after the
                // current sleep and update.
                _pollThread.Cancel();
                _isStarted = false;
            }
        }

        /// <summary> Runs the main loop for a thread. </summary>
        private void RunThread()
        {
            // Both flags are checked before each pass; a stop or dispose takes effect only after
            // the current sleep and update finish.
            while (_isStarted && !_disposed)
            {
                try
                {
                    Thread.Sleep(_pollInterval);
                    UpdateNetworkInfo();
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupt during the sleep or update ends the thread without another
                    // update.
                    return;
                }
            }
        }

        /// <summary> Updates the network information. </summary>
        private void UpdateNetworkInfo()
        {
            // update host-name
            SetHostName(Dns.GetHostName());

            // grab host-information
            var host = Dns.GetHostEntry(_hostName);

            // remove addresses
            for (var i = 0; i < _addressList.Count; i++)
            {
                // Array.IndexOf compares with Equals, so an IPAddress counts as still present when
                // it matches by value, even as a different instance.
                if (Array.IndexOf(host.AddressList, _addressList[i]) == -1)
                {
                    // update address-list
                    var removedValue = (IPAddress) _addressList[i];
                    // Remove via the public event so EnsureStopped runs for each handler;
                    // RemoveAt(i--) steps the index back so the element that shifted into slot i
                    // is checked on the next pass.
                    _addressList.RemoveAt(i--);

                    // remove event
                    OnAddressRemoved(removedValue);
                }
            }

            // add addresses
            foreach (var address in host.AddressList)
            {
                // verify that the address is valid and not already contained
                if (!IPAddress.IsLoopback(address) && !_addressList.Contains(address))
                {
                    // update address-list
                    _addressList.Add(address);

                    // fire event
                    OnAddressAdded(address);
                }
            }
        }

        /// <summary> Sets the name of the host. </summary>
        /// <param name="name">Name of the host.</param>
        private void SetHostName(string name)
        {
            // if the name hasn't changed return
            if (_hostName == name) return;
            // The field is updated before the event fires, and UpdateNetworkInfo then resolves
            // addresses for the new name.
            _hostName = name; //  update host-name

            OnHostNameChanged(); // fire whenever the host-name changes
        }

        #endregion Non-Public Methods

        #region Non-Public Properties

        /// <summary> Whether this instance has any event references attached. </summary>
        private bool HasReferences
        {
            // Any one non-null handler list keeps the poll thread alive.
            get { return _addressAdded != null || _addressRemoved != null || _hostChanged != null; }
        }

        #endregion

        #region Events

        #region HostNameChanged

        private EventHandler _hostChanged;

        /// <summary> Raised whenever the host-name changes value. </summary>
        public event EventHandler HostNameChanged
        {
            add
            {
                // Polling starts with the first subscriber. StartPolling returns at once if
                // already running, so every add can call it.
                EnsureStarted();
                HostNameChangedInternal += value;
            }
            remove
            {
                HostNameChangedInternal -= value;
                // Removal comes first so HasReferences sees the updated lists; polling stops only
                // when no handler remains on any of the three events.
                EnsureStopped();
            }
        }

        /// <summary> Internal event for the HostNameChanged event. </summary>
        private event EventHandler HostNameChangedInternal
        {
            add
            {
                // Delegates are immutable, so Combine builds a new list. CompareExchange publishes
                // it only if no other thread changed the field since it was read; otherwise the
                // loop retries with the newer value, so concurrent subscriptions are not lost.
                EventHandler current = _hostChanged, original;
                do
                {
                    original = current;
                    var combined = (EventHandler) Delegate.Combine(original, value);
                    current = Interlocked.CompareExchange(ref _hostChanged, combined, original);
                } while (!ReferenceEquals(current, original));
            }
            remove
            {
                // Same retry pattern as add. Removing a handler that is not subscribed leaves the
                // list unchanged, and removing the last one sets the field to null.
                EventHandler current = _hostChanged, original;
                do
                {
                    original = current;
                    var remaining = (EventHandler) Delegate.Remove(original, value);
                    current = Interlocked.CompareExchange(ref _hostChanged, remaining, original);
                } while (!ReferenceEquals(current, original));
            }
        }

        /// <summary> Triggers the HostNameChanged event. </summary>
        private void OnHostNameChanged()
        {
            // fire event
            if (_hostChanged != null)
                _hostChanged(this, EventArgs.Empty);
        }

        #endregion

        #region AddressAdded

        private AddressEventHandler _addressAdded;

        /// <summary> Raised whenever an address is added to the host-list. </summary>
        public event AddressEventHandler AddressAdded
        {
            add
            {
                // Same start-on-subscribe rule as HostNameChanged.
                EnsureStarted();
                AddressAddedInternal += value;
            }
            remove
            {
                AddressAddedInternal -= value;
                // Same stop-when-empty rule as HostNameChanged.
                EnsureStopped();
            }
        }

        /// <summary> Internal event for the AddressAdded event. </summary>
        private event AddressEventHandler AddressAddedInternal
        {
            add
            {
                AddressEventHandler current = _addressAdded, original;
                do
                {
                    original = current;
                    var combined = (AddressEventHandler) Delegate.Combine(original, value);
                    current = Interlocked.CompareExchange(ref _addressAdded, combined, original);
                } while (!ReferenceEquals(current, original));
            }
            remove
            {
                AddressEventHandler current = _addressAdded, original;
                do
                {
                    original = current;
                    var remaining = (AddressEventHandler) Delegate.Remove(original, value);
                    current = Interlocked.CompareExchange(ref _addressAdded, remaining, original);
                } while (!ReferenceEquals(current, original));
            }
        }

        /// <summary> Raises the AddressAdded event. </summary>
        /// <param name="address">Address that was added.</param>
        private void OnAddressAdded(IPAddress address)
        {
            if (_addressAdded != null)
                _addressAdded(this, new AddressEventArgs(address));
        }

        #endregion

        #region AddressRemoved

        private AddressEventHandler _addressRemoved;

        /// <summary> Raised whenever an address is removed from the host-list. </summary>
        public event AddressEventHandler AddressRemoved
        {
            add
            {
                // Same start-on-subscribe rule as HostNameChanged.
                EnsureStarted();
                AddressRemovedInternal += value;
            }
            remove
            {
                AddressRemovedInternal -= value;
                // Same stop-when-empty rule as HostNameChanged.
                EnsureStopped();
            }
        }

        /// <summary> Internal event for the AddressRemoved event. </summary>
        private event AddressEventHandler AddressRemovedInternal
        {
            add
            {
                AddressEventHandler current = _addressRemoved, original;
                do
                {
                    original = current;
                    var combined = (AddressEventHandler) Delegate.Combine(original, value);
                    current = Interlocked.CompareExchange(ref _addressRemoved, combined, original);
                } while (!ReferenceEquals(current, original));
            }
            remove
            {
                AddressEventHandler current = _addressRemoved, original;
                do
                {
                    original = current;
                    var remaining = (AddressEventHandler) Delegate.Remove(original, value);
                    current = Interlocked.CompareExchange(ref _addressRemoved, remaining, original);
                } while (!ReferenceEquals(current, original));
            }
        }

        /// <summary> Raises the AddressRemoved event. </summary>
        /// <param name="address">Address that was removed.</param>
        private void OnAddressRemoved(IPAddress address)
        {
            if (_addressRemoved != null)
                _addressRemoved(this, new AddressEventArgs(address));
        }

        #endregion

        #endregion Events

        #region Public Methods

        /// <summary> Releases all managed and unmanaged resources. </summary>
        public void Dispose()
        {
            // Releasing the events first also stops polling; setting the flag afterwards ensures a
            // running loop exits at its next check.
            ReleaseAllEvents();
            _disposed = true;
        }

        #endregion Public Methods

        #region Public Properties

        /// <summary> List of current IP addresses associated with this host-name. </summary>
        public IPAddress[] AddressList
        {
            // Returns a new array on each call, so callers cannot change the internal list through
            // it.
            get { return (IPAddress[]) _addressList.ToArray(typeof (IPAddress)); }
        }

        /// <summary> Number of IPAddress's associated with this host-name. </summary>
        public int AddressCount
        {
            get { return _addressList.Count; }
        }

        #endregion Public Properties
    }
}
