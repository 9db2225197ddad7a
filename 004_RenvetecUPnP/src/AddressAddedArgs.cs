using System;
using System.Collections.Generic;
using System.Net;

namespace Renvetec.UPnP
{
    /// <summary>
    /// A local address that came up. Handlers add the ports SSDP should also listen on at that
    /// address.
    /// </summary>
    public class AddressAddedArgs : EventArgs
    {
        public AddressAddedArgs(IPAddress address)
        {
            IPAddress = address;
            Ports = new List<int>();
        }

        public IPAddress IPAddress { get; private set; }

        public List<int> Ports { get; private set; }
    }
}
