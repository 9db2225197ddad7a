/*
 * Event arguments that pair a received byte buffer with the remote endpoint it came from; both are
 * checked with AssertNotNull, and the array is stored as given, not copied.
 */
using System;
using System.Net;
using Renvetec.Core;

namespace Renvetec.Net {
    public class DataReceivedArgs : EventArgs {
        public readonly byte[] Buffer;
        public readonly IPEndPoint RemoteEndPoint;

        public DataReceivedArgs(byte[] buff, IPEndPoint remoteEP) {
            buff.AssertNotNull("buff");
            remoteEP.AssertNotNull("remoteEP");
            Buffer = buff;
            RemoteEndPoint = remoteEP;
        }
    }
}
