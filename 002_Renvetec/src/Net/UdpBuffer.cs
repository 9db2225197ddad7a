using System.Net;

namespace Renvetec.Net
{
    /// <summary>
    /// One received datagram and the endpoint it came from.
    /// </summary>
    public class UdpBuffer
    {
        internal UdpBuffer(byte[] data, EndPoint remoteEndPoint)
        {
            Data = data;
            RemoteEndPoint = remoteEndPoint;
        }

        /// <summary> The datagram's bytes; the array holds exactly <see cref="Size"/> bytes. </summary>
        public byte[] Data { get; private set; }

        /// <summary> Number of bytes received. </summary>
        public int Size
        {
            get { return Data.Length; }
        }

        /// <summary> Sender of the datagram. </summary>
        public EndPoint RemoteEndPoint { get; private set; }

        /// <summary> Sender of the datagram as an IP endpoint. </summary>
        public IPEndPoint IPEndPoint
        {
            get { return RemoteEndPoint as IPEndPoint; }
        }
    }
}
