using System;
using Renvetec.Net;

namespace Renvetec.UPnP
{
    /// <summary>
    /// One SSDP announcement (NOTIFY ssdp:alive / ssdp:byebye) or search response (HTTP 200 to an
    /// M-SEARCH), read from its headers.
    /// </summary>
    public class SSDPResponseEventArgs : EventArgs
    {
        public SSDPResponseEventArgs(HttpMessage message)
        {
            if (message == null) throw new ArgumentNullException("message");
            Message = message;
            Location = Tag(message, "LOCATION");
            Usn = Tag(message, "USN");
            SearchType = Tag(message, "ST");
            var nt = Tag(message, "NT");
            // A NOTIFY names its type in NT, a search response in ST.
            Type = !string.IsNullOrEmpty(nt) ? nt : SearchType;
            // "uuid:1234::upnp:rootdevice" gives "uuid:1234"; a USN without a type is the UDN itself.
            var i = Usn.IndexOf("::", StringComparison.Ordinal);
            UDN = i >= 0 ? Usn.Substring(0, i) : Usn;
            IsService = Type.IndexOf(":service:", StringComparison.OrdinalIgnoreCase) >= 0;
            IsAvailable = !string.Equals(Tag(message, "NTS"), "ssdp:byebye", StringComparison.OrdinalIgnoreCase);
        }

        private static string Tag(HttpMessage message, string name)
        {
            return message.GetTag(name);
        }

        public HttpMessage Message { get; private set; }

        /// <summary>URL of the root device description (LOCATION); empty in a byebye.</summary>
        public string Location { get; private set; }

        public string Usn { get; private set; }

        public string UDN { get; private set; }

        /// <summary>NT of a NOTIFY, or ST of a search response.</summary>
        public string Type { get; private set; }

        /// <summary>ST of a search response; empty for a NOTIFY.</summary>
        public string SearchType { get; private set; }

        public bool IsService { get; private set; }

        /// <summary>False only for ssdp:byebye.</summary>
        public bool IsAvailable { get; private set; }
    }
}
