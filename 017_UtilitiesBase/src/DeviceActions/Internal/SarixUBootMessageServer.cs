/*
 * Collects UDP text sent to port 6666 on every local address and republishes it tagged with the
 * sender, so a caller can watch one device's output. Listeners are reference-counted: the first
 * subscription through GetObserver opens a listener on each address from INetworkInfo, and
 * disposing the last subscription closes them all. Each datagram is decoded as UTF-8 and pushed
 * through one shared subject, which every subscriber filters by source address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using Renvetec.Net;

namespace UtilitiesBase.DeviceActions.Internal
{
    public class SarixUBootMessageServer : IDisposable
    {
        private readonly INetworkInfo _networkInfo;
        private readonly Subject<Tuple<IPAddress, string>> _dataReceived;
        private readonly List<UdpListener> _listeners = new List<UdpListener>();
        /// <summary>
        /// Counts live subscriptions and is guarded by the _listeners lock, which also protects the
        /// listener list.
        /// </summary>
        private int _observers = 0;

        public IObservable<string> GetObserver(IPAddress addr)
        {
            // Nothing is counted until someone subscribes. Each subscriber gets only messages
            // whose source equals addr, and disposing its handle unsubscribes before decrementing.
            return Observable.Create<string>(observer => 
            {
                IncrementObservers();
                var o = _dataReceived
                    .Where(t => t.Item1.Equals(addr))
                    .Select(t => t.Item2);
                var sub = o.Subscribe(observer);
                return Disposable.Create(() =>
                {
                    sub.Dispose();
                    DecrementObservers();
                });
            });
        }

        private void IncrementObservers()
        {
            lock (_listeners)
            {
                _observers++;
                // Start takes the same lock again, which works because C# locks are reentrant.
                if (_observers == 1) Start();
            }
        }

        private void DecrementObservers()
        {
            lock (_listeners)
            {
                _observers--;
                if (_observers == 0) Stop();
            }
        }

        public SarixUBootMessageServer(INetworkInfo networkInfo)
        {
            _networkInfo = networkInfo;
            _dataReceived = new Subject<Tuple<IPAddress, string>>();
        }

        private void Start()
        {
            lock (_listeners)
            {
                foreach (var listener in _networkInfo.AddressList.Select(CreateListener))
                {
                    listener.StartListening();
                    _listeners.Add(listener);
                }
            }
        }

        private void Stop()
        {
            UdpListener[] toRemove;
            lock (_listeners)
            {
                // The list is copied and cleared under the lock, and the listeners are shut down
                // outside it. ReceiveCallback is cleared first so a stopping listener no longer
                // feeds the subject.
                toRemove = _listeners.ToArray();
                _listeners.Clear();
            }
            foreach (var listener in toRemove)
            {
                listener.ReceiveCallback = null;
                listener.StopListening();
                listener.Dispose();
            }
        }

        private UdpListener CreateListener(IPAddress addr)
        {
            return new UdpListener(new IPEndPoint(addr, 6666)) {ReceiveCallback = OnDataReceived};
        }
        
        private void OnDataReceived(object sender, UdpBuffer buffer)
        {
            // Packets with no data are ignored, and an ArgumentException while decoding drops that
            // packet instead of breaking the callback.
            if (buffer.Data == null) return;
            var source = ((IPEndPoint) buffer.RemoteEndPoint).Address;
            try
            {
                var data = Encoding.UTF8.GetString(buffer.Data, 0, buffer.Size);
                _dataReceived.OnNext(Tuple.Create(source, data));
            }
            catch (ArgumentException)
            {
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }

}
