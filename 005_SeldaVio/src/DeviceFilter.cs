using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Renvetec.UPnP;
using SeldaVio.Renvetec;

namespace SeldaVio
{
    /// <summary>
    /// Matches devices on one property (FilterType) against Value by FilterMethod. For DeviceType a
    /// device matches when its own type or the type of any device in its tree matches.
    /// </summary>
    public class DeviceFilter : IDeviceFilter
    {
        public FilterType FilterType { get; set; }
        public FilterMethod FilterMethod { get; set; }
        public string Value { get; set; }

        public IEnumerable<RenvetecDevice> FilterRenvetecDevices(IEnumerable<RenvetecDevice> devices)
        {
            return devices.Where(IsMatch);
        }

        /// <summary>
        /// Items that are not RenvetecDevices are left out.
        /// </summary>
        public ArrayList Filter(ICollection devices)
        {
            var result = new ArrayList();
            foreach (var item in devices)
            {
                var device = item as RenvetecDevice;
                if (device != null && IsMatch(device))
                    result.Add(device);
            }
            return result;
        }

        public bool IsMatch(RenvetecDevice device)
        {
            if (device == null)
                return false;
            if (FilterMethod == FilterMethod.AcceptAll)
                return true;

            switch (FilterType)
            {
                case FilterType.DeviceType:
                    if (IsMatch(device.DeviceType))
                        return true;
                    var upnpDevice = device.Device;
                    return upnpDevice != null && Common.GetChildDevices(upnpDevice).Any(d => IsMatch(d.DeviceType));
            }
            return false;
        }

        /// <summary>
        /// IsExactly compares exactly; StartsWith and Contains ignore case; Regex searches with
        /// Value as the pattern. A null string matches only AcceptAll.
        /// </summary>
        public bool IsMatch(string value)
        {
            if (FilterMethod == FilterMethod.AcceptAll)
                return true;
            if (value == null)
                return false;

            var filter = Value ?? string.Empty;
            switch (FilterMethod)
            {
                case FilterMethod.StartsWith:
                    return value.StartsWith(filter, StringComparison.OrdinalIgnoreCase);
                case FilterMethod.Contains:
                    return value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                case FilterMethod.IsExactly:
                    return value == filter;
                case FilterMethod.Regex:
                    return Regex.IsMatch(value, filter);
            }
            return false;
        }
    }

    public class DeviceFilterFactory : IDeviceFilterFactory
    {
        public IDeviceFilter Create(FilterType filterType, FilterMethod filterMethod, string value)
        {
            return new DeviceFilter { FilterType = filterType, FilterMethod = filterMethod, Value = value };
        }
    }
}
