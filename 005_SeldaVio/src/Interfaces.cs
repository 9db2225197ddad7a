using System;
using System.Collections;
using System.Collections.Generic;
using SeldaVio.Renvetec;

namespace SeldaVio
{
    public interface IDeviceList : IEnumerable<RenvetecDevice>
    {
        /// <summary>
        /// Raised for each add, state change, property change, removal or clear of the list.
        /// </summary>
        event EventHandler<DeviceListNotificationEventArgs> CollectionChanged;

        IEnumerable<RenvetecDevice> GetRenvetecDevices();
        /// <summary>
        /// The filter only narrows the result; the list itself is left as it is.
        /// </summary>
        IEnumerable<RenvetecDevice> GetRenvetecDevices(IDeviceFilter filter);
        IEnumerable<DevicePair> GetDevicePairs();
        /// <summary>
        /// Both the filter and the device type restrict which pairs come back.
        /// </summary>
        IEnumerable<DevicePair> GetDevicePairs(IDeviceFilter filter, string deviceType);
    }

    public interface IDeviceFilter
    {
        IEnumerable<RenvetecDevice> FilterRenvetecDevices(IEnumerable<RenvetecDevice> devices);
        /// <summary>
        /// Non-generic form of the filter, for callers holding plain collections.
        /// </summary>
        ArrayList Filter(ICollection devices);
        bool IsMatch(RenvetecDevice device);
        /// <summary>
        /// Matches a single string with the same rule used for devices.
        /// </summary>
        bool IsMatch(string value);
    }

    public interface IRenvetecDeviceDisplayInfo
    {
        /// <summary>
        /// When set, devices synced to the System Manager and registered ones are shown as one
        /// entry.
        /// </summary>
        bool MergeSMSyncedAndRegistered { get; }

        bool RenvetecMode { get; }
    }

    /// <summary>
    /// Describes a specific type of notification action.
    /// </summary>
    public enum DeviceListNotificationAction
    {
        /// <summary>
        /// The device was added to the list for the first time.
        /// </summary>
        Added = 0,

        /// <summary>
        /// The device transitioned from Offline to Online state.
        /// </summary>
        Online,

        /// <summary>
        /// The device transitioned from Online to Offline state.
        /// </summary>
        Offline,

        /// <summary>
        /// A property of the device within the list was changed.
        /// </summary>
        Changed,

        /// <summary>
        /// The device is no longer found within the list.
        /// </summary>
        Removed,

        /// <summary>
        /// Indicates the list is cleared.
        /// </summary>
        Cleared
    }
}
