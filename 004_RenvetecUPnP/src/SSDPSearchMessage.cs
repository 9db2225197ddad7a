using System.Net;
using System;
using Renvetec.Net;

namespace Renvetec.UPnP
{
    /// <summary>
    /// Represents the SSDP M-SEARCH Message. Constructing a new object currently defaults to the UPnP Multicast address of
    /// 239.255.255.250:1900 but this may change in the future so pay special attention to the constructors below when specifying
    /// an address. Use this object we need to search for instead of listen for device advertisements
    /// </summary>
    public class SSDPSearchMessage : HttpMessageBase
    {
        /// <summary>
        /// Defaults to the UPnP multicast group on the standard SSDP port 1900.
        /// </summary>
        public SSDPSearchMessage() : this(new IPEndPoint(Constants.UPnPAddress, 1900)) { }
        public SSDPSearchMessage(int port) : this(new IPEndPoint(Constants.UPnPAddress, port)) { }
        public SSDPSearchMessage(IPEndPoint remoteEP) : this(remoteEP.Address, remoteEP.Port) { }
        public SSDPSearchMessage(IPAddress addr) : this(addr, 1900) { }
        public SSDPSearchMessage(IPAddress addr, int port)
        {
            _remoteEP = new IPEndPoint(addr, port);
        }

        /// <summary>
        /// Builds the network byte packet for this message
        /// </summary>
        public override byte[] BuildPacket()
        {
            // Set the needed properties of all M-SEARCH messages then call the base
            this.SetTag("MAN", MAN);
            // HOST must name the destination endpoint, so it is rebuilt on every build. A change
            // to RemoteEP is therefore picked up by the next packet.
            this.SetTag("HOST", this.RemoteEP.ToString());

            return base.BuildPacket();
        }

        /// <summary>
        /// Gets/Sets the value of the MX tag
        /// </summary>
        public string MX     { get { return GetTag("MX"); } set { SetTag("MX", value); } }
        /// <summary>
        /// Gets/Sets the value of the ST tag
        /// </summary>
        public string ST     { get { return GetTag("ST"); } set { SetTag("ST", value); } }
        /// <summary>
        /// Gets the value for the MAN tag.
        /// This value is always "ssdp:discover" for all M-SEARCH messages
        /// </summary>
        public string MAN
        {
            // The quotes are part of the required header value and must be sent as written.
            get { return "\"ssdp:discover\""; }
        }

        /// <summary>
        /// Represents the remote address/port to communicate with for this request.
        /// If a custom remote endpoint is needed, set it here, especially if multiple
        /// SSDPSearchMessages are to be created.
        /// </summary>
        public virtual IPEndPoint RemoteEP { get { return _remoteEP; } set { _remoteEP = value; } }


        /// <summary>
        /// Gets/Sets the directive for this type of message.
        /// Always returns "M-SEARCH"; setting it is not supported.
        /// </summary>
        public override string Directive
        {
            // The directive is fixed, so an instance of this class always builds an M-SEARCH
            // request.
            get { return "M-SEARCH"; }
            set { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Gets/Sets the directive object for this type of message.
        /// Always returns "*"; setting it is not supported.
        /// </summary>
        public override string DirectiveObj
        {
            get { return "*"; }
            set { throw new NotSupportedException(); }
        }

        private IPEndPoint _remoteEP;
    }
}
