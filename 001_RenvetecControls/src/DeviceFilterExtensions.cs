using System.Collections.Generic;
using SeldaVio;
using SeldaVio.Renvetec;

namespace Renvetec.Controls
{
    public static class DeviceFilterExtensions
    {
        /// <summary>
        /// The name the device-list views call IDeviceFilter.FilterRenvetecDevices by.
        /// </summary>
        public static IEnumerable<RenvetecDevice> EnumerateFilteredDevices(this IDeviceFilter filter, IEnumerable<RenvetecDevice> devices)
        {
            return filter.FilterRenvetecDevices(devices);
        }
    }
}
