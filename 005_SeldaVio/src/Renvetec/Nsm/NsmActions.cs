/*
 * Talks HTTP to an NSM's REST interface on a fixed port: it decides whether a UPnP device is an
 * NSM, lists the devices and recorded contents the NSM knows, and reads, writes or deletes
 * per-device attributes and schedule entries. The NSM verdict is cached per root UDN in one
 * lock-guarded dictionary that IsNsm reads and fills, and the Set/Remove/Clear helpers can
 * override it. Most reads go through GetCollection, which fetches the body and parses it as XML,
 * returning an empty collection on web or parse errors; the contents query alone accepts either
 * XML or JSON. The attribute and device writers log failures and return normally, whereas Send,
 * used for audio devices and schedules, lets failures reach the caller. End points come from the
 * device's address plus DefaultPort, and ids containing '/' are put into the path as %2f.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using Renvetec.Core;
using static Renvetec.Core.Xml;
using Renvetec.Gena;
using Renvetec.Net;
using Renvetec.UPnP;
using SeldaVio.Renvetec.Recording;
using ErrorLog = Renvetec.Core.ErrorLog;

#endregion

namespace SeldaVio.Renvetec.Nsm
{
    /// <summary>
    /// Holds no state except NsmCache; every other member works only on its arguments and the
    /// network, so calls can be made in any order.
    /// </summary>
    public static class NsmActions
    {
        /// <summary>
        /// The port for every NSM end point built here; both GetNsmEndPoint overloads pair it with
        /// the device's address, so an NSM listening elsewhere cannot be reached through these
        /// helpers.
        /// </summary>
        public const int DefaultPort = 10000;

        /// <summary>
        /// Maps a root device UDN to the last IsNsm verdict. IsNsm stores false results too, so a
        /// device once found not to be an NSM stays false for cached checks until its entry is
        /// removed or the cache is cleared.
        /// </summary>
        private static readonly Dictionary<string, bool> NsmCache = new Dictionary<string, bool>();

        /// <summary>
        /// Inserts or overwrites, so a repeated UDN keeps only its newest verdict.
        /// </summary>
        public static void SetNsmCache(string udn, bool isNsm)
        {
            // Every cache access locks the dictionary itself, because Dictionary is not safe for
            // concurrent writers.
            lock (NsmCache)
            {
                if (NsmCache.ContainsKey(udn)) NsmCache[udn] = isNsm;
                else NsmCache.Add(udn, isNsm);
            }
        }

        /// <summary>
        /// Removing an absent UDN does nothing; the next cached IsNsm for that device then
        /// re-derives its answer.
        /// </summary>
        public static void RemoveNsmCachedValue(string udn)
        {
            lock (NsmCache)
            {
                NsmCache.Remove(udn);
            }
        }

        /// <summary>
        /// Returns NotSet rather than False for an unknown UDN, so callers can tell "never checked"
        /// from "checked and not an NSM".
        /// </summary>
        public static ThreeStateBool IsCachedNsm(string udn)
        {
            lock (NsmCache)
            {
                var isNsm = false;
                if (NsmCache.TryGetValue(udn, out isNsm)) return isNsm ? ThreeStateBool.True : ThreeStateBool.False;

                return ThreeStateBool.NotSet;
            }
        }

        /// <summary>
        /// After this every cached IsNsm call re-derives its answer, which may include an HTTP
        /// probe with a 5 second timeout.
        /// </summary>
        public static void ClearNsmCache()
        {
            lock (NsmCache)
            {
                NsmCache.Clear();
            }
        }

        /// <summary>
        /// Uses the wrapper's own IPAddress, so the NSM is addressed on DefaultPort at that same
        /// host.
        /// </summary>
        public static IPEndPoint GetNsmEndPoint(RenvetecDevice device)
        {
            return new IPEndPoint(device.IPAddress, DefaultPort);
        }
        
        /// <summary>
        /// Takes the address the root device was reached from and drops that end point's port in
        /// favour of DefaultPort.
        /// </summary>
        public static IPEndPoint GetNsmEndPoint(IDevice device)
        {
            return new IPEndPoint(device.Root.RemoteEndPoint.Address, DefaultPort);
        }

        /// <summary>
        /// A null wrapper is answered false without probing; otherwise the cached check runs on the
        /// wrapped device.
        /// </summary>
        public static bool IsNsm(RenvetecDevice renvetec)
        {
            if (renvetec == null) return false;
            return IsNsm(renvetec.Device);
        }

        public static bool IsNsm(IDevice device)
        {
            return IsNsm(device, true);
        }

        /// <summary>
        /// Rejects null devices, empty model names and roots without a NetworkVideoRecorder device,
        /// then consults the cache, and only then decides and stores a fresh verdict. For example,
        /// ModelName "NSM5200" is true without any request, and that true is cached under the root
        /// UDN.
        /// </summary>
        public static bool IsNsm(IDevice device, bool useCache)
        {
            if (device == null) return false;
            // An empty model name rules the device out before any lookup or cache read.
            if (String.IsNullOrEmpty(device.ModelName)) return false;
            // This check runs before the cache, so a root lacking the recorder device returns
            // false even if a true verdict is cached for its UDN.
            var nvr = device.Root.RootDevice.GetDevice("urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");
            if (nvr == null) return false;

            if (useCache)
            {
                // The key is the root's UDN, so every embedded device under one root shares one
                // verdict.
                var isCached = IsCachedNsm(device.Root.RootDevice.UDN);
                if (isCached != ThreeStateBool.NotSet) return isCached == ThreeStateBool.True;
            }

            // The model prefixes decide without network access; the REST probe runs only when
            // neither matches and the root is online, so an offline device with another model name
            // comes out false and that false is cached.
            var result = (device.ModelName.StartsWith("NSM") || device.ModelName.StartsWith("EE500")) ||
                         (device.Root.IsOnline && HasNsmRestService(device));
            SetNsmCache(device.Root.RootDevice.UDN, result);
            return result;
        }

        /// <summary>
        /// Probes GET /devices?id=0 with a 5000 ms timeout; any response Http.GetResponse returns
        /// without throwing counts as an NSM, while a WebException counts as not one and other
        /// exceptions are not caught.
        /// </summary>
        public static bool HasNsmRestService(IDevice device)
        {
            var url = string.Format("http://{0}/devices?id=0", GetNsmEndPoint(device));
            try
            {
                // The response is disposed at once; only the fact that one arrived matters.
                using (Http.GetResponse(url, "GET", 5000))
                {
                    return true;
                }
            }
            catch (WebException)
            {
            }

            return false;
        }

        /// <summary>
        /// Reads the camera's NVR association UDN, looks it up as a child device in the shared
        /// DeviceList instance, and returns it only if it passes the cached IsNsm check.
        /// </summary>
        public static IDevice GetNsmOfCamera(IDevice camera)
        {
            // check if we have an explicit association setting
            var udn = camera.GetNvrAssociation();
            // No association means no recorder; there is no fallback search of the list.
            if (string.IsNullOrEmpty(udn)) return null;
            var nsm = DeviceList.Instance.GetChildDevice(udn);
            // IsNsm answers false for a null lookup result, so an associated UDN that is not in
            // the list also yields null.
            return !IsNsm(nsm) ? null : nsm;
        }

        /// <summary>
        /// The recorder (an NSM in the list) the SM associates with the camera; null when there is
        /// none.
        /// </summary>
        public static RenvetecDevice GetNsmOfCamera(IDeviceList deviceList, ISmAttributes smAttributes, IDevice camera)
        {
            // Here the association is read through RenvetecCommon from the given SM attributes,
            // and the result is searched for in the given list rather than the shared one.
            var udn = RenvetecCommon.GetNvrAssociation(smAttributes, camera);
            if (string.IsNullOrEmpty(udn)) return null;
            var nsm = deviceList.GetRenvetecDeviceByChildUdn(udn);
            return IsNsm(nsm) ? nsm : null;
        }

        /// <summary>
        /// The device the NSM knows under this id; null when it knows none.
        /// </summary>
        public static NsmDeviceResult GetDevice(IPEndPoint endPoint, string id)
        {
            // GetDeviceById returns an empty collection on a web error, so the id is then looked
            // up in that empty collection through its indexer.
            return GetDeviceById(endPoint, id)[id];
        }

        /// <summary>
        /// Whether the NSM records the device's service (its "record" attribute); null when the
        /// device has no such service or the NSM does not know it.
        /// </summary>
        public static bool? GetRecordingForService(IPEndPoint nsmEp, IDevice device, string serviceType)
        {
            // A device without the service yields null here, and no request is made.
            var id = device.GetFullyQualifiedServiceId(serviceType);
            if (id == null) return null;
            var result = GetDevice(nsmEp, id);
            if (result == null) return null;
            return result.IsRecording;
        }

        /// <summary>
        /// Makes the NSM know the audio stream "udn/serviceId" as a microphone whose unit is
        /// described at the URL.
        /// </summary>
        public static void CreateAudioDevice(IPEndPoint nsmEp, string id, string descriptionUrl)
        {
            // The body is an NsmDeviceResult carrying only the id and these two attributes.
            var device = new NsmDeviceResult { Id = id };
            device.Attributes["type"] = "Microphone";
            device.Attributes["location"] = descriptionUrl;
            // Slashes become %2f so "udn/serviceId" stays one path segment; for example
            // "uuid:a/svc" gives ".../devices/uuid:a%2fsvc".
            var url = string.Format("http://{0}/devices/{1}", nsmEp, id.Replace("/", "%2f"));
            // Goes through Send, so a refused PUT reaches the caller as an exception.
            Send("PUT", url, writer => device.WriteXml(writer));
        }

        /// <summary>
        /// Stores the entry on the NSM under its group for every stream it records; "*/*" stands
        /// for the video of every camera in the list.
        /// </summary>
        public static void SaveScheduleEntry(IPEndPoint nsmEp, ScheduleEntry entry, IDeviceList deviceList)
        {
            // Sends one PUT per distinct stream id; an exception part-way through stops the loop
            // and leaves the streams already sent updated.
            foreach (var url in GetScheduleUrls(nsmEp, entry, deviceList))
                Send("PUT", url, writer => entry.ToXElement().WriteTo(writer));
        }

        /// <summary>
        /// Targets the same URLs as SaveScheduleEntry with a bodiless DELETE, so the entry's group
        /// selects which schedule is removed on each stream.
        /// </summary>
        public static void DeleteScheduleEntry(IPEndPoint nsmEp, ScheduleEntry entry, IDeviceList deviceList)
        {
            foreach (var url in GetScheduleUrls(nsmEp, entry, deviceList))
                Send("DELETE", url, null);
        }

        private static IEnumerable<string> GetScheduleUrls(IPEndPoint nsmEp, ScheduleEntry entry, IDeviceList deviceList)
        {
            var ids = new List<string>();
            // A null output list is treated as empty, giving no URLs and so no requests.
            foreach (var output in entry.ScheduleVideoOutputs ?? new List<ScheduleVideoOutput>())
            {
                if (output.OutputURI == "*/*")
                    ids.AddRange(deviceList.GetDevicePairs("urn:schemas-dranetia-com:device:Camera:1")
                        .Select(pair => pair.Device.GetFullyQualifiedServiceId("urn:schemas-dranetia-com:service:VideoOutput:1"))
                        .Where(id => id != null));
                else if (!string.IsNullOrEmpty(output.OutputURI))
                    ids.Add(output.OutputURI);
            }
            return ids.Distinct().Select(id => string.Format("http://{0}/devices/{1}/schedules/{2}", nsmEp,
                id.Replace("/", "%2f"), Uri.EscapeDataString(entry.EntryGroup ?? string.Empty)));
        }

        /// <summary>
        /// Sends the request with an optional XML body; failures throw, so a caller knows the NSM
        /// did not take it.
        /// </summary>
        private static void Send(string method, string url, Action<XmlWriter> writeBody)
        {
            // Like the other REST calls here, the URL passes through
            // UriHacks.GetUnescapedDotsAndSlashesUri before the request is built.
            var req = (HttpWebRequest)WebRequest.Create(UriHacks.GetUnescapedDotsAndSlashesUri(url));
            req.Method = method;
            req.ContentType = "application/xml";
            // With a body, the XML declaration is omitted, and the writer and stream are disposed
            // before the response is requested, which flushes the whole body into the request.
            if (writeBody != null)
            {
                using (var stream = req.GetRequestStream())
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { OmitXmlDeclaration = true }))
                    writeBody(writer);
            }
            else
                req.ContentLength = 0;
            // The response is only disposed; nothing is caught here, so any exception from
            // Http.GetResponse reaches the caller.
            using (Http.GetResponse(req))
            {
            }
        }

        /// <summary>
        /// An empty type adds no query string, so every device the NSM knows is listed.
        /// </summary>
        public static NsmDeviceResults GetDevices(IPEndPoint endPoint)
        {
            return GetDevices(endPoint, string.Empty);
        }

        public static NsmDeviceResults GetDeviceById(IPEndPoint endPoint, string id)
        {
            // Unlike GetDevices, the id becomes a path segment: it is URL-encoded and any
            // remaining '/' is written as %2f.
            var url = string.Format("http://{0}/devices/{1}", endPoint,
                                    Http.UrlEncode(id).Replace("/", "%2f"));
            // short timeout because local client
            return GetCollection<NsmDeviceResults, NsmDeviceResult>(url);
        }

        /// <summary>
        /// </summary>
        /// <param name="endPoint"></param>
        /// <param name="type">Empty string or null will return all types</param>
        /// <returns></returns>
        public static NsmDeviceResults GetDevices(IPEndPoint endPoint, string type)
        {
            var typeParam = string.IsNullOrEmpty(type) ? string.Empty : "?type=" + Http.UrlEncode(type);
            var url = string.Format("http://{0}/devices{1}", endPoint, typeParam);
            // short timeout because local client
            return GetCollection<NsmDeviceResults, NsmDeviceResult>(url);
        }

        /// <summary>
        /// An iterator: the NSD query is made only when enumeration starts, and each end point is
        /// yielded as it is read.
        /// </summary>
        public static IEnumerable<IPEndPoint> GetMemberEndpoints(IPEndPoint ep)
        {
            // get all of the nsds
            var nsdResults = GetDevices(ep, "NSD");
            foreach(var result in nsdResults)
            {
                // we aren't provided an absolute url so we have to derive it from the location which was discovered
                var u = new Uri(result.Location);
                IPAddress nsdAddress;
                // An NSD whose Location host is a name rather than an IP literal is skipped. The
                // port is the Location's port, which Uri reports as 80 for an http URL that gives
                // none.
                if (!IPAddress.TryParse(u.Host, out nsdAddress)) continue;
                yield return new IPEndPoint(nsdAddress, u.Port);
            }
        }

        /// <summary>
        /// Each given filter becomes one name=value pair joined with '&amp;', with times converted
        /// by ToEpoch; with no arguments the query is empty and all contents are requested.
        /// </summary>
        public static NsmFileResults GetContents(IPEndPoint endPoint, string sourceId = null, DateTime? startTime = null,
                                                 DateTime? endTime = null)
        {
            // base url or query string parameter w/info?
            // content?sourceId=<sourceId>&startTime =<start>&endTime=<end>

            var parms = new List<string>();
            if (sourceId != null) parms.Add("sourceId=" + sourceId);
            if (startTime.HasValue) parms.Add("startTime=" + startTime.Value.ToEpoch());
            if (endTime.HasValue) parms.Add("endTime=" + endTime.Value.ToEpoch());

            var query = string.Join("&", parms);

            return GetContentsWithQueryString(endPoint, query);
        }

        /// <summary>
        /// Uses a custom query string instead of the provided parameters
        /// </summary>
        /// <param name="endPoint"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public static NsmFileResults GetContentsWithQueryString(IPEndPoint endPoint, string query = null)
        {
            // A null or empty query gives "/contents" with no '?'.
            var url = string.Format("http://{0}/contents{1}", endPoint,
                                    (string.IsNullOrEmpty(query) ? string.Empty : "?" + query));

            Uri u;
            try
            {
                u = UriHacks.GetUnescapedDotsAndSlashesUri(url);
                // The listing is given a 60000 ms timeout.
                using (var response = Http.GetResponse(u, "GET", 60000))
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // Leading whitespace is skipped so the first real character picks the format:
                    // '<' means XML, anything else is parsed as JSON. An empty body gives an empty
                    // result.
                    var ints = TrimWhitespace(reader);
                    if (ints == -1)
                        return new NsmFileResults();
                    var chr = (char)ints;
                    if (chr == '<')
                    {
                        try
                        {
                            using (var xmlReader = new XmlTextReader(reader))
                            {
                                var results = new NsmFileResults();
                                results.ReadXml(xmlReader);
                                return results;
                            }
                        }
                        catch (XmlException)
                        {
                            // Malformed XML returns an empty result here instead of falling
                            // through to the JSON parse.
                            return new NsmFileResults();
                        }
                    }                    
                    try
                    {
                        // The JSON must be an object whose "contents" member is an array; any
                        // other shape gives an empty result.
                        var obj = Json.Parse(reader);
                        var result = obj as Dictionary<string, object>;
                        if (result == null || !result.ContainsKey("contents"))
                            return new NsmFileResults();
                        var list = result["contents"] as object[];
                        if (list == null)
                            return new NsmFileResults();
                        
                        // Each item needs all eight keys; an item missing one becomes a null
                        // element instead of failing the whole list.
                        var collection = list.Cast<Dictionary<string, object>>().Select(item =>
                        {
                            try
                            {
                                return new NsmFileResult
                                            {
                                                EndTimeString = item["endTime"].ToString(),
                                                StartTimeString = item["startTime"].ToString(),
                                                EventType = item["eventType"].ToString(),
                                                Locked = item["locked"].ToString(),
                                                Priority = item["priority"].ToString(),
                                                SourceId = item["sourceId"].ToString(),
                                                Type = item["type"].ToString(),
                                                Location = item["location"].ToString()
                                            };
                            }
                            catch (KeyNotFoundException)
                            {
                                return null;
                            }
                        });
                        // AddRange enumerates the lazy Select here, so the per-item conversion
                        // runs inside this try.
                        var results = new NsmFileResults();
                        results.AddRange(collection);
                        return results;
                    }
                    catch (InvalidDataException ex)
                    {
                        // The parse error is logged as a warning, and control falls through to the
                        // empty result at the end.
                        ErrorLog.WriteWarning(
                            string.Format("An error occurred while attempting to parse the json data from the url '{0}'",
                                          url), ex);
                    }
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                // Web failures are traced and logged, then an empty result is returned, so a
                // caller sees an unreachable NSM the same as one with no contents.
                Trace.TraceWarning("An error occurred while attempting to access the url '{0}': {1}", url, ex);
                ErrorLog.WriteWarning(string.Format("An error occurred while attempting to access the url '{0}'", url),
                                      ex);
            }

            return new NsmFileResults();
        }

        /// <summary>
        /// Consumes whitespace with Peek and Read and returns the next character code without
        /// consuming it, or -1 at end of input. For example, "  \n&lt;contents&gt;" returns '&lt;'
        /// and leaves it unread, so the XML reader built afterwards starts at that character.
        /// </summary>
        private static int TrimWhitespace(TextReader reader)
        {
            while (true)
            {
                var ints = reader.Peek();
                if (ints == -1) return -1;
                var chr = (char)ints;
                if (!Char.IsWhiteSpace(chr)) break;
                reader.Read();
            }
            var ints2 = reader.Peek();
            return ints2;
        }

        /// <summary>
        /// Downloads the body as a string with a 120000 ms timeout and hands it to
        /// dataToCollection, which defaults to XML parsing. A WebException is logged and gives an
        /// empty collection, and a converter returning null is replaced by an empty one, so this
        /// never returns null.
        /// </summary>
        public static TCollection GetCollection<TCollection, TItem>(string url,
                                                                    Func<string, TCollection> dataToCollection = null)
            where TCollection : RestCollection<TCollection, TItem>, new()
            where TItem : IXmlSerializable, new()
        {
            string data;
            try
            {
                var u = UriHacks.GetUnescapedDotsAndSlashesUri(url);
                data = Http.GetResponseString(u, 120000);
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                ErrorLog.WriteWarning(string.Format("An error occurred while attempting to access the url '{0}'", url),
                                      ex);
                Trace.TraceWarning("An error occurred while attempting to access the url '{0}': {1}", url, ex);
                return new TCollection();
            }

            if (dataToCollection == null) dataToCollection = GetCollectionFromXmlData<TCollection, TItem>;
            var results = dataToCollection(data);
            if (results == null)
            {
                results = new TCollection();
            }

            return results;
        }

        /// <summary>
        /// Fills a new collection through its ReadXml; on an XmlException it logs and returns null,
        /// which GetCollection turns into an empty collection.
        /// </summary>
        public static TCollection GetCollectionFromXmlData<TCollection, TItem>(string data)
            where TCollection : RestCollection<TCollection, TItem>, new()
            where TItem : IXmlSerializable, new()
        {
            try
            {
                using (var reader = new XmlStringReader(data))
                {
                    var results = new TCollection();
                    results.ReadXml(reader);
                    return results;
                }
            }
            catch (XmlException ex)
            {
                ErrorLog.WriteWarning(ex);
            }

            return null;
        }

        /// <summary>
        /// See IsMemberOfNsm
        /// </summary>
        /// <param name="nsd"></param>
        /// <returns></returns>
        public static RenvetecDevice FindNsmManager(IDevice nsd)
        {
            // cameras must be filtered out
            var filter = new DeviceFilter
            {
                FilterType = FilterType.DeviceType,
                FilterMethod = FilterMethod.IsExactly,
                Value = "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1"
            };

            // Keeps only devices whose type is exactly NetworkVideoRecorder:1; the loop below
            // casts each of them to RenvetecDevice.
            var devices = filter.Filter(DeviceList.Instance.Devices);

            // user was able to specify NSM subnet so we gotta wait til we find the right one
            foreach (RenvetecDevice eDevice in devices)
            {
                // Each candidate must pass IsNsm and then a membership query made over HTTP to
                // that NSM; the first NSM in list order that lists the NSD is returned.
                if (!IsNsm(eDevice)) continue;
                if (IsMemberOfNsm(eDevice.Device, nsd)) return eDevice;
            }

            // couldn't find one
            return null;
        }

        /// <summary>
        /// Asks the NSM for its NSD entries and treats each entry's Id as a UDN to look for under
        /// the NSD's root device; one match is enough.
        /// </summary>
        public static bool IsMemberOfNsm(IDevice nsm, IDevice nsd)
        {
            if (nsd == null || nsm == null) return false;

            var nsmEp = GetNsmEndPoint(nsm);

            // A failed request yields an empty list here, so the answer is then false.
            var results = GetDevices(nsmEp, "NSD");

            // if the nsd is an item in the list then we're good to go
            foreach (NsmDeviceResult result in results)
            {
                if (nsd.Root.RootDevice.GetDeviceByUDN(result.Id) != null) return true;
            }

            return false;
        }

        public static bool? IsNsmRecording(IDevice nsm, IDevice camera)
        {
            // Only Camera:1 devices are checked; any other type returns false without contacting
            // the NSM.
            if (camera.DeviceType == "urn:schemas-dranetia-com:device:Camera:1")
            {
                return NsmActions.IsNsmRecording(nsm, camera.UDN);
            }
            else
                return false;
        }

        /// <summary>
        /// Checks to see if the specified uri (device id) is recording and the nsm is aware of a nsd managing it
        /// </summary>
        /// <param name="nsm"></param>
        /// <param name="streamUri">Full streaming uri (with stream path)</param>
        /// <returns></returns>
        public static bool IsNsmRecordingByUri(IDevice nsm, string streamUri)
        {
            // GetDeviceById asks for that one id, and the filter then requires exact Id equality
            // before the shared recording rules below are applied.
            if (nsm == null) return false;

            var endPoint = GetNsmEndPoint(nsm);

            var camDevice = GetDeviceById(endPoint, streamUri);
            return IsNsmRecording(camDevice,
                                  result => result.Id == streamUri);
        }

        /// <summary>
        /// Checks to see if the specified camera is recording and the nsm is aware of a nsd managing it
        /// </summary>
        /// <param name="nsm"></param>
        /// <param name="cameraUdn"></param>
        /// <returns></returns>
        public static bool? IsNsmRecording(IDevice nsm, string cameraUdn)
        {
            // A null NSM gives false, while an IOException during the lookup gives null, so
            // callers can tell "unknown" from "not recording".
            if (nsm == null) return false;
            NsmDeviceResults cameras;
            try
            {
                var endPoint = GetNsmEndPoint(nsm);
                cameras = GetDevices(endPoint, "Camera");
            }
            catch (IOException ex)
            {
                Trace.TraceError("Error occurred while checking for recording on camera {0}: {1}", cameraUdn, ex);
                return null;
            }

            // The trailing '/' matches only ids of that camera's services; for example "uuid:c1/"
            // matches "uuid:c1/video" but not "uuid:c10/video".
            var search = cameraUdn + "/";
            return IsNsmRecording(cameras, result => result.Id.StartsWith(search));
        }

        private static bool IsNsmRecording(NsmDeviceResults results, Func<NsmDeviceResult, bool> filter)
        {
            foreach (var camDevice in results)
            {
                if (!filter(camDevice)) continue;
                if (!camDevice.Attributes.ContainsKey("record")
                    || !camDevice.Attributes.ContainsKey("curNSD")) return false;
                if (camDevice.Attributes["record"] != "1") return false;
                var nsd = camDevice.Attributes["curNSD"].Split('@');
                if (nsd.Length != 2 || string.IsNullOrEmpty(nsd[0])) return false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// GETs the attribute resource and returns the text of the first "attribute" element whose
        /// name equals attributeName; no match, or any exception, yields null.
        /// </summary>
        public static string GetAttribute(IPEndPoint endPoint, string deviceUdn, string attributeName)
        {
            // hopefully our services already are escaped
            var url = string.Format("http://{0}/devices/{1}/attributes/{2}", endPoint, deviceUdn.Replace("/", "%2f"),
                                    attributeName);

            var u = UriHacks.GetUnescapedDotsAndSlashesUri(url);
            var req = (HttpWebRequest)WebRequest.Create(u);

            HttpWebResponse response = null;
            try
            {
                response = Http.GetResponse(req);
                using (var stream = response.GetResponseStream())
                using (var reader = new XmlTextReader(stream))
                {
                    while (reader.Read())
                    {
                        // simple tree-based approach
                        if (reader.LocalName != "attribute") continue;

                        var name = reader.GetAttribute("name");
                        // ReadString returns the element's text content, so the value comes back
                        // as a string.
                        if (name == attributeName) return reader.ReadString();
                    }
                }
            }
            catch (XmlException ex)
            {
                ErrorLog.WriteEntry(ex);
            }
            catch (WebException ex)
            {
                // The error response, if there is one, is kept so the finally block closes it.
                response = ex.Response as HttpWebResponse;
                ErrorLog.WriteEntry(ex);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (response != null) response.Close();
            }

            return null;
        }

        /// <summary>
        /// PUTs a single &lt;attribute name="..."&gt;value&lt;/attribute&gt; element; a null
        /// encoding makes XmlTextWriter write UTF-8. Errors are logged and not thrown, so the
        /// caller cannot tell whether the value was stored.
        /// </summary>
        public static void SetAttribute(IPEndPoint endPoint, string deviceUdn, string attributeName, string attributeValue)
        {
            // hopefully our services already are escaped
            var url = string.Format("http://{0}/devices/{1}/attributes/{2}", endPoint, deviceUdn.Replace("/", "%2f"),
                                    attributeName);
            var u = UriHacks.GetUnescapedDotsAndSlashesUri(url);
            var req = (HttpWebRequest)WebRequest.Create(u);
            req.Method = "PUT";
            req.ContentType = "application/xml";

            HttpWebResponse response = null;
            try
            {
                // The writer and request stream are closed before the response is requested, which
                // completes the body.
                using (var stream = req.GetRequestStream())
                using (var writer = new XmlTextWriter(stream, null))
                {
                    writer.WriteStartElement("attribute");
                    writer.WriteAttributeString("name", attributeName);
                    writer.WriteString(attributeValue);
                    writer.WriteEndElement();
                }

                response = Http.GetResponse(req);
            }
            catch (XmlException ex)
            {
                ErrorLog.WriteEntry(ex);
            }
            catch (WebException ex)
            {
                response = ex.Response as HttpWebResponse;
                ErrorLog.WriteEntry(ex);
            }
            finally
            {
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Sends a bodiless DELETE to the same attribute URL that GetAttribute and SetAttribute
        /// use; failures are logged, not thrown.
        /// </summary>
        public static void DeleteAttribute(IPEndPoint endPoint, string deviceUdn, string attributeName)
        {
            // hopefully our services already are escaped
            var url = string.Format("http://{0}/devices/{1}/attributes/{2}", endPoint, deviceUdn.Replace("/", "%2f"),
                                    attributeName);
            var u = UriHacks.GetUnescapedDotsAndSlashesUri(url);
            var req = (HttpWebRequest)WebRequest.Create(u);
            req.Method = "DELETE";
            req.ContentType = "application/xml";

            HttpWebResponse response = null;
            try
            {
                response = Http.GetResponse(req);
            }
            catch (XmlException ex)
            {
                ErrorLog.WriteEntry(ex);
            }
            catch (WebException ex)
            {
                response = ex.Response as HttpWebResponse;
                ErrorLog.WriteEntry(ex);
            }
            finally
            {
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Removes the whole device entry from the NSM; as with the attribute calls, web errors are
        /// logged and the method returns normally.
        /// </summary>
        public static void DeleteDevice(IPEndPoint endPoint, string deviceUdn)
        {
            // hopefully our services already are escaped
            var url = string.Format("http://{0}/devices/{1}", endPoint, deviceUdn.Replace("/", "%2f"));
            var u = UriHacks.GetUnescapedDotsAndSlashesUri(url);
            var req = (HttpWebRequest) WebRequest.Create(u);
            req.Method = "DELETE";
            req.ContentType = "application/xml";

            HttpWebResponse response = null;
            try
            {
                response = Http.GetResponse(req);
            }
            catch (XmlException ex)
            {
                ErrorLog.WriteEntry(ex);
            }
            catch (WebException ex)
            {
                response = ex.Response as HttpWebResponse;
                ErrorLog.WriteEntry(ex);
            }
            finally
            {
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// The NSM id is "cameraUdn/serviceId", which the prefix search in IsNsmRecording matches.
        /// Enabling sets record=1 and then guimode=1, while disabling sets only record=0 and leaves
        /// guimode unchanged. A camera without the service makes no request.
        /// </summary>
        public static void SetRecordingForService(IPEndPoint nsmEp, IDevice camera, string serviceType, bool enabled)
        {
            var service = camera.GetService(serviceType);
            if (service == null) return;

            var serviceNsmId = string.Format("{0}/{1}", camera.UDN, service.ServiceId);
            if (enabled)
            {
                NsmActions.SetAttribute(nsmEp, serviceNsmId, "record", "1");
                NsmActions.SetAttribute(nsmEp, serviceNsmId, "guimode", "1");
            }
            else
            {
                NsmActions.SetAttribute(nsmEp, serviceNsmId, "record", "0");
            }
        }
    }
}
