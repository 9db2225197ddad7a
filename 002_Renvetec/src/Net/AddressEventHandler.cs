/*
 * Declares handler delegates for address events and received UDP data.
 */
using System;

namespace Renvetec.Net
{
    public delegate void AddressEventHandler (Object sender, AddressEventArgs e);

    public delegate void DataReceivedHandler (object sender, UdpBuffer buffer);
}
