using System;
using System.Text;
using System.Net;
using Renvetec.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace Renvetec.Gena
{
    /// <summary>
    /// GENA callback implementation using the TCP protocol for sending notify messages to subscribers.
    /// </summary>
    public class GenaTcpCallback : GenaCallback
    {
        #region Private Fields
        private readonly INetworkInfo _networkInfo;
        private readonly object _syncRoot = new object();
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="endPoint">Local ip/port</param>
        /// <param name="networkInfo">Network info relevant for network interfaces</param>
        public GenaTcpCallback(IPEndPoint endPoint, INetworkInfo networkInfo)
        {
            // A copy of the endpoint is stored, so later changes to the caller's object do not
            // affect the listener.
            LocalIPEndPoint =
                new IPEndPoint(endPoint.Address, endPoint.Port);
            Listener =
                CreateListener(LocalIPEndPoint);
            // Only consulted when the local address is IPAddress.Any, to list the addresses placed
            // in the callback URI.
            _networkInfo = networkInfo;
        }
        #endregion

        #region Overriden Members
        /// <summary>
        /// Tells subscripted services to sent notify events to this callback.
        /// 
        /// Note: Must not be called before one or more events are registered for handling.
        /// </summary>
        /// <exception cref="System.Net.Sockets.SocketException">If there are problems
        /// with binding to the desired ip/port. These errors should be handled by the caller
        /// since the callback may become listening later.</exception>
        public override void StartListening()
        {
            lock (this)
            {
                // Holding SyncRoot before starting the thread guarantees the Wait below is entered
                // before RunListener can pulse.
                lock (SyncRoot)
                {
                    // A second start while listening is ignored, so only one accept thread exists.
                    if (IsListening) return;

                    // Listener.Start binds the socket and may throw SocketException before any
                    // thread is created.
                    Listener.Start();
                    var t =
                        new Thread(RunListener);
                    t.Name = "GenaTcpCallbackThread";
                    t.Start();
                    // Wait releases SyncRoot and returns after RunListener has set IsListening to
                    // true, so callers see true on return.
                    Monitor.Wait(SyncRoot);
                }
            }
        }

        /// <summary>
        /// Stops the callback from listening for incoming notify events.
        /// </summary>
        /// <remarks>
        /// This method should automatically by called upon object disposal.
        /// However, if you need to listen later again, use this method.
        /// After calling this method no (new) subscribers should be associated with this callback,
        /// because the subscripted services may not have enough time to cancel their subscriptions.
        /// Calling this method or disposing this handler without unsubscribing first, may cause
        /// the subscripted services to try to send further notifications resulting in warning messages.
        /// </remarks>
        /// <exception cref="System.Net.Sockets.SocketException">If there are lowlevel
        /// network problems. These errors should be handled by the caller since the
        /// callback may become listening later again (disconnects).</exception>
        public override void StopListening()
        {
            lock (this)
            {
                lock (SyncRoot)
                {
                    if (!IsListening) return;

                    // The flag is cleared before Stop so the accept loop sees false after
                    // AcceptTcpClient throws and exits instead of retrying.
                    SetListening(false);
                    Listener.Stop();
                }
            }
        }

        /// <summary>
        /// Gets the callback URI that should be sent to subscribers for sending notifications to this callback.
        /// </summary>
        /// <param name="addressFamily">Address family e.g. IP v4 or v6 to get callback for</param>
        /// <returns>Callback URI</returns>
        public override string GetCallback(AddressFamily addressFamily)
        {
            // <callbackURL1>... (ipv4)
            // examples: <http://192.168.0.1:1921/path> , <http://[abcd:1234::1]:1921/path>

            var callback = new StringBuilder();

            IPEndPoint[] endPoints = RemoteIPEndPoints;
            for (int i = 0; i < endPoints.Length; i++)
            {
                IPEndPoint endPoint = endPoints[i];

                // Take only endpoints relevant for this search target
                if (endPoint.AddressFamily != addressFamily) continue;

                // IPv4 and IPv6 are formatted separately because IPv6 literals need square
                // brackets in a URI.
                if (endPoint.AddressFamily == AddressFamily.InterNetwork)
                    callback.AppendFormat("<{0}://{1}:{2}/>, ", Protocol, endPoint.Address, endPoint.Port);

                if (endPoint.AddressFamily == AddressFamily.InterNetworkV6)
                    callback.AppendFormat("<{0}://[{1}]:{2}/>, ", Protocol, endPoint.Address, endPoint.Port);
            }

            // Drops the trailing ", " after the last entry; with no matching endpoints the result
            // is an empty string.
            if (callback.Length > 0) callback.Length -= 2;

            return callback.ToString();
        }
        #endregion

        #region Protected Methods/Properties
        /// <summary>
        /// Access to the synchronisation root for access to the listening part
        /// and access to the methods managing returning or stopping the listening thread.
        /// </summary>
        protected object SyncRoot { get { return _syncRoot; } }

        /// <summary>
        /// Creates a new tcp listener object that will be used to rceive
        /// GENA notify messages.
        /// </summary>
        /// <param name="endPoint">Local endpoint.</param>
        /// <returns>
        /// Tcp listener.</returns>
        protected virtual TcpListener CreateListener(IPEndPoint endPoint)
        {
            // TcpListenerEx exposes ReuseAddress, which the base TcpListener does not.
            var listener = new TcpListenerEx(endPoint);

            // If socket is currenty in TIME_WAIT throw socket exception, ignore
            try { listener.ExclusiveAddressUse = true; }
            catch (SocketException) { }

            // Do not reuse the address
            try { listener.ReuseAddress = false; }
            catch (SocketException) { }

            return listener;
        }

        /// <summary>
        /// Requests handling of notify messages in an endless loop as long as
        /// listening is enabled.
        /// </summary>
        /// <param name="data">User-defined data to pass to the thread.</param>
        /// <remarks>
        /// Use <see cref="SetListening"/> to control request handling
        /// </remarks>
        protected virtual void RunListener(object data)
        {
            lock (SyncRoot)
            {
                // Setting the flag and pulsing under SyncRoot releases the thread blocked in
                // StartListening.
                SetListening(true);
                Monitor.PulseAll(SyncRoot);
            }

            // IsListening is read without the lock, so the loop may run one more accept after
            // StopListening clears it.
            while (IsListening)
            {
                try
                {
                    // Handle every client in a separate thread
                    // This creates some overhead because we are not AS Http.
                    // However, the performance should not be affected critical
                    // as we do not have many requests to serve at a time
                    TcpClient cl = Listener.AcceptTcpClient();

                    // Handle in separate thread
                    ThreadPool.QueueUserWorkItem(OnDataReceived, cl);
                }
                catch (SocketException)
                {
                    // Network error or tcp listener stoped
                    continue;
                }
            }
        }

        /// <summary>
        /// Receives data from the network (response to one request) 
        /// and sends the response (if required) that is archived by calling
        /// <see cref="CreateResponse"/> to the remote host and optionaly issues
        /// the <see cref="OnNotify"/> event if the data received is a valid notification
        /// message (response).
        /// </summary>
        /// <param name="data">Connected tcp client that was returned from the listener thread</param>
        protected virtual void OnDataReceived(object data)
        {
            var cl = data as TcpClient;
            if (cl == null) return;

            try
            {
                // Connections accepted just before StopListening are closed without a reply.
                if (!IsListening) return;

                var msg = new GenaMessage();

                using (var reader = new StreamReader(cl.GetStream()))
                {
                    try { msg.Parse(reader); }
                    catch (ArgumentException) { return; }
                    if (msg.Directive == "NOTIFY")
                    {
                        // The response is written while the stream is open, before listeners run,
                        // so slow handlers do not delay the acknowledgement.
                        SendResponse(cl, msg);
                    }
                }

                if (msg.Directive == "NOTIFY")
                {
                    // Listeners are invoked on the thread-pool thread, after the connection has
                    // been answered.
                    OnNotify(msg);
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            finally
            {
                // Closing here covers every path, including early returns and parse failures.
                cl.Close();
            }
        }

        /// <summary>
        /// Send a response e.g. HandleNotification (OK) to the specified client and message.
        /// </summary>
        /// <param name="client">Client to send the response to asynchronously</param>
        /// <param name="msg">Message to send response for</param>
        protected virtual void SendResponse(TcpClient client, GenaMessage msg)
        {
            GenaMessage response = CreateResponse(msg);

            // Disposing this stream closes the connection; the caller's reader shares the same
            // stream and is disposed after.
            using (NetworkStream stream = client.GetStream())
            {
                byte[] buf = response.BuildResponse();
                stream.Write(buf, 0, buf.Length);
            }
        }

        /// <summary>
        /// Gets or sets the local network endpoint this callback listens on.
        /// </summary>
        protected IPEndPoint LocalIPEndPoint
        {
            get { return _ipEndPoint; }
            set { _ipEndPoint = value; }
        }
        private IPEndPoint _ipEndPoint;

        /// <summary>
        /// Gets the list of endpoints that will   be send to the subscribers.
        /// </summary>
        /// <remarks>
        /// Subscribers will send renew, subscripton or unsubscription messages to these endpoints.
        /// </remarks>
        protected virtual IPEndPoint[] RemoteIPEndPoints
        {
            get
            {
                // A port wildcard is not allowed in the callback uri,
                // use local listener info to obtain port number that
                // is actually in use
                int port = LocalIPEndPoint.Port;
                // When port 0 was requested the OS picks one, and only the bound listener knows
                // it, e.g. 0 becomes 50123.
                if (Listener != null && port == 0)
                    port = ((IPEndPoint)Listener.LocalEndpoint).Port;

                // IPAny wild card only allowed in callback uri,
                // use all available addresses
                if (!LocalIPEndPoint.Address.Equals(IPAddress.Any))
                    return new IPEndPoint[] { new IPEndPoint(LocalIPEndPoint.Address, port) };

                IPAddress[] addrList = _networkInfo.AddressList;

                // One endpoint per known interface address, all with the same port; GetCallback
                // later filters by address family.
                var endPoints = new IPEndPoint[addrList.Length];
                for (int i = 0; i < addrList.Length; i++)
                    endPoints[i] = new IPEndPoint(addrList[i], port);

                return endPoints;
            }
        }

        /// <summary>
        /// Gets or sets the tcp listener used by this instance to receive incoming connections.
        /// </summary>
        protected TcpListener Listener
        {
            get { return _listener; }
            set { _listener = value; }
        }
        private TcpListener _listener;

        /// <summary>
        /// Gets the protocol (URI scheme) offered for callback uri's
        /// </summary>
        protected virtual string Protocol { get { return "http"; } }
        #endregion
    }
}
