/*
 * Extension methods on RenvetecDevice that pair it with those of its child devices that pass a
 * test, either a caller's predicate or an exact match on device type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeldaVio.Renvetec
{
    public static class RenvetecDeviceExtentions
    {
        public static IEnumerable<DevicePair> GetDevicePairs( this RenvetecDevice renvetecDevice, Func<global::Renvetec.UPnP.IDevice,bool> predicate) {

            // The query runs lazily, so the children are fetched and the predicate applied only
            // when the result is enumerated, and again on each enumeration.
            return from child in global::Renvetec.UPnP.Common.GetChildDevices(renvetecDevice.Device)
                   where predicate(child)
                   select new DevicePair(renvetecDevice,child);
        }

        public static IEnumerable<DevicePair> GetDevicePairs( this RenvetecDevice renvetecDevice, string urn )
        {
            // The comparison is exact and case-sensitive string equality on DeviceType.
            return renvetecDevice.GetDevicePairs( device => device.DeviceType == urn );
        }

        public static bool IsPeregrineCamera( this global::Renvetec.UPnP.IDevice device )
        {
            // Delegates to RenvetecCommon.IsPeregrineCamera so it can be called as an extension on
            // any IDevice.
            return RenvetecCommon.IsPeregrineCamera( device );
        }
    }
}
