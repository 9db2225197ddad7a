/*
 * Extension lookups over a sequence of RenvetecDevice entries, matching either by UDN or by IP
 * address. The UDN lookups skip entries whose Device is null and leave the match itself to
 * Common.GetDeviceByUDN. Each lookup returns null or an empty array when nothing matches.
 */
using System;
using System.Collections.Generic;
using Renvetec.Core;
using System.Net;
using SeldaVio.Renvetec;
using System.Linq;
using Renvetec.UPnP;

namespace SeldaVio {
  public static class DeviceListExtensions {
    /// <summary>
    /// Returns the entry whose Device yields a match, not the matched IDevice itself;
    /// GetChildDevice returns that IDevice instead.
    /// </summary>
    public static RenvetecDevice GetRenvetecDeviceByChildUdn(this IEnumerable<RenvetecDevice> list, string udn) {
      foreach (RenvetecDevice device in list) {
        if (device.Device == null) continue;

        IDevice d = Common.GetDeviceByUDN(device.Device, udn);
        if (d != null) return device;
      }

      return null;
    }

    public static IDevice GetChildDevice(this IEnumerable<RenvetecDevice> list, string udn) {
        // Walks an array copy of the sequence rather than the sequence itself; the first entry in
        // order that yields a match wins.
        foreach (RenvetecDevice device in list.ToArray()) {
            if (device.Device == null) continue;

            IDevice d = Common.GetDeviceByUDN(device.Device, udn);
            if (d != null) return d;
        }

        return null;
    }

    public static RenvetecDevice[] GetDevices(this IEnumerable<RenvetecDevice> list, IPAddress address) {
      // A null address gives an empty array rather than null. Several entries can share one
      // address, so all matches are collected in list order.
      if (address == null) return new RenvetecDevice[0];
      List<RenvetecDevice> devices = new List<RenvetecDevice>();
      foreach (RenvetecDevice item in list) {
        if (address.Equals(item.IPAddress)) devices.Add(item);
      }

      return devices.ToArray();
    }

    public static RenvetecDevice GetDevice(this IEnumerable<RenvetecDevice> list, IPAddress ip) {
      foreach (RenvetecDevice item in list) {
        // Compares from the entry's side and returns only the first entry in list order with an
        // equal address.
        if (item.IPAddress.Equals(ip)) return item;
      }

      return null;
    }
  }
}
