using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using SeldaVio.Renvetec;

namespace SeldaVio
{
    public interface IDeviceList : IEnumerable<RenvetecDevice>
    {
        /// <summary>
        /// Raised for each add, state change, property change, removal or clear of the list.
        /// </summary>
        event EventHandler<DeviceListNotificationEventArgs> CollectionChanged;

        /// <summary>
        /// The same notifications as CollectionChanged, as an observable.
        /// </summary>
        IObservable<DeviceListNotificationEventArgs> Changed { get; }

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
        IEnumerable<DevicePair> GetDevicePairs(string deviceType);
        /// <summary>
        /// Null when no device with this root UDN is listed.
        /// </summary>
        RenvetecDevice GetDevice(string udn);
        void MakeDevicesOffline(IPAddress address);
    }

    /// <summary>
    /// The device list with the members that change it.
    /// </summary>
    public interface IDeviceListBloated : IDeviceList
    {
        RenvetecDevice SystemManager { get; }
        void RefreshDevice(RenvetecDevice device);
        void RemoveDevice(RenvetecDevice device);
        void UpdateUdn(RenvetecDevice device, string udn);
    }

    /// <summary>
    /// The device list with the System Manager search.
    /// </summary>
    public interface ISystemManagerDeviceList : IDeviceList
    {
        RenvetecDevice SystemManager { get; }
        bool SearchOfflineDevices { get; set; }
        void SmGetDevicesAsync();
        event EventHandler SmSearchComplete;
    }

    public interface IDeviceFilterProvider
    {
        IDeviceFilter DeviceFilter { get; }
        /// <summary>
        /// Gives the new filter each time it changes.
        /// </summary>
        IObservable<IDeviceFilter> Changed { get; }
    }

    public interface IDeviceFilterFactory
    {
        IDeviceFilter Create(FilterType filterType, FilterMethod filterMethod, string value);
    }

    /// <summary>
    /// Keeps the listed devices between runs.
    /// </summary>
    public interface IDeviceCache
    {
        bool Enabled { get; set; }
    }

    public interface IRecorderList
    {
        IEnumerable<RenvetecDevice> GetRecorders();
        /// <summary>
        /// The recorders whose device tree holds the UDN.
        /// </summary>
        IEnumerable<RenvetecDevice> GetRecordersByUdn(string udn);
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
        Cleared,

        Add = Added,
        AddedToList = Added,
        ItemAdded = Added,
        Found = Online,
        Lost = Offline,
        Remove = Removed,
        ItemRemoved = Removed,
        Clear = Cleared,
        ListCleared = Cleared
    }
}
