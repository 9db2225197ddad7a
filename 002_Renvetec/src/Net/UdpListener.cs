using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Renvetec.Core;

namespace Renvetec.Net
{
    /// <summary>
    /// UDP socket bound to a local endpoint that hands each received datagram to
    /// <see cref="ReceiveCallback"/> on a background thread, and sends datagrams.
    /// </summary>
    /// <remarks>
    /// The socket is bound (with address reuse, so several listeners can share an SSDP port) when
    /// the object is created; options can be set and datagrams sent before listening starts.
    /// Listening can be stopped and started again; <see cref="Dispose"/> closes the socket.
    /// </remarks>
    public class UdpListener : IDisposable
    {
        private const int MaxDatagramSize = 65536;

        /// <summary> How long one wait for data lasts, so a stop is noticed within this time. </summary>
        private const int PollMicroseconds = 100000;

        private readonly Socket _socket;
        private readonly IPEndPoint _localEp;
        private readonly object _syncRoot = new object();

        /// <summary> Identifies the running receive loop; null when not listening. </summary>
        private volatile object _runToken;
        private Thread _thread;
        private bool _disposed;

        /// <exception cref="SocketException">The endpoint cannot be bound.</exception>
        public UdpListener(IPEndPoint localEp)
        {
            ArgHelper.AssertNotNull(localEp, "localEp");
            _socket = new Socket(localEp.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _socket.Bind(localEp);
                _localEp = (IPEndPoint)_socket.LocalEndPoint;
            }
            catch
            {
                _socket.Close();
                throw;
            }
        }

        /// <summary>
        /// Called on the receive thread for every datagram; may be changed while listening.
        /// </summary>
        public DataReceivedHandler ReceiveCallback { get; set; }

        /// <summary>
        /// The bound local endpoint (with the port the system chose when 0 was asked for).
        /// </summary>
        public IPEndPoint LocalEp
        {
            get { return _localEp; }
        }

        /// <summary>
        /// Socket receive buffer size in bytes; zero or less keeps the system default.
        /// </summary>
        public int ReceiveBuffer
        {
            get { return _socket.ReceiveBufferSize; }
            set
            {
                if (value > 0) SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, value);
            }
        }

        /// <summary> Time-to-live of unicast datagrams sent. </summary>
        public short Ttl
        {
            get { return (short)(int)_socket.GetSocketOption(IpLevel, SocketOptionName.IpTimeToLive); }
            set { SetSocketOption(IpLevel, SocketOptionName.IpTimeToLive, value); }
        }

        /// <summary> Whether datagrams may be sent to broadcast addresses. </summary>
        public bool EnableBroadcast
        {
            get { return _socket.EnableBroadcast; }
            set { SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, value ? 1 : 0); }
        }

        /// <summary>
        /// Starts the receive thread; does nothing when already listening.
        /// </summary>
        public void StartListening()
        {
            lock (_syncRoot)
            {
                if (_disposed) throw new ObjectDisposedException(GetType().Name);
                if (_runToken != null) return;
                var token = new object();
                _runToken = token;
                _thread = new Thread(() => ReceiveLoop(token));
                _thread.IsBackground = true;
                _thread.Name = "UdpListener " + _localEp;
                _thread.Start();
            }
        }

        /// <summary>
        /// Stops the receive thread and waits for it, unless called from a receive callback.
        /// Datagrams arriving while stopped are kept by the socket until listening resumes.
        /// </summary>
        public void StopListening()
        {
            Thread thread;
            lock (_syncRoot)
            {
                if (_runToken == null) return;
                _runToken = null;
                thread = _thread;
                _thread = null;
            }
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        /// <exception cref="SocketException">The datagram cannot be sent.</exception>
        public void Send(byte[] data, IPEndPoint remoteEp)
        {
            ArgHelper.AssertNotNull(data, "data");
            ArgHelper.AssertNotNull(remoteEp, "remoteEp");
            _socket.SendTo(data, remoteEp);
        }

        /// <summary>
        /// Joins a multicast group (on the bound interface, when bound to one address) and sets the
        /// time-to-live of multicast datagrams sent.
        /// </summary>
        /// <exception cref="SocketException">The group cannot be joined, e.g. not a multicast address
        /// or of another address family.</exception>
        public void JoinMulticastGroup(IPAddress group, short ttl)
        {
            ArgHelper.AssertNotNull(group, "group");
            if (group.AddressFamily != _localEp.AddressFamily)
                throw new SocketException((int)SocketError.AddressFamilyNotSupported);
            bool isMulticast = group.AddressFamily == AddressFamily.InterNetworkV6
                ? group.IsIPv6Multicast
                : (group.GetAddressBytes()[0] & 0xF0) == 0xE0;
            if (!isMulticast) throw InvalidArgument();

            SetSocketOption(IpLevel, SocketOptionName.MulticastTimeToLive, ttl);
            object option;
            if (group.AddressFamily == AddressFamily.InterNetworkV6)
                option = new IPv6MulticastOption(group);
            else if (IPAddress.Any.Equals(_localEp.Address))
                option = new MulticastOption(group);
            else
                option = new MulticastOption(group, _localEp.Address);
            try
            {
                _socket.SetSocketOption(IpLevel, SocketOptionName.AddMembership, option);
            }
            catch (ArgumentException)
            {
                throw InvalidArgument();
            }
        }

        /// <exception cref="SocketException">The option or value is refused.</exception>
        public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, int value)
        {
            try
            {
                _socket.SetSocketOption(level, name, value);
            }
            catch (ArgumentException)
            {
                throw InvalidArgument();
            }
        }

        /// <summary>
        /// Stops listening and closes the socket.
        /// </summary>
        public void Dispose()
        {
            Thread thread;
            lock (_syncRoot)
            {
                if (_disposed) return;
                _disposed = true;
                _runToken = null;
                thread = _thread;
                _thread = null;
            }
            // Closing first ends a wait for data at once.
            _socket.Close();
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
            GC.SuppressFinalize(this);
        }

        private SocketOptionLevel IpLevel
        {
            get { return _localEp.AddressFamily == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP; }
        }

        /// <summary>
        /// Mono reports some refused options (EINVAL) as ArgumentException; callers expect a
        /// SocketException for anything the network stack refuses.
        /// </summary>
        private static SocketException InvalidArgument()
        {
            return new SocketException((int)SocketError.InvalidArgument);
        }

        private void ReceiveLoop(object token)
        {
            var buffer = new byte[MaxDatagramSize];
            while (ReferenceEquals(token, _runToken))
            {
                EndPoint remote = new IPEndPoint(
                    _localEp.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int size;
                try
                {
                    if (!_socket.Poll(PollMicroseconds, SelectMode.SelectRead)) continue;
                    size = _socket.ReceiveFrom(buffer, ref remote);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException ex)
                {
                    // A reset is the ICMP answer to an earlier send (Windows); other errors are
                    // retried after a pause so a broken network does not spin the thread.
                    if (ex.SocketErrorCode != SocketError.ConnectionReset) Thread.Sleep(100);
                    continue;
                }
                if (!ReferenceEquals(token, _runToken)) return;

                var data = new byte[size];
                Buffer.BlockCopy(buffer, 0, data, 0, size);
                var callback = ReceiveCallback;
                if (callback == null) continue;
                try
                {
                    callback(this, new UdpBuffer(data, remote));
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteWarning("UDP receive callback failed on " + _localEp, ex);
                }
            }
        }
    }
}
