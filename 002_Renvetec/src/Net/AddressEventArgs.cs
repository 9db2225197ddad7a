/*
 * Event arguments that carry one IP address, checked with AssertNotNull when built and exposed
 * read-only as IPAddress.
 */
using System;
using System.Net;
using Renvetec.Core;

namespace Renvetec.Net {
    public class AddressEventArgs : EventArgs {
        private readonly IPAddress _address;

        public AddressEventArgs(IPAddress address) {
            address.AssertNotNull("address");
            _address = address;
        }

        public IPAddress IPAddress {
            get { return _address; }
        }
    }
}
