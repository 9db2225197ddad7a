using System;
using System.Collections.Specialized;

namespace Renvetec.UPnP
{
    /// <summary>
    /// The body-level part of a SOAP call: the action element's name, the header entries and the
    /// in-arguments in order. A zero Timeout means Common.UpnpTimeout.
    /// </summary>
    internal class SoapRequest
    {
        public SoapRequest()
        {
            Headers = new NameValueCollection();
            Arguments = new NameValueCollection();
        }

        public string Name { get; set; }

        public NameValueCollection Headers { get; set; }

        public NameValueCollection Arguments { get; set; }

        public TimeSpan Timeout { get; set; }
    }
}
