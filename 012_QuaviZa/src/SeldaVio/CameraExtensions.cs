using Renvetec.Framework;
using Renvetec.UPnP;
using Renvetec.UPnP.UPnPServices;

namespace SeldaVio
{
    public static class CameraExtensions
    {
        /// <summary>
        /// The camera over the device's StreamConfiguration:1 service (its own, else the first in
        /// its embedded devices); null when it has none.
        /// </summary>
        public static ICamera GetCamera(this IDevice device)
        {
            var service = Common.GetService(device, StreamConfiguration.ServiceType);
            return service == null ? null : new Camera(device, service);
        }
    }
}
