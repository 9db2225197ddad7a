using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using SeldaVio.Renvetec;
using Renvetec.UPnP;

namespace SeldaVio {
  /// <summary>
  /// Decorator over another device list. Subclasses override the Filter methods to hide devices,
  /// and every query passes through them.
  /// </summary>
  public class FilteredDeviceList : IDeviceList, IEnumerable<RenvetecDevice>, System.Collections.IEnumerable {
    private IDeviceList _deviceList;

    public FilteredDeviceList(IDeviceList deviceList) {
      _deviceList = deviceList;
    }

    /// <summary>
    /// The wrapped list's own event: a handler is attached to the wrapped list, so it is held only
    /// until its subscriber removes it.
    /// </summary>
    public event EventHandler<DeviceListNotificationEventArgs> CollectionChanged {
      add { _deviceList.CollectionChanged += value; }
      remove { _deviceList.CollectionChanged -= value; }
    }

    public IEnumerable<DevicePair> GetDevicePairs() {
      // Copies the pairs eagerly, but the filter still runs lazily when the caller enumerates.
      List<DevicePair> list = _deviceList.GetDevicePairs().ToList();
      return list.Where(FilterDevicePair);
    }

    public IEnumerable<DevicePair> GetDevicePairs(IDeviceFilter filter, string deviceType) {
      // The inner filter runs first; these overrides only narrow its result further.
      return _deviceList.GetDevicePairs(filter, deviceType).Where(FilterDevicePair);
    }

    public IEnumerable<DevicePair> GetDevicePairs(string deviceType) {
      return _deviceList.GetDevicePairs(deviceType).Where(FilterDevicePair);
    }

    /// <summary>
    /// The wrapped list's notifications for devices that pass the filter, and those without a
    /// device.
    /// </summary>
    public IObservable<DeviceListNotificationEventArgs> Changed {
      get { return _deviceList.Changed.Where(e => e.RenvetecDevice == null || FilterRenvetecDevice(e.RenvetecDevice)); }
    }

    /// <summary>
    /// A listed device the filter hides reads as absent.
    /// </summary>
    public RenvetecDevice GetDevice(string udn) {
      var device = _deviceList.GetDevice(udn);
      return device != null && FilterRenvetecDevice(device) ? device : null;
    }

    public void MakeDevicesOffline(System.Net.IPAddress address) {
      _deviceList.MakeDevicesOffline(address);
    }

    public IEnumerable<RenvetecDevice> GetRenvetecDevices() {
      return _deviceList.GetRenvetecDevices().Where(FilterRenvetecDevice);
    }

    public IEnumerable<RenvetecDevice> GetRenvetecDevices(IDeviceFilter filter) {
      return _deviceList.GetRenvetecDevices(filter).Where(FilterRenvetecDevice);
    }

    /// <summary>
    /// A pair passes only if both its device and its Renvetec device pass. It stops at the first
    /// rejection.
    /// </summary>
    protected virtual bool FilterDevicePair(DevicePair pair) {
      bool mainDeviceFilter = FilterDevice(pair.Device);
      if (!mainDeviceFilter) return false;

      bool renvetecDeviceFilter = FilterRenvetecDevice(pair.RenvetecDevice);
      if (!renvetecDeviceFilter) return false;

      return true;
    }

    /// <summary>
    /// Default accepts everything.
    /// </summary>
    protected virtual bool FilterRenvetecDevice(RenvetecDevice device) {
      return true;
    }

    /// <summary>
    /// Default accepts everything.
    /// </summary>
    protected virtual bool FilterDevice(IDevice device) {
      return true;
    }

    #region IEnumerable<RenvetecDevice> Members

    /// <summary>
    /// Enumerates the filtered devices fresh on each call, so results reflect the wrapped list at
    /// that moment.
    /// </summary>
    public IEnumerator<RenvetecDevice> GetEnumerator() {
      return this.GetRenvetecDevices().GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return this.GetEnumerator();
    }

    #endregion
  }
}
