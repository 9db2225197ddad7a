/*
 * Stores each device's reported state as this accessor's value, keyed by device UDN. Flags
 * requests state data for basic devices, and ParseResults copies the state from each returned
 * result.
 */
using System;
using SeldaVio.Renvetec;

namespace SeldaVio
{
    public class SmDeviceStateAccessor : SmAttributeAccessor
    {
        public static string DefaultAttribute = "state";
        public SmDeviceStateAccessor()
            : base(DefaultAttribute, new string[] { "urn:schemas-upnp-org:device:Basic:1" })
        { }

        public override void ParseResults(DeviceResults results)
        {
            foreach (DeviceResult result in results)
                SetValueInternal(result.UDN, result.DeviceState);
        }

        public override GetDevicesFlags Flags
        {
            get
            {
                return GetDevicesFlags.State;
            }
        }
    }
}
