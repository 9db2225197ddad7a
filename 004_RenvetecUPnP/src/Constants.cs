using System.Net;

namespace Renvetec.UPnP
{
    /// <summary>
    /// Static constants used by UPnP
    /// </summary>
    public sealed class Constants
    {
        public const int
                         /// <summary>
                         /// The default port used for UPnP
                         /// </summary>
                         DefaultUPnPPort = 1900,
        /// <summary>
        /// The default timeout used in UPnP operations
        /// </summary>
                         DefaultUPnPTimeout = 60000;

        /// <summary>
        /// Search target in UPnP messages, used to search for all UPnP devices and services
        /// </summary>
        public const string SSDPAll = "ssdp:all";
        /// <summary>
        /// Search target in UPnP messages, used to search for all root UPnP devices
        /// </summary>
        public const string SSDPRootDevices = "upnp:rootdevice";

        /// <summary>
        /// The default built-in UPnP IP address
        /// </summary>
        public static readonly IPAddress UPnPAddress = IPAddress.Parse("239.255.255.250");

        /// <summary>
        /// IPv6 LinkLocal address
        /// </summary>
        public static readonly IPAddress IPv6LinkLocalAddress = IPAddress.Parse("FF02::C");

        /// <summary>
        /// IPv6 SiteLocal address
        /// </summary>
        public static readonly IPAddress IPv6SiteLocalAddress = IPAddress.Parse("FF05::C");

        /// <summary>
        /// IPv6 OrganizationLocal address
        /// </summary>
        public static readonly IPAddress IPv6OrganizationLocalAddress = IPAddress.Parse("FF08::C");

        /// <summary>
        /// IPv6 Global address
        /// </summary>
        public static readonly IPAddress IPv6GlobalAddress = IPAddress.Parse("FF0E::C");
    }
}
