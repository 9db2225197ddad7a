using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using Renvetec.Core;
using Renvetec.Net;
using System.Threading;

namespace Renvetec.Gena
{
    /// <summary>
    /// UDP implementation for the UPnP GENA (General Event Notification Architecture)
    /// callback.
    /// </summary>
    public class GenaUdpCallback : GenaCallback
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
        public GenaUdpCallback(IPEndPoint endPoint, INetworkInfo networkInfo)
        {
            LocalIPEndPoint =
                new IPEndPoint(endPoint.Address, endPoint.Port);
            Listener =
                CreateListener(LocalIPEndPoint);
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
            // Unlike the TCP variant, no thread handshake is needed, so the flag is set directly
            // after the listener starts.
            lock (SyncRoot)
            {
                if (IsListening) return;

                // The callback must be assigned before StartListening so no datagram arrives
                // without a handler.
                Listener.ReceiveCallback = OnDataReceived;
                Listener.StartListening();
                SetListening(true);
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
            lock (SyncRoot)
            {
                if (!IsListening) return;

                // The flag goes false first so datagrams still arriving are no longer queued or
                // answered.
                SetListening(false);
                Listener.StopListening();
            }
        }

        /// <summary>
        /// Gets the callback URI (lines of URI's) that should be sent to subscribers for sending notifications
        /// to this callback.
        /// </summary>
        /// <param name="addressFamily">Address family e.g. IP v4 or v6 to get callback for</param>
        /// <returns>Callback URI (lines of URIs)</returns>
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

                if (endPoint.AddressFamily == AddressFamily.InterNetwork)
                    callback.AppendFormat("<{0}://{1}:{2}/>, ", Protocol, endPoint.Address, endPoint.Port);

                if (endPoint.AddressFamily == AddressFamily.InterNetworkV6)
                    callback.AppendFormat("<{0}://[{1}]:{2}/>, ", Protocol, endPoint.Address, endPoint.Port);
            }

            // Removes the trailing ", "; an empty string is returned when no endpoint matches the
            // family.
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
        /// Creates a new udp listener object that will be used to rceive
        /// GENA notify messages.
        /// </summary>
        /// <param name="endPoint">Local endpoint.</param>
        /// <returns>
        /// Udp listener.</returns>
        protected virtual UdpListener CreateListener(IPEndPoint endPoint)
        {
            return new UdpListener(endPoint);
        }

        /// <summary>
        /// Queues the data as a new work item to handle the event.
        /// </summary>
        /// <param name="sender">Listener that contains the data</param>
        /// <param name="buffer">User defined data from boradcast calls</param>
        /// <remarks>
        /// Use <see cref="SetListening"/> to control request handling
        /// </remarks>
        protected virtual void OnDataReceived(object sender, UdpBuffer buffer)
        {
            // Work is moved off the receive path so parsing, replying and listener calls do not
            // block further receives.
            if (IsListening) ThreadPool.QueueUserWorkItem(OnDataReceived, buffer);
        }

        /// <summary>
        /// Receives data from the network (response to one request) 
        /// and sends the response (if required) that is archived by calling
        /// <see cref="CreateResponse"/> to the remote host and optionaly issues
        /// the <see cref="OnNotify"/> event if the data received is a valid notification
        /// message (response).
        /// </summary>
        /// <param name="data">User defined data from buffers (<see cref="UdpBuffer"/>)</param>
        protected virtual void OnDataReceived(object data)
        {
            // Datagrams queued just before StopListening are dropped here.
            if (!IsListening) return;

            var buffer = data as UdpBuffer;
            var msg = new GenaMessage();
            // A null buffer, from a non-UdpBuffer item, makes this throw NullReferenceException,
            // which is not caught.
            try { msg.Parse(buffer.Data); }
            catch (ArgumentException) { return; }
            // Only NOTIFY messages are acknowledged and forwarded; anything else is ignored
            // silently.
            if (msg.Directive != "NOTIFY") return;

            // The reply goes to the datagram's source endpoint before listeners run.
            SendResponse(msg, buffer.IPEndPoint);

            OnNotify(msg);
        }

        /// <summary>
        /// Send a response e.g. HandleNotification (OK) to the specified client and message.
        /// </summary>
        /// <param name="msg">Message to send response for</param>
        /// <param name="endPoint">UPnP end point to send response to</param>
        protected virtual void SendResponse(GenaMessage msg, IPEndPoint endPoint)
        {
            GenaMessage response = CreateResponse(msg);
            Listener.Send(response.BuildResponse(), endPoint);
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
        /// Gets the list of endpoints that will be send to the subscribers.
        /// </summary>
        /// <remarks>
        /// Subscribers will send renew or unsubscription messages, search requests and recieve search responses
        /// to/from these endpoints.
        /// </remarks>
        protected virtual IPEndPoint[] RemoteIPEndPoints
        {
            get
            {
                // A port wildcard is not allowed in the callback uri either; the listener is
                // bound on creation, so it knows the port the system chose for 0.
                int port = LocalIPEndPoint.Port;
                if (Listener != null && port == 0)
                    port = Listener.LocalEp.Port;

                // IPAny wild card only allowed in callback uri,
                // use all available addresses
                if (!LocalIPEndPoint.Address.Equals(IPAddress.Any))
                    return new IPEndPoint[] { new IPEndPoint(LocalIPEndPoint.Address, port) };

                IPAddress[] addrList = _networkInfo.AddressList;

                var endPoints = new IPEndPoint[addrList.Length];
                for (int i = 0; i < addrList.Length; i++)
                    endPoints[i] = new IPEndPoint(addrList[i], port);

                return endPoints;
            }
        }

        /// <summary>
        /// Gets or sets the udp listener for each network object (interface) used by
        /// this instance to receive broadcasts and unicasts.
        /// </summary>
        protected UdpListener Listener
        {
            get { return _listener; }
            set { _listener = value; }
        }
        private UdpListener _listener;

        /// <summary>
        /// Gets the protocol (URI scheme) offered for callback uri's
        /// </summary>
        protected virtual string Protocol { get { return "httpu"; } }
        #endregion
    }
}
