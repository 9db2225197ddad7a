using System.Collections.Specialized;

namespace Renvetec.UPnP
{
    /// <summary>
    /// A successful SOAP reply: the response element's name (e.g. "GetVolumeResponse") and its
    /// child elements as out-arguments, in document order.
    /// </summary>
    internal class SoapResponse
    {
        public SoapResponse()
        {
            Name = string.Empty;
            OutputArguments = new NameValueCollection();
        }

        public string Name { get; set; }

        public NameValueCollection OutputArguments { get; private set; }
    }
}
