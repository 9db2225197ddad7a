using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Renvetec.Core;
using Renvetec.Net;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;

namespace SeldaVio
{
    /// <summary>
    /// Device helpers: the SOAP actions the program sends to a unit, what kind of unit a device
    /// tree is, and the UPnP objects (control point, factory, network) that the device list and
    /// registration share.
    /// </summary>
    /// <remarks>
    /// SOAP actions, all on urn:schemas-dranetia-com:service:...; a service is looked up in the
    /// given device's subtree first, then in its whole unit:
    /// DranetiaConfiguration:1 - GetConfiguration (out dranetiaConfig), SetConfiguration (in
    /// dranetiaConfig), GetVersion (out version), IsRegistered (out isRegistered), IsSynced (out
    /// isSynced), ResetSecurity, ResetSynced, Restart, Identify, GetTTL (out ttl), SetTTL (in ttl),
    /// SetDescription (in descriptionURL).
    /// CameraConfiguration:1 / EncoderConfiguration:1 - GetConfiguration (out cameraConfig /
    /// encoderConfig), SetConfiguration (in the same).
    /// SoftwareUpdate:1 - Update (in manifestURL, packageURL), GetModules (out moduleCatalog).
    /// VideoOutput:1 / AudioOutput:1 - Query (in streamQuery, out streamCatalog),
    /// GetStreamParameters (in sessionId, out streamParameters).
    /// Flags come back as "1"/"0" (or "true"/"false").
    /// </remarks>
    public static class RenvetecCommon
    {
        public const string DranetiaConfigurationService = "urn:schemas-dranetia-com:service:DranetiaConfiguration:1";
        public const string CameraConfigurationService = "urn:schemas-dranetia-com:service:CameraConfiguration:1";
        public const string EncoderConfigurationService = "urn:schemas-dranetia-com:service:EncoderConfiguration:1";
        public const string SoftwareUpdateService = "urn:schemas-dranetia-com:service:SoftwareUpdate:1";
        public const string VideoOutputService = "urn:schemas-dranetia-com:service:VideoOutput:1";
        public const string AudioOutputService = "urn:schemas-dranetia-com:service:AudioOutput:1";
        public const string StreamConfigurationService = "urn:schemas-dranetia-com:service:StreamConfiguration:1";

        public const string CameraDevice = "urn:schemas-dranetia-com:device:Camera:1";
        public const string RecorderDevice = "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1";
        public const string StorageDevice = "urn:schemas-dranetia-com:device:NSD:1";
        public const string SystemManagerDevice = "urn:schemas-dranetia-com:device:SystemManagerDevice:1";
        public const string VirtualDevice = "urn:schemas-dranetia-com:device:VirtualDevice:1";

        #region Shared UPnP objects

        private static readonly object SharedLock = new object();
        private static INetworkInfo _networkInfo;
        private static IUpnpFactory _factory;
        private static ISmartControlPoint _controlPoint;

        /// <summary>
        /// The machine's addresses, created on first use unless set before.
        /// </summary>
        public static INetworkInfo NetworkInfo
        {
            get { lock (SharedLock) return _networkInfo ?? (_networkInfo = new global::Renvetec.Net.NetworkInfo()); }
            set { lock (SharedLock) _networkInfo = value; }
        }

        public static IUpnpFactory Factory
        {
            get { lock (SharedLock) return _factory ?? (_factory = new UpnpFactory()); }
            set { lock (SharedLock) _factory = value; }
        }

        /// <summary>
        /// The one control point of the program, over Factory and NetworkInfo unless set before.
        /// </summary>
        public static ISmartControlPoint ControlPoint
        {
            get
            {
                lock (SharedLock)
                    return _controlPoint ?? (_controlPoint = new SmartControlPoint(Factory, new SsdpProvider(NetworkInfo)));
            }
            set { lock (SharedLock) _controlPoint = value; }
        }

        /// <summary>
        /// Loads the description at the URL; null when it cannot be loaded.
        /// </summary>
        public static IDevice LoadDescription(string url, bool readScpd = false)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
                return null;
            var root = Factory.FromDescription(uri, Common.UpnpTimeout, readScpd);
            return root == null ? null : root.RootDevice;
        }

        #endregion

        #region SOAP actions

        public static string GetVersion(IDevice device)
        {
            return Invoke(device, DranetiaConfigurationService, "GetVersion").GetArgumentValue("version");
        }

        public static bool IsRegistered(IDevice device)
        {
            return ToBool(Invoke(device, DranetiaConfigurationService, "IsRegistered").GetArgumentValue("isRegistered"));
        }

        public static bool IsSynced(IDevice device)
        {
            return ToBool(Invoke(device, DranetiaConfigurationService, "IsSynced").GetArgumentValue("isSynced"));
        }

        public static void ResetSecurity(IDevice device)
        {
            Invoke(device, DranetiaConfigurationService, "ResetSecurity");
        }

        public static void ResetSynced(IDevice device)
        {
            Invoke(device, DranetiaConfigurationService, "ResetSynced");
        }

        public static void Restart(IDevice device)
        {
            Invoke(device, DranetiaConfigurationService, "Restart");
        }

        public static void Identify(this IDevice device)
        {
            Invoke(device, DranetiaConfigurationService, "Identify");
        }

        public static int GetTTL(IDevice device)
        {
            return int.Parse(Invoke(device, DranetiaConfigurationService, "GetTTL").GetArgumentValue("ttl").Trim());
        }

        /// <summary>
        /// With restart the device's service is restarted afterwards so the new TTL takes effect.
        /// </summary>
        public static void SetTTL(IDevice device, int ttl, bool restart)
        {
            Invoke(device, DranetiaConfigurationService, "SetTTL", "ttl", ttl.ToString());
            if (restart)
                Restart(device);
        }

        /// <summary>
        /// Tells the device to fetch its new description from this PC: the path is relative to the
        /// local HTTP root device, served on the first of its end points that suits the device.
        /// </summary>
        public static void SetDescription(IDevice device, string relativePath, IPEndPoint[] localEndPoints)
        {
            Invoke(device, DranetiaConfigurationService, "SetDescription",
                "descriptionURL", GetLocalUrl(device, relativePath, localEndPoints));
        }

        public static void SetDranetiaConfiguration(IDevice device, string xml)
        {
            Invoke(device, DranetiaConfigurationService, "SetConfiguration", "dranetiaConfig", xml);
        }

        public static string GetCameraConfiguration(this IDevice camera)
        {
            return Invoke(camera, CameraConfigurationService, "GetConfiguration").GetArgumentValue("cameraConfig");
        }

        public static void SetCameraConfiguration(this IDevice camera, string xml)
        {
            Invoke(camera, CameraConfigurationService, "SetConfiguration", "cameraConfig", xml);
        }

        public static string GetEncoderConfiguration(this IDevice encoder)
        {
            return Invoke(encoder, EncoderConfigurationService, "GetConfiguration").GetArgumentValue("encoderConfig");
        }

        public static void SetEncoderConfiguration(this IDevice encoder, string xml)
        {
            Invoke(encoder, EncoderConfigurationService, "SetConfiguration", "encoderConfig", xml);
        }

        /// <summary>
        /// Starts a software update: the device fetches the manifest and the package from this
        /// PC's HTTP root device. False when the device refuses (SOAP fault).
        /// </summary>
        public static bool Update(IDevice device, string manifestPath, string packagePath, IPEndPoint[] localEndPoints)
        {
            try
            {
                Invoke(device, SoftwareUpdateService, "Update",
                    "manifestURL", GetLocalUrl(device, manifestPath, localEndPoints),
                    "packageURL", GetLocalUrl(device, packagePath, localEndPoints));
                return true;
            }
            catch (SoapException ex)
            {
                ErrorLog.WriteEntry("Software update was refused by the device.", ex);
                return false;
            }
        }

        /// <summary>
        /// The module catalog of the software installed on the device.
        /// </summary>
        public static ModuleCatalog GetModules(this IDevice device)
        {
            var xml = Invoke(device, SoftwareUpdateService, "GetModules").GetArgumentValue("moduleCatalog");
            var catalog = new ModuleCatalog();
            catalog.ReadModuleCatalog(xml);
            return catalog;
        }

        /// <summary>
        /// All pages of the recordings (or, on a camera, the stream profiles) the device's
        /// VideoOutput service holds; the query narrows the first request.
        /// </summary>
        public static NvrQueryResults Query(this IDevice device, StreamQuery query = null)
        {
            var results = new NvrQueryResults(device);
            if (results.PageAction == null)
                throw new ServiceNotFoundException(VideoOutputService, device.ToString());
            results.PageAction.AddArgument("streamQuery", query == null ? string.Empty : query.GetXml());
            results.GetAllPages();
            return results;
        }

        public static StreamParameters GetStreamParameters(this IService service, string sessionId)
        {
            var action = service.AddAction("GetStreamParameters");
            action.AddArgument("sessionId", sessionId);
            action.Invoke();
            return StreamParameters.CreateFromString(action.GetArgumentValue("streamParameters"));
        }

        #endregion

        #region Device kinds

        public static IDevice GetSM5000(this IDevice device)
        {
            return device == null ? null : Common.GetDevice(device, SystemManagerDevice);
        }

        public static bool ContainsCamera(this IDevice device)
        {
            return HasDeviceInUnit(device, CameraDevice);
        }

        /// <summary>
        /// A camera unit whose streams are set through a StreamConfiguration service.
        /// </summary>
        public static bool IsSarixCamera(IDevice device)
        {
            var root = GetUnit(device);
            return root != null && Common.HasDevice(root, CameraDevice) &&
                   Common.GetService(root, StreamConfigurationService) != null;
        }

        /// <summary>
        /// A Sarix-type camera whose model names it a Peregrine.
        /// </summary>
        public static bool IsPeregrineCamera(IDevice device)
        {
            if (!IsSarixCamera(device))
                return false;
            var root = GetUnit(device);
            return Common.GetChildDevices(root).Any(d =>
                Contains(d.ModelName, "Peregrine") || Contains(d.ModelDescription, "Peregrine"));
        }

        public static bool IsPeregrineCamera(this RenvetecDevice device)
        {
            return device != null && IsPeregrineCamera(device.Device);
        }

        /// <summary>
        /// A Sarix-type camera on firmware newer than 1.7, which is managed over ONVIF rather than
        /// a shell.
        /// </summary>
        public static bool IsSarixOnvif(this RenvetecDevice device)
        {
            if (device == null || !IsSarixCamera(device.Device))
                return false;
            var parts = (device.Version ?? string.Empty).Split('.');
            Version version;
            if (parts.Length < 2 || !Version.TryParse(parts[0] + "." + parts[1], out version))
                return false;
            return version > new Version(1, 7);
        }

        public static bool IsVirtualDevice(this RenvetecDevice device)
        {
            return device != null && HasDeviceInUnit(device.Device, VirtualDevice);
        }

        public static bool IsSM5200(IDevice device)
        {
            var root = GetUnit(device);
            return root != null && Common.GetChildDevices(root).Any(d => (d.ModelName ?? string.Empty).StartsWith("SM5200"));
        }

        public static bool IsRecorder(RenvetecDevice device)
        {
            return device != null && (HasDeviceInUnit(device.Device, RecorderDevice) || HasDeviceInUnit(device.Device, StorageDevice));
        }

        public static bool HasVideo(IDevice camera)
        {
            return camera != null && camera.GetService(VideoOutputService) != null;
        }

        public static bool IsAudioDevice(this IDevice camera)
        {
            return camera != null && camera.GetService(AudioOutputService) != null;
        }

        /// <summary>
        /// A camera configured as a dome or PTZ (its cameraType or distinguishers); false when the
        /// configuration cannot be read.
        /// </summary>
        public static bool IsPtzDevice(this IDevice camera)
        {
            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(camera.GetCameraConfiguration());
                Func<string, string> text = name =>
                {
                    var element = doc.Descendants(name).FirstOrDefault();
                    return element == null ? null : element.Value.Trim();
                };
                int cameraType;
                if (text("dome") == "1" || text("ptz") == "1")
                    return true;
                return int.TryParse(text("cameraType"), out cameraType) && cameraType > 0;
            }
            catch (SoapException)
            {
            }
            catch (System.Xml.XmlException)
            {
            }
            return false;
        }

        /// <summary>
        /// Devices that do not take part in SM registration and sync: units without the
        /// DranetiaConfiguration service, such as third-party cameras.
        /// </summary>
        public static bool IgnoresSyncAndRegistration(RenvetecDevice device)
        {
            var root = device == null ? null : GetUnit(device.Device);
            return root != null && Common.GetService(root, DranetiaConfigurationService) == null;
        }

        /// <summary>
        /// "udn/serviceId" of the service, the id an NSM knows a stream by; null without it.
        /// </summary>
        public static string GetFullyQualifiedServiceId(this IDevice device, string serviceType)
        {
            var service = device == null ? null : device.GetService(serviceType);
            return service == null ? null : string.Format("{0}/{1}", device.UDN, service.ServiceId);
        }

        #endregion

        #region Associations and recorders

        /// <summary>
        /// The UDN of the recorder the SM associates with the camera; null when there is none.
        /// </summary>
        public static string GetNvrAssociation(this ISmAttributes smAttributes, IDevice camera)
        {
            if (smAttributes == null || camera == null)
                return null;
            var udn = smAttributes.GetAttributeString("SYS_NvrAssoc", camera.UDN);
            return string.IsNullOrEmpty(udn) ? null : udn;
        }

        public static string GetNvrAssociation(this IDevice camera)
        {
            return GetNvrAssociation(SmAttributes.Instance, camera);
        }

        public static bool IsNsm(this RenvetecDevice device)
        {
            return NsmActions.IsNsm(device);
        }

        public static IPEndPoint GetNsmEndPoint(this RenvetecDevice device)
        {
            return NsmActions.GetNsmEndPoint(device);
        }

        public static bool IsNsm(this IDevice device)
        {
            return NsmActions.IsNsm(device);
        }

        public static IPEndPoint GetNsmEndPoint(this IDevice device)
        {
            return NsmActions.GetNsmEndPoint(device);
        }

        #endregion

        #region Device trees

        public static IEnumerable<IDevice> GetChildDevices(this IDevice device)
        {
            return Common.GetChildDevices(device);
        }

        public static IEnumerable<IDevice> GetChildDevices(this IDevice device, string urn)
        {
            return Common.GetChildDevices(device, urn);
        }

        public static List<IDevice> GetDevices(this IDevice device, string urn)
        {
            return Common.GetDevices(device, urn);
        }

        public static IDevice GetDeviceByUDN(this IDevice device, string udn)
        {
            return Common.GetDeviceByUDN(device, udn);
        }

        #endregion

        #region Local end points

        /// <summary>
        /// The local end points ordered for the remote one: same address family first, then the
        /// most leading address bits in common (the same subnet before others).
        /// </summary>
        public static IPEndPoint[] GetPreferredOrder(IPEndPoint remote, IPEndPoint[] localEndPoints)
        {
            if (localEndPoints == null)
                return new IPEndPoint[0];
            if (remote == null)
                return localEndPoints.ToArray();
            var remoteBytes = remote.Address.GetAddressBytes();
            return localEndPoints
                .OrderByDescending(ep => ep.AddressFamily == remote.AddressFamily)
                .ThenByDescending(ep => CommonPrefixBits(ep.Address.GetAddressBytes(), remoteBytes))
                .ToArray();
        }

        private static int CommonPrefixBits(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return 0;
            var bits = 0;
            for (var i = 0; i < a.Length; i++)
            {
                var diff = a[i] ^ b[i];
                if (diff == 0)
                {
                    bits += 8;
                    continue;
                }
                for (var mask = 0x80; (diff & mask) == 0; mask >>= 1)
                    bits++;
                break;
            }
            return bits;
        }

        private static string GetLocalUrl(IDevice device, string relativePath, IPEndPoint[] localEndPoints)
        {
            var remote = device.Root == null ? null : device.Root.RemoteEndPoint;
            var local = GetPreferredOrder(remote, localEndPoints).FirstOrDefault();
            if (local == null)
                throw new InvalidOperationException("No local end point to serve files from.");
            var host = local.AddressFamily == AddressFamily.InterNetworkV6
                ? "[" + local.Address + "]"
                : local.Address.ToString();
            return string.Format("http://{0}:{1}/{2}", host, local.Port, (relativePath ?? string.Empty).TrimStart('/'));
        }

        #endregion

        #region Helpers

        private static IDevice GetUnit(IDevice device)
        {
            if (device == null)
                return null;
            return device.Root != null && device.Root.RootDevice != null ? device.Root.RootDevice : device;
        }

        private static bool HasDeviceInUnit(IDevice device, string urn)
        {
            var root = GetUnit(device);
            return root != null && Common.HasDevice(root, urn);
        }

        private static bool Contains(string text, string part)
        {
            return text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool ToBool(string value)
        {
            value = (value ?? string.Empty).Trim();
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The service in the device's own subtree, else anywhere in its unit.
        /// </summary>
        private static IService GetService(IDevice device, string serviceType)
        {
            ArgHelper.AssertNotNull(device, "device");
            var service = Common.GetService(device, serviceType);
            var root = GetUnit(device);
            if (service == null && root != device)
                service = Common.GetService(root, serviceType);
            if (service == null)
                throw new ServiceNotFoundException(serviceType, device.ToString());
            return service;
        }

        /// <summary>
        /// Invokes the action with the given name/value pairs as input; the returned action holds
        /// the output arguments.
        /// </summary>
        private static IAction Invoke(IDevice device, string serviceType, string actionName, params string[] inputs)
        {
            var action = GetService(device, serviceType).AddAction(actionName);
            for (var i = 0; i + 1 < inputs.Length; i += 2)
                action.AddArgument(inputs[i], inputs[i + 1]);
            action.Invoke();
            return action;
        }

        #endregion
    }
}
