using System.Net;
using System.Net.Sockets;

namespace Renvetec.Net
{
    /// <summary>
    /// TcpListener that also exposes the socket's address-reuse option; set it before Start.
    /// </summary>
    public class TcpListenerEx : TcpListener
    {
        public TcpListenerEx(IPEndPoint localEP) : base(localEP)
        {
        }

        /// <exception cref="SocketException">The option cannot be changed, e.g. after Start.</exception>
        public bool ReuseAddress
        {
            get { return (int)Server.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress) != 0; }
            set { Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, value); }
        }
    }
}
