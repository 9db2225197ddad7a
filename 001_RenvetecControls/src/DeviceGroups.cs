using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SeldaVio.Renvetec;

namespace Renvetec.Controls
{
    /// <summary>
    /// The devices that share one group name (a model, a device type...).
    /// </summary>
    public class DeviceGroup : IGrouping<string, DevicePair>
    {
        private readonly DevicePair[] _devices;

        public DeviceGroup(string key, IEnumerable<DevicePair> devices)
        {
            Key = key;
            _devices = devices.ToArray();
        }

        public string Key { get; private set; }

        public IEnumerator<DevicePair> GetEnumerator()
        {
            return ((IEnumerable<DevicePair>)_devices).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class DeviceGroups
    {
        /// <summary>
        /// Groups the devices by the name groupName gives each one. The devices are read once,
        /// here, so the groups are a snapshot of the list.
        /// </summary>
        public static IEnumerable<DeviceGroup> CreateGroups(IEnumerable<DevicePair> devices, Func<DevicePair, string> groupName)
        {
            return devices.GroupBy(groupName).Select(group => new DeviceGroup(group.Key, group)).ToArray();
        }
    }
}
