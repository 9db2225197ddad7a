/*
 * Static helpers that walk a tree of IDevice objects through each device's Devices collection.
 * They find a device by UDN or device type, collect UDNs or matching devices, and locate the first
 * device in the tree that offers a given service. The recursive searches check the current device
 * first and then each child in order, depth first, so the first match in that order wins. The
 * class also holds the process-wide UPnP timeout and the default header text; Action's overloads
 * without a timeout read UpnpTimeout.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Renvetec.Core;

namespace Renvetec.UPnP
{
    public sealed class Common
    {
        public static readonly string SecurityModeUDN = "uuid:5d26b142-d186-45ad-b67e-0f849ec05455";


        /// <summary>
        /// Shared by all callers; the setter passes new values to ArgHelper.AssertGreaterThan
        /// against 0 before storing them.
        /// </summary>
        private static int _upnpTimeout = 60000;
        /// <summary>
        /// SecurityModeUDN is declared above this field, so it is already set when this string is
        /// formatted during static initialization; assigning DefaultHeader later replaces the whole
        /// string.
        /// </summary>
        public static string _defaultHeader = string.Format("<userID>0</userID><UCN>{0}</UCN>", SecurityModeUDN);

        public static int UpnpTimeout {
            get { return _upnpTimeout; }
            set
            {
                ArgHelper.AssertGreaterThan(value, "UpnpTimeout", 0);
                _upnpTimeout = value;
            }
        }

        public static string DefaultHeader
        {
            get { return _defaultHeader; }
            set 
            {
                _defaultHeader = value;
            }
        }

        /// <summary>
        /// Get a device with a specified UDN, starting at the device at the top of the tree
        /// </summary>
        public static IDevice GetDeviceByUDN(IDevice device, string udn)
        {
            ArgHelper.AssertNotNull(device, "device");
            ArgHelper.AssertNotNull(udn, "udn");
            // Checks the given device before its children, so a matching root is returned
            // directly; null means nothing in the subtree matched.
            if (device.UDN == udn) return device;

            foreach (IDevice d in device.Devices)
            {
                IDevice found;
                if ((found = GetDeviceByUDN(d, udn)) != null)
                    return found;
            }

            return null;
        }

        /// <summary>
        /// Gets the UDNs of the device and any child devices whose type is one of the given types (all when none are given)
        /// </summary>
        public static void GetDeviceUdns(ArrayList list, IDevice device, string[] deviceTypes)
        {
            // A null or empty type list adds every device's UDN; otherwise the device type must
            // equal one of the entries exactly.
            if (deviceTypes == null || deviceTypes.Length == 0 || (System.Array.IndexOf(deviceTypes, device.DeviceType) != -1))
                list.Add(device.UDN);

            foreach (IDevice d in device.Devices)
                GetDeviceUdns(list, d, deviceTypes);
        }


        /// <summary>
        /// Gets the UDN of the device and any child devices
        /// </summary>
        public static void GetDeviceUdns(ArrayList list, IDevice device)
        {
            list.Add(device.UDN);

            foreach (IDevice d in device.Devices)
                GetDeviceUdns(list, d);
        }

        /// <summary>
        /// Takes the text after the last ':device:' up to the next colon. For example,
        /// urn:schemas-upnp-org:device:MediaRenderer:1 gives MediaRenderer. With no following
        /// colon, the rest of the string is returned, and without ':device:' the full type is
        /// returned after ArgHelper.Break.
        /// </summary>
        public static string GetSimpleDeviceType(IDevice device)
        {
            string type = device.DeviceType;
            const string devstr = ":device:";
            int i = type.LastIndexOf(devstr);
            if (i >= 0)
            {
                i += devstr.Length;
                int j = type.IndexOf(":", i);
                if (j < 0)
                    return type.Substring(i);
                else
                    return type.Substring(i, j - i);
            }
            ArgHelper.Break();
            return type;
        }

        public static IService GetServiceOrThrow(IDevice device, string serviceURN)
        {
            IService svc = Common.GetService(device, serviceURN);
            if (svc == null)
            {
                throw new ServiceNotFoundException(serviceURN, device.ToString());
            }
            return svc;
        }

        /// <summary>
        /// Asks the device itself first, then searches children depth first, and returns null when
        /// nothing in the subtree offers serviceURN; GetServiceOrThrow turns that null into a
        /// ServiceNotFoundException.
        /// </summary>
        public static IService GetService(IDevice device, string serviceURN)
        {
            ArgHelper.AssertNotNull(device, "device");
            ArgHelper.AssertNotNull(serviceURN, "serviceURN");

            IService svc = device.GetService(serviceURN);
            if (svc != null)
                return svc;

            foreach (IDevice d in device.Devices)
            {
                IService found;
                if ((found = GetService(d, serviceURN)) != null)
                    return found;
            }
            return null;
        }

        #region HasDevice
        public static bool HasDevice(IDevice device, string urn)
        {
            return (GetDevice(device, urn) != null);
        }
        #endregion

        #region GetDevice
        /// <summary>
        /// Compares DeviceType to urn exactly and returns the first match in depth-first order, the
        /// root included.
        /// </summary>
        public static IDevice GetDevice(IDevice device, string urn)
        {
            ArgHelper.AssertNotNull(device, "device");
            ArgHelper.AssertNotNull(urn, "urn");

            if (device.DeviceType == urn)
                return device;

            foreach (IDevice d in device.Devices)
            {
                IDevice found;
                if ((found = GetDevice(d, urn)) != null)
                    return found;
            }
            return null;
        }

        public static IEnumerable<IDevice> GetChildDevices(IDevice device)
        {
            ArgHelper.AssertNotNull(device, "device");

            return device.RecursiveTreeEnumerator(d => d.Devices);
        }

        /// <summary>
        /// A null or empty urn returns the GetChildDevices result unfiltered; otherwise the Where
        /// filter is deferred and runs when the result is enumerated.
        /// </summary>
        public static IEnumerable<IDevice> GetChildDevices(IDevice device, string urn)
        {
            IEnumerable<IDevice> devices = GetChildDevices(device);
            
            if (string.IsNullOrEmpty(urn))
                return devices;

            return devices.Where(d => d.DeviceType == urn);
        }

        /// <summary>
        /// Collects every matching device, the root included, in depth-first order into an
        /// ArrayList, then copies it into a typed list.
        /// </summary>
        public static List<IDevice> GetDevices(IDevice device, string urn)
        {
            ArgHelper.AssertNotNull(device, "device");
            ArgHelper.AssertNotNull(urn, "urn");

            var devices = new ArrayList();
            GetDevicesInternal(devices, device, urn);
            return devices.Cast<IDevice>().ToList();
        }

        private static void GetDevicesInternal(IList devices, IDevice device, string urn)
        {
            if (device.DeviceType == urn)
                devices.Add(device);

            foreach (IDevice d in device.Devices)
                GetDevicesInternal(devices, d, urn);
        }
        #endregion
    }
}
