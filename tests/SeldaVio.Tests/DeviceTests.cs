using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Renvetec.Net;
using Renvetec.UPnP;
using Renvetec.UPnP.Tests;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using Xunit;

namespace SeldaVio.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so static state such as
    /// RenvetecCommon.NetworkInfo, SmAttributes.Instance and the fixed SSDP port 1900 is never
    /// touched by two of these tests at once.
    /// </summary>
    [Collection("SystemManager")]
    public class DeviceTests
    {
        /// <summary>
        /// Prefix of every serviceType that Svc writes; the tests append a service name and ":1" to
        /// build the full type.
        /// </summary>
        private const string Dranetia = "urn:schemas-dranetia-com:service:";

        [Fact]
        public void DeviceList_FillsFromAnSsdpAnswer_AndAsksTheUnit()
        {
            // The unit's device tree yields UDNs "uuid:ssdp-basic", "uuid:ssdp-dranetia" and
            // "uuid:ssdp-camera", and the responder announces the basic root at the unit's
            // description URL.
            using (var unit = new Unit("127.0.0.51", UnitDevices("uuid:ssdp")))
            using (var responder = new SsdpResponder(unit.DescriptionUrl, "uuid:ssdp-basic"))
            using (var scp = new SmartControlPoint(new UpnpFactory(), new LoopbackSsdpProvider()))
            {
                // Scripts the three calls the device list makes after adding the device; any other
                // action returns null, which the Unit turns into a SOAP fault.
                unit.Soap = (service, action, args) =>
                    action == "GetVersion" ? Out("version", "2.8.1") :
                    action == "IsRegistered" ? Out("isRegistered", "1") :
                    action == "IsSynced" ? Out("isSynced", "0") : null;
                scp.EnableBroadcastSearch = false;
                scp.SearchTimeout = 3000;
                // The list is built only after the control point settings are in place, and
                // StartSearch below starts discovery.
                using var list = new DeviceList(scp, new UpnpFactory(), new LoopbackNetworkInfo());
                var events = new BlockingCollection<DeviceListNotificationEventArgs>();
                // Events are pushed from other threads into a blocking queue, so Next can wait for
                // a particular one and skip the rest.
                list.Changed.Subscribe(events.Add);

                list.StartSearch();

                var added = Next(events, e => e.Action == DeviceListNotificationAction.Added);
                var device = list.GetDevice("uuid:ssdp-basic");
                Assert.Same(device, added.RenvetecDevice);
                Assert.Contains("M-SEARCH", responder.Search);
                Assert.Equal(IPAddress.Parse("127.0.0.51"), device.IPAddress);
                // The model name comes from Dev, which keeps the UDN up to its first '-':
                // "uuid:ssdp-basic" gives "MODEL-uuid:ssdp".
                Assert.Equal("MODEL-uuid:ssdp", device.Model);
                Assert.True(device.IsOnline);
                Assert.Single(list.GetDevicePairs("urn:schemas-dranetia-com:device:Camera:1"));
                // Version and IsSynced are filled by SOAP calls that can finish after the Added
                // event, so they are polled rather than read once.
                Assert.True(WaitUntil(() => device.Version == "2.8.1" && device.IsSynced == ThreeStateBool.False));
                Assert.Equal(ThreeStateBool.True, device.IsRegistered);
            }
        }

        [Fact]
        public void DeviceList_ListsAUnitAnnouncedWhileUnreachable_AnewOnceItsDescriptionShowsIt()
        {
            using (var unit = new Unit("127.0.0.52", UnitDevices("uuid:late")))
            using (var scp = new SmartControlPoint(new UpnpFactory(), new LoopbackSsdpProvider()))
            {
                // No unit answers a search here; the device reaches the control point only through
                // AddDevice below and through the NOTIFY.
                using var list = new DeviceList(scp, new UpnpFactory(), new LoopbackNetworkInfo());
                var events = new BlockingCollection<DeviceListNotificationEventArgs>();
                list.Changed.Subscribe(events.Add);
                // What the control point lists for an announcement whose description it could not load.
                var root = new UpnpFactory().NewRoot();
                // An offline root with only a UDN and type, the state of a device whose
                // description did not load.
                root.RootDevice = new UpnpFactory().NewDevice();
                root.DeviceDescriptionUrl = unit.DescriptionUrl;
                root.IsOnline = false;
                root.RootDevice.UDN = "uuid:late-basic";
                root.RootDevice.DeviceType = "urn:schemas-upnp-org:device:Basic:1";
                scp.AddDevice(root.RootDevice);
                var first = list.GetDevice("uuid:late-basic");
                // Without a loaded description the list cannot tell the device's kind, so it wraps
                // it as a NonRenvetecDevice.
                Assert.IsType<NonRenvetecDevice>(first);

                // The unit announces itself again, on the port the device list listens on.
                var alive = "NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: " + unit.DescriptionUrl
                    + "\r\nNT: urn:schemas-upnp-org:device:Basic:1\r\nNTS: ssdp:alive\r\nUSN: uuid:late-basic::urn:schemas-upnp-org:device:Basic:1\r\n\r\n";
                // The NOTIFY is sent again on every poll, because one UDP datagram sent before the
                // listener is ready would be lost and the wait would run out.
                Assert.True(WaitUntil(() =>
                {
                    TestDevice.SendUdp(alive, new IPEndPoint(IPAddress.Loopback, 2901));
                    return !(list.GetDevice("uuid:late-basic") is NonRenvetecDevice);
                }));
                Assert.Equal("MODEL-uuid:late", list.GetDevice("uuid:late-basic").Model);
                // The placeholder is replaced, not updated: the same object that was listed first
                // is reported as Removed.
                Assert.Same(first, Next(events, e => e.Action == DeviceListNotificationAction.Removed).RenvetecDevice);
            }
        }

        [Fact]
        public void NsmRest_QueriesDevicesContentsAttributesAndRecording()
        {
            var ep = FreeEndPoint("127.0.0.52");
            // LoadXml parses the description locally, so the camera's service ids are known
            // without a unit listening.
            var camera = LoadXml("uuid:rest", "127.0.0.52").GetDevice("urn:schemas-dranetia-com:device:Camera:1");
            // NSM device ids for a service are the device UDN, a slash and the serviceId, as
            // NsmStandIn stores them.
            var videoId = camera.UDN + "/urn:dranetia-com:serviceId:VideoOutput";
            using (var nsm = new NsmStandIn(ep))
            {
                nsm.Devices[videoId] = new Dictionary<string, string> { { "type", "Camera" } };
                nsm.Devices["uuid:nsd-1"] = new Dictionary<string, string> { { "type", "NSD" }, { "location", "http://127.0.0.53:80/d.xml" } };
                var provider = new NsmActionProvider();
                var start = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);

                // Both seeded entries come back when no type filter is given; the filtered call
                // below gets only the camera.
                Assert.Equal(2, provider.GetDevices(ep).Count);
                Assert.Equal(videoId, Assert.Single(provider.GetDevices(ep, "Camera")).Id);
                Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.53"), 80), Assert.Single(provider.GetMemberEndpoints(ep)));
                var content = Assert.Single(provider.GetContents(ep, videoId, start, start.AddHours(1)));
                Assert.Equal("AllRecord", content.EventType);
                Assert.Contains("sourceId=" + videoId, nsm.LastQuery);
                // The start time is sent as Unix seconds: 2020-01-01T00:00:00Z is 1577836800, plus
                // one day (86400) and 3 h 4 min 5 s (11045) gives 1577934245.
                Assert.Contains("startTime=1577934245", nsm.LastQuery);

                provider.SetRecordingForService(ep, camera, Dranetia + "VideoOutput:1", true);
                Assert.Equal("1", NsmActions.GetAttribute(ep, videoId, "guimode"));
                Assert.True(provider.GetRecordingForService(ep, camera, Dranetia + "VideoOutput:1"));
                provider.SetRecordingForService(ep, camera, Dranetia + "VideoOutput:1", false);
                Assert.False(provider.GetRecordingForService(ep, camera, Dranetia + "VideoOutput:1"));
                // After the delete the GET for the attribute gets a 404, which GetAttribute
                // reports as null.
                provider.DeleteAttribute(ep, videoId, "guimode");
                Assert.Null(NsmActions.GetAttribute(ep, videoId, "guimode"));

                var audioId = camera.GetFullyQualifiedServiceId(Dranetia + "AudioOutput:1");
                Assert.Null(provider.GetDevice(ep, audioId));
                provider.CreateAudioDevice(ep, audioId, "http://127.0.0.52:80/d.xml");
                Assert.Equal("Microphone", provider.GetDevice(ep, audioId).Type);
                provider.DeleteDevice(ep, audioId);
                Assert.False(nsm.Devices.ContainsKey(audioId));
            }
        }

        [Fact]
        public void NvrQuery_ReadsEveryPage()
        {
            using (var unit = new Unit("127.0.0.54", UnitDevices("uuid:nvr")))
            {
                var queries = new List<string>();
                unit.Soap = (service, action, args) =>
                {
                    if (action != "Query") return null;
                    queries.Add(args["streamQuery"]);
                    return args["streamQuery"].Contains("<pageHeader>")
                        ? Out("streamCatalog", Stream("c") + Header(3, 3))
                        : Out("streamCatalog", Stream("a") + Stream("b") + Header(2, 3));
                };
                var device = unit.Load();

                var results = RenvetecCommon.Query(device, new StreamQuery { SourceUri = "uuid:cam/vo", EventUrn = "AllRecord" });

                Assert.Equal(new[] { "a", "b", "c" }, results.Cast<StreamParameters>().Select(s => s.StreamSession.SessionId));
                // Two queries show Query stopped once the third entry had been read, and its
                // second query carried the queryId and nextEntry from the first page header.
                Assert.Equal(2, queries.Count);
                Assert.Contains("<sourceURI>uuid:cam/vo</sourceURI>", queries[0]);
                Assert.Contains("<queryId>q7</queryId><nextEntry>2</nextEntry>", queries[1]);
            }
        }

        [Fact]
        public void SoftwareUpdateHelper_SeesTheDeviceFetchItsManifest()
        {
            // A fresh temp folder per run, so files from an earlier run cannot be served; it is
            // deleted in the finally block.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Packages"));
            File.WriteAllText(Path.Combine(folder, "Packages", "Manifest.xml"), "<moduleCatalog><modelName>NET5400</modelName></moduleCatalog>");
            // The manifest is served by a hosted root device over the loopback network, from the
            // folder given here.
            var hosted = new UpnpFactory().CreateServerRootDevice(new LoopbackNetworkInfo(), folder, "QuaviZa", Common.SecurityModeUDN);
            try
            {
                hosted.StartDevice();
                using (var unit = new Unit("127.0.0.55", UnitDevices("uuid:upd")))
                {
                    string fetched = null;
                    unit.Soap = (service, action, args) =>
                    {
                        if (action != "Update") return null;
                        // The scripted unit does what a real one would on Update: it fetches the
                        // manifest URL it was sent, which is the request SoftwareUpdateHelper
                        // waits to see.
                        using (var web = new WebClient()) fetched = web.DownloadString(args["manifestURL"]);
                        return Out();
                    };
                    // The URL the unit is given is derived from the manifest's file path on the
                    // hosted device.
                    var manifest = hosted.GetRelativeUrl(Path.Combine(folder, "Packages", "Manifest.xml"));
                    using (var helper = new SoftwareUpdateHelper(hosted, manifest))
                    {
                        Assert.True(RenvetecCommon.Update(unit.Load(), manifest, "Packages/update.ppm", hosted.LocalIPEndPoints));
                        Assert.True(helper.WaitForSuccessfulRequest(TimeSpan.FromSeconds(10)));
                    }
                    var catalog = new ModuleCatalog();
                    // The text the unit fetched must parse as the manifest written above.
                    catalog.ReadModuleCatalog(fetched);
                    Assert.Equal("NET5400", catalog.ModelName);
                }
            }
            finally
            {
                // Cleanup runs even if an assertion fails, so the hosted device stops and the temp
                // folder goes.
                hosted.Dispose();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void GenaNotifications_ReachTheDeviceList()
        {
            // A basic root with a SystemManagerDevice child that offers DeviceRegistry, the
            // service the subscription below is made to.
            var devices = Dev("Basic", "uuid:sm-basic", "",
                Dev("SystemManagerDevice", "uuid:sm-sm", Svc("DeviceRegistry")));
            using (var unit = new Unit("127.0.0.56", devices))
            using (var scp = new SmartControlPoint(new UpnpFactory(), new LoopbackSsdpProvider()))
            {
                using var list = new DeviceList(scp, new UpnpFactory(), new LoopbackNetworkInfo());
                var root = unit.Load();
                // This static is set before SetSystemManager and AddDevice, which take place under
                // the collection lock held at the class.
                RenvetecCommon.NetworkInfo = new LoopbackNetworkInfo();
                DeviceRegistration.SetSystemManager(root);
                list.AddDevice(root);
                // Blocks until the unit sees a SUBSCRIBE and returns the callback URL from its
                // CALLBACK header; the NOTIFY is then sent there.
                var callback = unit.WaitForSubscription();
                var device = list.GetDevice("uuid:sm-basic");
                // The Changed handler is attached before the NOTIFY is sent, so the change cannot
                // be missed.
                var changed = new ManualResetEventSlim();
                device.Changed += (s, e) => changed.Set();

                // The SID matches the one Unit.Answer returned for the subscription; the state
                // delta sets "uuid:sm-basic" to "on".
                Notify(callback, "uuid:sub-1", "<e:propertyset xmlns:e=\"urn:schemas-upnp-org:event-1-0\"><e:property><A_ARG_TYPE_CDmUpnpStateDelta>"
                    + "<seqNum>4</seqNum><device><id>uuid:sm-basic</id><state>on</state></device></A_ARG_TYPE_CDmUpnpStateDelta></e:property></e:propertyset>");

                Assert.True(changed.Wait(10000));
                // The delta's "on" state is expected to be stored as Synced in the shared
                // attribute store for that UDN.
                Assert.Equal(DeviceState.Synced.ToString(), SmAttributes.Instance.GetAttributeString(SmDeviceStateAccessor.DefaultAttribute, "uuid:sm-basic"));
            }
        }

        [Fact]
        public void DranetiaConfig_ReadsAndWritesThroughTheDevice()
        {
            // A full configuration section with every value the round trip checks below.
            const string stored = "<configurations><configuration section=\"Dranetia\">"
                + "<renewInterval latency=\"5\">300</renewInterval><ssdp ttl=\"2\"><port in=\"1\" out=\"1\" search=\"1\">1900</port></ssdp>"
                + "<threadPool><minThreads>2</minThreads><threadIdleTimeout>7000</threadIdleTimeout></threadPool>"
                + "<ntpAddress>127.0.0.1</ntpAddress><isSynced>1</isSynced><gmtOffset>-300</gmtOffset></configuration></configurations>";
            using (var unit = new Unit("127.0.0.57", UnitDevices("uuid:cfg")))
            {
                string written = null;
                unit.Soap = (service, action, args) =>
                {
                    if (action != "SetConfiguration" || service != "DranetiaConfiguration") return null;
                    written = args["dranetiaConfig"];
                    return Out();
                };
                var config = new DranetiaConfig();
                config.ReadXml(stored);
                // Two values are changed after reading, so the written XML must show the edits and
                // not only the stored text.
                config.DranetiaConfigSection.Ssdp.Ttl = 4;
                config.DranetiaConfigSection.IsDefault = true;

                // The unit keeps whatever config text the SetConfiguration call on
                // DranetiaConfiguration carries, and it is parsed again below.
                RenvetecCommon.SetDranetiaConfiguration(unit.Load(), config.GetXml());

                var back = new DranetiaConfig();
                back.ReadXml(written);
                var section = back.DranetiaConfigSection;
                // Order of the expected values: renew interval, its latency, the edited TTL (4,
                // not the stored 2), the SSDP port, min threads, idle timeout and GMT offset.
                Assert.Equal(new[] { 300, 5, 4, 1900, 2, 7000, -300 }, new[] { section.RenewInterval, section.RenewIntervalLatency,
                    section.Ssdp.Ttl, section.Ssdp.Ports[0].Port, section.ThreadPool.MinThreads, section.ThreadPool.IdleTimeout, section.GmtOffset });
                Assert.Equal("127.0.0.1", section.NtpAddress);
                Assert.True(section.IsSynced && section.IsDefault);

                // With no SSDP ports the ssdp element closes itself; what follows it is still read.
                var noPorts = new DranetiaConfig();
                // A section with no ports is written and read again, which takes the self-closed
                // ssdp element branch of the reader.
                noPorts.ReadXml(new DranetiaConfig { DranetiaConfigSection = { NtpAddress = "127.0.0.1", IsSynced = true } }.GetXml());
                Assert.Equal("127.0.0.1", noPorts.DranetiaConfigSection.NtpAddress);
                Assert.True(noPorts.DranetiaConfigSection.IsSynced);
            }
        }

        [Fact]
        public void SoapErrors_AreReportedOrMapped()
        {
            using (var unit = new Unit("127.0.0.58", Dev("Basic", "uuid:err-basic", "",
                Dev("Camera", "uuid:err-cam", Svc("DranetiaConfiguration") + Svc("VideoOutput") + Svc("SoftwareUpdate")))))
            {
                // With every call faulting, the Unit still counts each SOAP post in Calls.
                unit.Soap = (service, action, args) => null; // every action faults
                var device = unit.Load();
                // The wrapper is created over the same device, so its own SOAP calls also hit the
                // faulting unit.
                var renvetec = new RenvetecDevice(device);

                // The unit's tree has no EncoderConfiguration service, so the call fails before
                // any SOAP request, and the friendly message names the missing service.
                var missing = Assert.Throws<ServiceNotFoundException>(() => RenvetecCommon.GetEncoderConfiguration(device));
                Assert.Contains("EncoderConfiguration", LogEntry.GetFriendlyErrorMessage(missing, "Not updated."));
                // The 401 comes from the UPnP error code in the fault body that Unit.Answer
                // writes.
                Assert.Contains("401", LogEntry.GetFriendlyErrorMessage(Assert.Throws<SoapException>(() => RenvetecCommon.Restart(device))));
                Assert.Throws<SoapException>(() => RenvetecCommon.Query(device));
                Assert.Throws<SoapException>(() => RenvetecCommon.GetTTL(device));
                // Update reports a fault as false instead of throwing.
                Assert.False(RenvetecCommon.Update(device, "m.xml", "p.ppm", new[] { new IPEndPoint(IPAddress.Loopback, 1) }));
                // Waits until at least seven SOAP posts have reached the unit before the wrapper's
                // fields are read.
                Assert.True(WaitUntil(() => unit.Calls >= 7));
                // After a faulted call the version is empty and the registration state stays
                // NotSet.
                Assert.Equal(string.Empty, renvetec.Version);
                Assert.Equal(ThreeStateBool.NotSet, renvetec.IsRegistered);
                // The camera's services say nothing of PTZ, so the check is false.
                Assert.False(device.GetDevice("urn:schemas-dranetia-com:device:Camera:1").IsPtzDevice());
            }
        }

        [Fact]
        public void NsmErrors_GiveEmptyResults()
        {
            // Nothing listens on this port yet, so every call below fails to connect.
            var closed = FreeEndPoint("127.0.0.59");
            Assert.Empty(NsmActions.GetDevices(closed));
            Assert.Empty(NsmActions.GetContents(closed));
            Assert.Null(NsmActions.GetAttribute(closed, "uuid:x", "record"));

            using (var nsm = new NsmStandIn(closed))
            {
                // Malformed JSON, even with a usable first item, gives an empty list, not a
                // partial one.
                nsm.Contents = "{\"contents\": [ {\"sourceId\": \"only-this\"} ], \"broken\": }";
                Assert.Empty(NsmActions.GetContents(closed));
                // The same call accepts an XML body and finds the one content in it.
                nsm.Contents = "<contents><content><sourceId>s</sourceId></content></contents>";
                Assert.Single(NsmActions.GetContents(closed));
                var camera = LoadXml("uuid:nsmerr", "127.0.0.59").GetDevice("urn:schemas-dranetia-com:device:Camera:1");
                Assert.Null(NsmActions.GetRecordingForService(closed, camera, Dranetia + "VideoOutput:1"));
                // Both an unknown device id and a service the camera does not have give null.
                Assert.Null(NsmActions.GetRecordingForService(closed, camera, Dranetia + "Missing:1"));
            }
        }

        #region Stand-ins

        /// <summary>Root Basic, a Dranetia unit device with the device services and a camera.</summary>
        private static string UnitDevices(string udn)
        {
            // Three nested devices whose UDNs share the given prefix with suffixes -basic,
            // -dranetia and -camera; the camera carries the VideoOutput and AudioOutput services
            // the NSM tests use.
            return Dev("Basic", udn + "-basic", "",
                Dev("Dranetia", udn + "-dranetia", Svc("DranetiaConfiguration") + Svc("SoftwareUpdate"),
                    Dev("Camera", udn + "-camera", Svc("VideoOutput") + Svc("AudioOutput") + Svc("CameraConfiguration"))));
        }

        private static string Dev(string type, string udn, string services, string children = "")
        {
            // Only "Basic" gets the upnp-org schema; every other type is placed under
            // dranetia-com. The model name keeps the UDN up to its first '-', so the same prefix
            // gives the same model for every device in a tree.
            return "<device><deviceType>urn:schemas-" + (type == "Basic" ? "upnp-org" : "dranetia-com") + ":device:" + type + ":1</deviceType>"
                + "<friendlyName>" + type + "</friendlyName><modelName>MODEL-" + udn.Split('-')[0] + "</modelName><UDN>" + udn + "</UDN>"
                + "<serviceList>" + services + "</serviceList><deviceList>" + children + "</deviceList></device>";
        }

        private static string Svc(string name)
        {
            // Each service's control and event URLs end in its name, which is how Unit.Answer
            // finds the service from the request path.
            return "<service><serviceType>" + Dranetia + name + ":1</serviceType><serviceId>urn:dranetia-com:serviceId:" + name + "</serviceId>"
                + "<SCPDURL>/scpd/" + name + "</SCPDURL><controlURL>/ctl/" + name + "</controlURL><eventSubURL>/evt/" + name + "</eventSubURL></service>";
        }

        private static string Description(string devices)
        {
            return "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>"
                + devices + "</root>";
        }

        private static IDevice LoadXml(string udn, string ip)
        {
            // Parses the description without a request; the URI only sets the base address, so the
            // device reports the given IP.
            return new UpnpFactory().FromDescriptionXml(Description(UnitDevices(udn)), new Uri("http://" + ip + ":80/d.xml")).RootDevice;
        }

        private static string Stream(string session)
        {
            // One catalog entry whose session id is what NvrQuery_ReadsEveryPage compares.
            return "<streamParameters><eventType>AllRecord</eventType><streamSession><sessionId>" + session + "</sessionId>"
                + "<sourceURI>uuid:cam/vo</sourceURI></streamSession></streamParameters>";
        }

        private static string Header(int next, int total)
        {
            // Page header with the fixed query id "q7"; nextEntry and totalEntries decide whether
            // another page is asked for.
            return "<pageHeader><queryId>q7</queryId><nextEntry>" + next + "</nextEntry><totalEntries>" + total + "</totalEntries></pageHeader>";
        }

        /// <summary>
        /// Builds SOAP output arguments from name, value pairs: Out("version", "2.8.1") gives one
        /// entry, and Out() an empty map that still means success; a trailing odd name is dropped.
        /// </summary>
        private static Dictionary<string, string> Out(params string[] pairs)
        {
            var result = new Dictionary<string, string>();
            for (var i = 0; i + 1 < pairs.Length; i += 2) result[pairs[i]] = pairs[i + 1];
            return result;
        }

        private static T Next<T>(BlockingCollection<T> items, Func<T, bool> match)
        {
            // One deadline for the whole wait, so items that do not match do not extend it.
            var until = DateTime.Now.AddSeconds(10);
            T item;
            // The wait shrinks as time passes; Math.Max keeps it at 1 ms or more after the
            // deadline, since a negative timeout other than -1 makes TryTake throw. Items that do
            // not match are dropped.
            while (items.TryTake(out item, Math.Max(1, (int)(until - DateTime.Now).TotalMilliseconds)))
                if (match(item)) return item;
            throw new TimeoutException("No matching event within 10 s.");
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            // Polls up to 100 times with 100 ms sleeps, about ten seconds, then checks once more
            // so a condition met during the last sleep still counts.
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        /// <summary>Sends a GENA NOTIFY to the callback URL and reads the status line.</summary>
        private static void Notify(Uri callback, string sid, string body)
        {
            // A raw TCP request, because a GENA NOTIFY is not a method the usual HTTP clients
            // send.
            using (var client = new TcpClient(callback.Host, callback.Port))
            using (var stream = client.GetStream())
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                var head = "NOTIFY " + callback.AbsolutePath + " HTTP/1.1\r\nHOST: " + callback.Authority + "\r\nCONTENT-TYPE: text/xml\r\nNT: upnp:event\r\n"
                    + "NTS: upnp:propchange\r\nSID: " + sid + "\r\nSEQ: 0\r\nContent-Length: " + bytes.Length + "\r\n\r\n";
                var headBytes = Encoding.ASCII.GetBytes(head);
                stream.Write(headBytes, 0, headBytes.Length);
                stream.Write(bytes, 0, bytes.Length);
                // Reads only the status line; the listener must answer 200 for the notification to
                // be accepted.
                Assert.StartsWith("HTTP/1.1 200", new StreamReader(stream).ReadLine());
            }
        }

        /// <summary>
        /// A free port stands in for the NSM's port 10000, which a run just before may still hold.
        /// </summary>
        private static IPEndPoint FreeEndPoint(string ip)
        {
            var address = IPAddress.Parse(ip);
            // The port is found free on the given address when asked; the NsmStandIn then binds
            // the same endpoint.
            return new IPEndPoint(address, TestDevice.FreeTcpPort(address));
        }

        /// <summary>A small HTTP server on one loopback address; Handle answers each request.</summary>
        private class Server : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public Server(string ip, int port)
            {
                Ip = ip;
                // A port of 0 means take any free port on the address; a given port is used as is.
                Port = port == 0 ? TestDevice.FreeTcpPort(IPAddress.Parse(ip)) : port;
                _listener.Prefixes.Add("http://" + ip + ":" + Port + "/");
                _listener.Start();
                // Requests are answered one at a time on a background thread, so a hung server
                // does not keep the test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public string Ip { get; private set; }
            public int Port { get; private set; }
            /// <summary>
            /// Gets the context and request body and returns the reply body; null is sent as an
            /// empty body with whatever status the handler set.
            /// </summary>
            public Func<HttpListenerContext, string, string> Handle;

            private void Serve()
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once Dispose closes the listener, which ends the thread.
                    try { ctx = _listener.GetContext(); }
                    catch (Exception) { return; }
                    try
                    {
                        string body;
                        using (var reader = new StreamReader(ctx.Request.InputStream)) body = reader.ReadToEnd();
                        var reply = Handle(ctx, body) ?? string.Empty;
                        var bytes = Encoding.UTF8.GetBytes(reply);
                        ctx.Response.ContentLength64 = bytes.Length;
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                    catch (Exception) { ctx.Response.Abort(); }
                }
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }

        /// <summary>
        /// A unit: its description, SOAP on /ctl/{service} (Soap gives the output arguments, null
        /// for a fault) and GENA subscriptions on /evt/{service}.
        /// </summary>
        private sealed class Unit : Server
        {
            private readonly string _description;
            private readonly BlockingCollection<Uri> _callbacks = new BlockingCollection<Uri>();
            /// <summary>
            /// Gets the service name from the URL, the action's local name and its arguments;
            /// returning null makes Answer send a 401 fault. By default every action faults.
            /// </summary>
            public Func<string, string, Dictionary<string, string>, Dictionary<string, string>> Soap = (s, a, args) => null;
            /// <summary>
            /// Incremented on the listener thread with Interlocked and polled by the tests.
            /// </summary>
            public int Calls;

            public Unit(string ip, string devices) : base(ip, 0)
            {
                _description = Description(devices);
                Handle = Answer;
            }

            /// <summary>
            /// The port is chosen when the Server starts, so the URL is valid only after
            /// construction.
            /// </summary>
            public Uri DescriptionUrl { get { return new Uri("http://" + Ip + ":" + Port + "/desc.xml"); } }

            public IDevice Load()
            {
                // Loads the description over HTTP from this unit, so the device's control URLs
                // point back at it.
                return new UpnpFactory().FromDescription(DescriptionUrl).RootDevice;
            }

            public Uri WaitForSubscription()
            {
                Uri callback;
                Assert.True(_callbacks.TryTake(out callback, 10000), "No SUBSCRIBE within 10 s.");
                return callback;
            }

            private string Answer(HttpListenerContext ctx, string body)
            {
                var path = ctx.Request.Url.AbsolutePath;
                if (path == "/desc.xml") return _description;
                if (ctx.Request.HttpMethod == "SUBSCRIBE")
                {
                    // The CALLBACK header holds the URL in angle brackets, which are trimmed off;
                    // the URL is queued for WaitForSubscription.
                    _callbacks.Add(new Uri(ctx.Request.Headers["CALLBACK"].Trim('<', '>', ' ')));
                    // A fixed SID, the one Notify is given in
                    // GenaNotifications_ReachTheDeviceList.
                    ctx.Response.Headers.Add("SID", "uuid:sub-1");
                    ctx.Response.Headers.Add("TIMEOUT", "Second-1800");
                    return null;
                }
                if (ctx.Request.HttpMethod != "POST" || !path.StartsWith("/ctl/"))
                {
                    // UNSUBSCRIBE is accepted with 200; any other request that is not a POST to
                    // /ctl/ gets 404.
                    ctx.Response.StatusCode = ctx.Request.HttpMethod == "UNSUBSCRIBE" ? 200 : 404;
                    return null;
                }
                Interlocked.Increment(ref Calls);
                // Drops the "/ctl/" prefix, leaving the service name from Svc.
                var service = path.Substring(5);
                var doc = new XmlDocument();
                doc.LoadXml(body);
                // The action is the first child of the SOAP Body, and its child elements are the
                // arguments by local name; a repeated argument name makes ToDictionary throw, and
                // the request is aborted.
                var call = doc.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
                var args = call.ChildNodes.OfType<XmlElement>().ToDictionary(e => e.LocalName, e => e.InnerText);
                var outputs = Soap(service, call.LocalName, args);
                ctx.Response.ContentType = "text/xml";
                const string envelope = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{0}</s:Body></s:Envelope>";
                if (outputs == null)
                {
                    ctx.Response.StatusCode = 500;
                    // A UPnP error with code 401 and status 500, the form SOAP control errors
                    // take.
                    return string.Format(envelope, "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">"
                        + "<errorCode>401</errorCode><errorDescription>Invalid Action</errorDescription></UPnPError></detail></s:Fault>");
                }
                // The response element is the action name plus "Response", in the namespace of the
                // service type Svc declared for that service.
                return string.Format(envelope, "<u:" + call.LocalName + "Response xmlns:u=\"" + Dranetia + service + ":1\">"
                    + string.Concat(outputs.Select(o => "<" + o.Key + ">" + o.Value + "</" + o.Key + ">")) + "</u:" + call.LocalName + "Response>");
            }
        }

        /// <summary>
        /// The NSM REST interface: devices with attributes, kept in memory, and a fixed contents
        /// answer.
        /// </summary>
        private sealed class NsmStandIn : Server
        {
            /// <summary>
            /// Written by both the test thread and the listener thread, hence a concurrent map;
            /// each value maps attribute names to text.
            /// </summary>
            public readonly ConcurrentDictionary<string, Dictionary<string, string>> Devices = new ConcurrentDictionary<string, Dictionary<string, string>>();
            /// <summary>
            /// Query string of the last contents request, unescaped, so tests can look for plain
            /// text such as "sourceId=".
            /// </summary>
            public string LastQuery;
            /// <summary>
            /// A single JSON content; tests swap this text to try other bodies.
            /// </summary>
            public string Contents = "{\"contents\": [ {\"sourceId\": \"s\", \"startTime\": 1, \"endTime\": 2, \"eventType\": \"AllRecord\", "
                + "\"locked\": 0, \"priority\": 1, \"type\": \"video\", \"location\": \"l\"} ]}";

            public NsmStandIn(IPEndPoint ep) : base(ep.Address.ToString(), ep.Port)
            {
                Handle = Answer;
            }

            private string Answer(HttpListenerContext ctx, string body)
            {
                var raw = ctx.Request.RawUrl;
                var query = raw.Contains("?") ? raw.Substring(raw.IndexOf('?') + 1) : string.Empty;
                // Splitting comes before unescaping, so an id whose slash arrives escaped, like
                // the video service id, stays one segment.
                var parts = (query.Length > 0 ? raw.Substring(0, raw.IndexOf('?')) : raw).Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                var method = ctx.Request.HttpMethod;
                ctx.Response.ContentType = "application/xml";
                // Every contents request gets the same Contents text, whatever the query; only
                // LastQuery records the query.
                if (parts[0] == "contents")
                {
                    LastQuery = Uri.UnescapeDataString(query);
                    return Contents;
                }
                Dictionary<string, string> attributes = null;
                // A request naming an unknown device gets 404, except a PUT of the device itself,
                // which creates it.
                if (parts.Length > 1 && !Devices.TryGetValue(parts[1], out attributes) && !(method == "PUT" && parts.Length == 2))
                {
                    ctx.Response.StatusCode = 404;
                    return null;
                }
                if (parts.Length == 1)
                    return DevicesXml(Devices.Where(d => !query.StartsWith("type=") || d.Value["type"] == query.Substring(5)));
                if (parts.Length == 2)
                {
                    if (method == "GET") return DevicesXml(Devices.Where(d => d.Key == parts[1]));
                    if (method == "DELETE") Devices.TryRemove(parts[1], out attributes);
                    if (method == "PUT")
                    {
                        var doc = new XmlDocument();
                        doc.LoadXml(body);
                        // A device PUT replaces all its attributes with the name and text of each
                        // attribute element in the body.
                        Devices[parts[1]] = doc.GetElementsByTagName("attribute").OfType<XmlElement>().ToDictionary(a => a.GetAttribute("name"), a => a.InnerText);
                    }
                    return null;
                }
                // The fourth segment names the attribute; the third segment is not checked.
                var name = parts[3];
                if (method == "PUT")
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(body);
                    // An attribute PUT stores the text of the body's root element.
                    attributes[name] = doc.DocumentElement.InnerText;
                }
                else if (method == "DELETE")
                    attributes.Remove(name);
                else if (attributes.ContainsKey(name))
                    return "<attribute name=\"" + name + "\">" + attributes[name] + "</attribute>";
                else
                    ctx.Response.StatusCode = 404;
                return null;
            }

            private static string DevicesXml(IEnumerable<KeyValuePair<string, Dictionary<string, string>>> devices)
            {
                // Writes devices with their attributes as the XML the NSM calls parse; keys and
                // values are not escaped.
                return "<devices>" + string.Concat(devices.Select(d => "<device id=\"" + d.Key + "\"><attributes>"
                    + string.Concat(d.Value.Select(a => "<attribute name=\"" + a.Key + "\">" + a.Value + "</attribute>")) + "</attributes></device>")) + "</devices>";
            }
        }

        /// <summary>
        /// Answers an M-SEARCH sent to the SSDP group on the loopback interface with a unicast reply
        /// from the unit's address.
        /// </summary>
        private sealed class SsdpResponder : IDisposable
        {
            private readonly UdpClient _group = new UdpClient();

            public SsdpResponder(Uri location, string udn)
            {
                var group = IPAddress.Parse("239.255.255.250");
                // ReuseAddress lets this socket share port 1900 with other SSDP sockets on the
                // machine.
                _group.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _group.Client.Bind(new IPEndPoint(group, 1900));
                // Joins the group on the loopback interface only, so searches sent on other
                // interfaces are not seen.
                _group.JoinMulticastGroup(group, IPAddress.Loopback);
                new Thread(() =>
                {
                    try
                    {
                        // Replies go out from a socket bound to the unit's own address, so the
                        // answer seems to come from the unit.
                        using (var reply = new UdpClient(new IPEndPoint(IPAddress.Parse(location.Host), 0)))
                            for (;;)
                            {
                                var from = new IPEndPoint(IPAddress.Any, 0);
                                // Every datagram received is answered with the root-device
                                // response, whatever it holds; the last one is kept in Search for
                                // the test to check.
                                Search = Encoding.ASCII.GetString(_group.Receive(ref from));
                                var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: " + location
                                    + "\r\nST: upnp:rootdevice\r\nUSN: " + udn + "::upnp:rootdevice\r\n\r\n");
                                // The reply is unicast back to the sender's address and port, as
                                // SSDP search responses are.
                                reply.Send(bytes, bytes.Length, from);
                            }
                    }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Volatile because the background thread writes it and the test thread reads it.
            /// </summary>
            public volatile string Search;

            public void Dispose()
            {
                _group.Close();
            }
        }

        #endregion
    }
}
