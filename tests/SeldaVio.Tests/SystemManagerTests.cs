using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Delegates;
using Xunit;

namespace SeldaVio.Tests
{
    /// <summary>
    /// Each test serves a small System Manager on its own 127.0.0.6x (descriptions and SOAP over
    /// HTTP, key registration over TCP). SystemManager, DeviceRegistration and
    /// SmAttributes.Instance are process-wide, so these tests run one at a time.
    /// </summary>
    [Collection("SystemManager")]
    public class SystemManagerTests
    {
        /// <summary>
        /// Registry type strings: the first test searches for Basic, so the Camera entry there must
        /// be filtered out.
        /// </summary>
        private const string Basic = "urn:schemas-upnp-org:device:Basic:1";
        private const string Camera = "urn:schemas-dranetia-com:device:Camera:1";

        [Fact]
        public void RegistrySearch_ReadsEveryPage()
        {
            using (var sm = new StandInSm("127.0.0.61"))
            {
                // Five entries, four of type Basic; the attribute pairs are stored as attr: keys
                // and returned only when a query names them.
                sm.Add("uuid:a", Basic, "Synced", "SYS_UpnpDevDescUrl", "http://127.0.0.71:80/a.xml");
                sm.Add("uuid:b", Basic, "Online", "SYS_UpnpDevDescUrl", "http://127.0.0.72:80/b.xml");
                sm.Add("uuid:c", Basic, "Offline");
                sm.Add("uuid:d", Basic, "Online");
                sm.Add("uuid:cam", Camera, "Online");
                // The description served at /SystemManagerDevice.xml is fetched and parsed; its
                // embedded device carries the DeviceRegistry service at /ctl/registry.
                DeviceRegistration.SetSystemManager(sm.Load("/SystemManagerDevice.xml"));

                var query = DeviceQuery.CreateDeviceTypeSearch(Basic);
                // Requested attribute names reach the server as name elements inside devQuery,
                // which the first recorded call is checked for below.
                query.AddDeviceAttribute("SYS_UpnpDevDescUrl");
                var results = SystemManager.SmGetDevices(query);

                Assert.Equal(new[] { "uuid:a", "uuid:b", "uuid:c", "uuid:d" }, results.Cast<DeviceResult>().Select(r => r.UDN));
                // The expected address is the host in uuid:b's SYS_UpnpDevDescUrl value.
                Assert.Equal(IPAddress.Parse("127.0.0.72"), results.GetResultByUdn("uuid:b").IPAddress);
                // Index 2 is uuid:c, the entry added as Offline.
                Assert.Equal(DeviceState.Offline, results[2].DeviceState);
                // Every GetPage response from StandInSm carries seqNum 7.
                Assert.Equal(7, results.SequenceNumber);
                var calls = sm.Calls("GetPage");
                // Four matches at two a page: the first call runs the query and answers next 2 of
                // total 4; the second sends next 2 back in pageReq and gets next 4, equal to
                // total.
                Assert.Equal(2, calls.Count);
                Assert.Contains("<name>SYS_UpnpDevDescUrl</name>", calls[0]["devQuery"]);
                Assert.Contains("<next>2</next>", calls[1]["pageReq"]);
            }
        }

        [Fact]
        public void FriendlyNamesAndStates_ComeFromSmAttributes()
        {
            using (var sm = new StandInSm("127.0.0.62"))
            {
                sm.Add("uuid:a", Basic, "Synced", "friendlyName", "Lobby");
                sm.Add("uuid:b", Basic, "Online", "SYS_UpnpFriendlyName", "Unit B");
                sm.Add("uuid:cam", Camera, "Online", "friendlyName", "Door", "SYS_PERM_Location", "/Site/Floor1/");
                // Keys feeds GetKeys: true is sent as accepted=1 and false as accepted=0.
                sm.Keys["uuid:a"] = true;
                sm.Keys["uuid:b"] = false;
                DeviceRegistration.SetSystemManager(sm.Load("/SystemManagerDevice.xml"));
                // SmAttributes.Instance is shared by the whole process; SYS_PERM_Location is
                // registered for the Camera type only.
                var attributes = SmAttributes.Instance;
                attributes.RegisterAttribute("SYS_UpnpFriendlyName");
                attributes.RegisterAttribute("SYS_PERM_Location", Camera);

                // The test waits up to 20 seconds for SmAttributesObtained instead of relying on
                // StartGetSmAttributes having finished on return.
                var obtained = new ManualResetEventSlim();
                EventHandler handler = (s, e) => obtained.Set();
                attributes.SmAttributesObtained += handler;
                try
                {
                    attributes.StartGetSmAttributes();
                    Assert.True(obtained.Wait(20000));
                }
                finally
                {
                    // Unsubscribed in finally because the shared instance outlives this test.
                    attributes.SmAttributesObtained -= handler;
                }

                ISmRegistrationInfo info = new SmRegistrationInfo(attributes);
                var a = new RenvetecDevice { UDN = "uuid:a" };
                var b = new RenvetecDevice { UDN = "uuid:b" };
                // The device's own name is "Camera 1", so "Door" can only come from the registry's
                // friendlyName.
                var camera = NewDevice("uuid:cam", "Camera 1");
                Assert.Equal("Lobby", info.GetFriendlyName(a));
                Assert.Equal("Unit B", info.GetFriendlyName(b));
                Assert.Equal("Door", info.GetFriendlyName(camera, ""));
                Assert.Equal(DeviceState.Synced, info.GetDeviceState(a));
                Assert.Equal(DeviceState.Online, info.GetDeviceState(b));
                // The SM's names for the states show as the lists' names.
                Assert.Equal("None Synced Synced Online Offline Offline", string.Join(" ", new[] { DeviceState.unknown, DeviceState.Sync, DeviceState.on, DeviceState.Online, DeviceState.off, DeviceState.Gone }));
                // uuid:a has an accepted key and uuid:b a rejected one, giving opposite
                // registration results.
                Assert.True(info.IsSmRegistered(a) && info.IsSmSynced(a));
                Assert.False(info.IsSmRegistered(b) || info.IsSmSynced(b));
                // The stored value "/Site/Floor1/" yields its two parts with no empty entries from
                // the slashes at either end.
                Assert.Equal(new[] { "Site", "Floor1" }, info.GetLocations(camera));
                Assert.Null(attributes.GetAttributeString("SYS_PERM_Location", "uuid:a")); // cameras only

                // A rename goes to the SM, and fetching the one attribute reads it back.
                SystemManager.SetDeviceAttributeValue("uuid:a", "friendlyName", "Front Lobby", true);
                Assert.True(attributes.GetSmAttribute("friendlyName"));
                Assert.Equal("Front Lobby", a.FriendlyName);
            }
        }

        [Fact]
        public void Registration_AsksTheLocator_ThenExchangesKeys()
        {
            using (var sm = new StandInSm("127.0.0.63"))
            {
                // The client's key pair; its exponent and modulus must appear in the key request
                // checked below.
                var privateKey = new PrivateKey();
                Configuration.Instance.PrivateKey = privateKey;
                var locator = sm.Load("/Locator.xml");
                PublicKey locatorKey = null, serverKey = null, registered = null;
                // When registration starts its search, this handler hands it the locator device
                // already loaded from StandInSm.
                EventHandler searching = (s, e) => DeviceRegistration.SetLocator(locator);
                KeyPairHandler onLocatorKey = (s, e) => locatorKey = e.Key;
                KeyPairHandler onServerKey = (s, e) => serverKey = e.Key;
                KeyPairHandler onRegistered = (s, e) => registered = e.Key;
                var registration = DeviceRegistration.Instance;
                registration.SMSearchStarted += searching;
                registration.SMLocatorKeyObtained += onLocatorKey;
                registration.ServerKeyObtained += onServerKey;
                registration.PublicKeyRegistered += onRegistered;
                try
                {
                    // Register runs on a pool thread with a 30 second limit, so a hang fails the
                    // test instead of blocking the run.
                    Assert.True(Task.Run(() => DeviceRegistration.Register(NewDevice("uuid:utilities", "Utilities PC"))).Wait(30000));
                }
                finally
                {
                    registration.SMSearchStarted -= searching;
                    registration.SMLocatorKeyObtained -= onLocatorKey;
                    registration.ServerKeyObtained -= onServerKey;
                    registration.PublicKeyRegistered -= onRegistered;
                }

                Assert.True(DeviceRegistration.IsRegistered);
                Assert.Single(sm.Calls("GetLocation"));
                // ServeKeys records one request per connection, reading up to and including the
                // pubKeyNBuff line.
                var request = Assert.Single(sm.KeyRequests);
                var mine = new PublicKey(privateKey).Key;
                // The request starts with the section header and these fields in this order, each
                // line ending in \n.
                Assert.StartsWith("[keyRegRequest]\ndevUdn=uuid:utilities\ndeviceName=Utilities PC\nkeyNBits=256\n", request);
                Assert.Contains("pubKeyEBuff=" + Base64.Encode(mine.Exponent) + "\npubKeyNBuff=" + Base64.Encode(mine.Modulus) + "\n", request);
                // Keys are compared by modulus against the ones StandInSm generated for
                // GetLocation and for its key reply.
                Assert.Equal(sm.LocatorKey.Modulus, locatorKey.Key.Modulus);
                Assert.Equal(sm.ServerKey.Modulus, serverKey.Key.Modulus);
                Assert.Equal(mine.Modulus, registered.Key.Modulus);
                // The key reply's dmUrl points at the SM description, whose root device is
                // uuid:sm-root.
                Assert.Equal("uuid:sm-root", SystemManager.Device.UDN);
            }
        }

        [Fact]
        public void Errors_SoapFaultsReachTheCaller()
        {
            using (var sm = new StandInSm("127.0.0.64"))
            {
                sm.Add("uuid:a", Basic, "Synced", "friendlyName", "Lobby");
                DeviceRegistration.SetSystemManager(sm.Load("/SystemManagerDevice.xml"));
                // Both actions now return status 500 with errorCode 501 in the fault detail.
                sm.Faults.Add("GetPage");
                sm.Faults.Add("SetDeviceAttributeValue");

                var fault = Assert.Throws<SoapException>(() => SystemManager.SmGetDevices(DeviceQuery.CreateUDNSearch("uuid:a")));
                Assert.Contains("501", fault.Message);
                // GetSmAttribute reports the faulted fetch as false rather than throwing.
                Assert.False(SmAttributes.Instance.GetSmAttribute("friendlyName"));
                Assert.Throws<SoapException>(() => SystemManager.SetDeviceAttributeValue("uuid:a", "friendlyName", "x", true));
            }
        }

        [Fact]
        public void Errors_RefusedRegistrations()
        {
            using (var sm = new StandInSm("127.0.0.65", 60000))
            {
                Configuration.Instance.PrivateKey = new PrivateKey();
                DeviceRegistration.Instance.RemoteUI = NewDevice("uuid:utilities", "Utilities PC");
                IDeviceRegistration registration = DeviceRegistration.Instance;

                // The SM answers without its location: not registered.
                sm.KeyReply = "[keyRegResponse]\nexception=refused\n";
                // The reply holds only exception=refused, with no dmUrl or server key; one request
                // is still sent and recorded.
                Assert.False(registration.RegisterWithSm(sm.Load("/SystemManagerDevice.xml")));
                Assert.Single(sm.KeyRequests);

                // Nothing listens for keys there.
                var elsewhere = new UpnpFactory().FromDescriptionXml(sm.SmDescription, new Uri("http://127.0.0.66:60001/SystemManagerDevice.xml"));
                Assert.ThrowsAny<SocketException>(() => registration.RegisterWithSm(elsewhere.RootDevice));

                // The locator fails GetLocation: registration gives up.
                sm.Faults.Add("GetLocation");
                var locator = sm.Load("/Locator.xml");
                var failed = false;
                EventHandler searching = (s, e) => DeviceRegistration.SetLocator(locator);
                EventHandler onFailed = (s, e) => failed = true;
                DeviceRegistration.Instance.SMSearchStarted += searching;
                DeviceRegistration.Instance.RegistrationFailed += onFailed;
                try
                {
                    // With GetLocation faulting, Register must still return within 30 seconds and
                    // raise RegistrationFailed.
                    Assert.True(Task.Run(() => DeviceRegistration.Register()).Wait(30000));
                }
                finally
                {
                    DeviceRegistration.Instance.SMSearchStarted -= searching;
                    DeviceRegistration.Instance.RegistrationFailed -= onFailed;
                }
                Assert.True(failed);
                Assert.False(DeviceRegistration.IsRegistered);
            }
        }

        /// <summary>
        /// Builds a bare device that has only its UDN and friendly name set.
        /// </summary>
        private static IDevice NewDevice(string udn, string name)
        {
            var device = new UpnpFactory().NewDevice();
            device.UDN = udn;
            device.FriendlyName = name;
            return device;
        }

        /// <summary>
        /// A System Manager with its locator: descriptions and SOAP (DeviceRegistry GetPage, two
        /// items a page, GetKeys, SetDeviceAttributeValue; locator GetLocation) on a free port, and a
        /// key-registration listener on ip:keyPort (a free port when 0).
        /// </summary>
        private sealed class StandInSm : IDisposable
        {
            /// <summary>
            /// SOAP envelope format; {0} takes the body content, a response element or a fault.
            /// </summary>
            private const string Envelope = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{0}</s:Body></s:Envelope>";

            private readonly string _ip;
            private readonly string _base;
            private readonly HttpListener _http = new HttpListener();
            private readonly TcpListener _keys;
            private readonly List<Dictionary<string, string>> _devices = new List<Dictionary<string, string>>();
            /// <summary>
            /// Query id to its full result list, so later GetPage calls can resume; ids run q0, q1
            /// and so on and are never removed.
            /// </summary>
            private readonly Dictionary<string, List<Dictionary<string, string>>> _queries = new Dictionary<string, List<Dictionary<string, string>>>();
            /// <summary>
            /// Every SOAP call in arrival order with its action name and argument texts; the HTTP
            /// thread adds while the test thread reads.
            /// </summary>
            private readonly ConcurrentQueue<KeyValuePair<string, Dictionary<string, string>>> _calls = new ConcurrentQueue<KeyValuePair<string, Dictionary<string, string>>>();

            public StandInSm(string ip, int keyPort = 0)
            {
                _ip = ip;
                var locatorKey = new PrivateKey();
                var serverKey = new PrivateKey();
                LocatorKey = new PublicKey(locatorKey).Key;
                ServerKey = new PublicKey(serverKey).Key;
                // Binding port 0 gets a free port from the system; it is released and then taken
                // by HttpListener at the same address.
                var port = new TcpListener(IPAddress.Parse(ip), 0);
                port.Start();
                _base = "http://" + ip + ":" + ((IPEndPoint) port.LocalEndpoint).Port;
                port.Stop();
                _http.Prefixes.Add(_base + "/");
                _http.Start();
                // With keyPort 0 the system picks the port, and GetLocation reports whichever port
                // was bound.
                _keys = new TcpListener(IPAddress.Parse(ip), keyPort);
                _keys.Start();
                // Default key reply: the server public key, and dmUrl pointing at this server's SM
                // description so the client can load it.
                KeyReply = "[keyRegResponse]\ndmPubKeyEBuff=" + Base64.Encode(ServerKey.Exponent) + "\ndmPubKeyNBuff=" + Base64.Encode(ServerKey.Modulus)
                           + "\ndmUdn=uuid:sm\ndmUrl=" + _base + "/SystemManagerDevice.xml\nsecurityMode=1\n";
                // Background threads do not keep the process alive; each returns once Dispose
                // closes its listener.
                new Thread(ServeHttp) { IsBackground = true }.Start();
                new Thread(ServeKeys) { IsBackground = true }.Start();
            }

            /// <summary>
            /// UDN to whether its key was accepted, listed by GetKeys.
            /// </summary>
            public readonly Dictionary<string, bool> Keys = new Dictionary<string, bool>();
            /// <summary>
            /// Action names that are answered with a SOAP fault.
            /// </summary>
            public readonly HashSet<string> Faults = new HashSet<string>();
            public readonly List<string> KeyRequests = new List<string>();
            /// <summary>
            /// Volatile because the test thread sets it while the key thread reads it.
            /// </summary>
            public volatile string KeyReply;
            public global::Renvetec.Security.RSAPublicKey LocatorKey { get; private set; }
            public global::Renvetec.Security.RSAPublicKey ServerKey { get; private set; }

            public string SmDescription
            {
                // Root uuid:sm-root holding the embedded device uuid:sm with the DeviceRegistry
                // service at /ctl/registry.
                get { return Description("uuid:sm-root", "SystemManagerDevice", "uuid:sm", "DeviceRegistry", "/ctl/registry"); }
            }

            /// <summary>
            /// A registry entry: its state name, then attribute name/value pairs.
            /// </summary>
            public void Add(string udn, string type, string state, params string[] attributes)
            {
                var device = new Dictionary<string, string> { { "udn", udn }, { "type", type }, { "state", state } };
                // Pairs are read two at a time; a trailing name without a value is dropped. The
                // attr: prefix keeps attributes apart from udn, type and state.
                for (int i = 0; i + 1 < attributes.Length; i += 2)
                    device["attr:" + attributes[i]] = attributes[i + 1];
                lock (_devices)
                    _devices.Add(device);
            }

            public IDevice Load(string path)
            {
                return new UpnpFactory().FromDescription(new Uri(_base + path), 5000).RootDevice;
            }

            public List<Dictionary<string, string>> Calls(string action)
            {
                // Returns a snapshot of the argument sets of matching calls, oldest first.
                return _calls.Where(call => call.Key == action).Select(call => call.Value).ToList();
            }

            public void Dispose()
            {
                // Closing the listeners makes the blocked GetContext and AcceptTcpClient throw,
                // which ends both server threads.
                _http.Close();
                _keys.Stop();
            }

            private static string Description(string rootUdn, string type, string udn, string service, string control)
            {
                // A Basic root device containing one embedded device of the given type with one
                // service; a GET of its SCPD or event URL falls to the 404 branch.
                return "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>"
                       + "<device><deviceType>" + Basic + "</deviceType><friendlyName>Unit</friendlyName><UDN>" + rootUdn + "</UDN><deviceList>"
                       + "<device><deviceType>urn:schemas-dranetia-com:device:" + type + ":1</deviceType><friendlyName>" + type + "</friendlyName><UDN>" + udn + "</UDN>"
                       + "<serviceList><service><serviceType>urn:schemas-dranetia-com:service:" + service + ":1</serviceType><serviceId>urn:dranetia-com:serviceId:" + service
                       + "</serviceId><SCPDURL>/scpd.xml</SCPDURL><controlURL>" + control + "</controlURL><eventSubURL>/evt</eventSubURL></service></serviceList>"
                       + "</device></deviceList></device></root>";
            }

            private void ServeHttp()
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is closed, ending the loop; a failure
                    // inside Handle only aborts that one response.
                    try { context = _http.GetContext(); }
                    catch (Exception) { return; }
                    try { Handle(context); }
                    catch (Exception) { context.Response.Abort(); }
                }
            }

            private void Handle(HttpListenerContext context)
            {
                var status = 200;
                string body;
                // Routing is by path only: the two description paths answer any method, any other
                // POST goes to Soap and any other GET gets 404.
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/SystemManagerDevice.xml":
                        body = SmDescription;
                        break;
                    case "/Locator.xml":
                        body = Description("uuid:loc-root", "SystemManagerLocatorDevice", "uuid:loc", "SystemManagerLocator", "/ctl/locator");
                        break;
                    default:
                        if (context.Request.HttpMethod == "POST")
                            body = Soap(new StreamReader(context.Request.InputStream).ReadToEnd(), ref status);
                        else
                        {
                            status = 404;
                            body = "not found";
                        }
                        break;
                }
                // The body is UTF-8 and ContentLength64 is its byte count, not its character
                // count.
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/xml";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }

            private string Soap(string request, ref int status)
            {
                var document = new XmlDocument();
                document.LoadXml(request);
                // The action is the first child of Body; its local name selects the case below,
                // and its child elements become arguments by local name, where a repeated name
                // would make ToDictionary throw.
                var call = (XmlElement) document.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
                var args = call.ChildNodes.OfType<XmlElement>().ToDictionary(arg => arg.LocalName, arg => arg.InnerText);
                // Recorded before the fault check, so faulted calls still show up in Calls.
                _calls.Enqueue(new KeyValuePair<string, Dictionary<string, string>>(call.LocalName, args));

                if (Faults.Contains(call.LocalName))
                {
                    status = 500;
                    return string.Format(Envelope, "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>"
                        + "<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>501</errorCode><errorDescription>Action Failed</errorDescription></UPnPError></detail></s:Fault>");
                }

                var outputs = new Dictionary<string, string>();
                switch (call.LocalName)
                {
                    case "GetPage":
                        // The query runs only when pageReq is absent or empty; otherwise Page
                        // reads the stored list.
                        outputs["page"] = Page(args, () => Query(args["devQuery"]));
                        outputs["seqNum"] = "7";
                        break;
                    case "GetKeys":
                        // Keys is read when GetKeys arrives; keys.ToList is passed as the query so
                        // the list is built only for a new query.
                        var keys = Keys.Select(key => new Dictionary<string, string> { { "udn", key.Key }, { "accepted", key.Value ? "1" : "0" } });
                        outputs["page"] = Page(args, keys.ToList);
                        break;
                    case "SetDeviceAttributeValue":
                        lock (_devices)
                            _devices.First(d => d["udn"] == args["deviceUdn"])["attr:" + args["attrName"]] = args["attrValue"];
                        break;
                    case "GetLocation":
                        // The key is sent as escaped text inside the key element, like every
                        // output value.
                        outputs["key"] = "<key><ebuff>" + Base64.Encode(LocatorKey.Exponent) + "</ebuff><nbuff>" + Base64.Encode(LocatorKey.Modulus) + "</nbuff></key>";
                        outputs["address"] = _ip;
                        outputs["port"] = ((IPEndPoint) _keys.LocalEndpoint).Port.ToString();
                        break;
                    default:
                        // Unknown actions get a fault without UPnP error detail.
                        status = 500;
                        return string.Format(Envelope, "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring></s:Fault>");
                }
                // The response element is the action name plus Response in the request's
                // namespace, with each output value XML-escaped.
                return string.Format(Envelope, "<u:" + call.LocalName + "Response xmlns:u=\"" + call.NamespaceURI + "\">"
                    + string.Concat(outputs.Select(o => "<" + o.Key + ">" + SecurityElement.Escape(o.Value) + "</" + o.Key + ">"))
                    + "</u:" + call.LocalName + "Response>");
            }

            /// <summary>
            /// The registry entries a devQuery matches (UDNs, types, state numbers), with the
            /// attributes it names.
            /// </summary>
            private List<Dictionary<string, string>> Query(string xml)
            {
                // An empty list of udn, type or state means no filter on that field. State numbers
                // are compared with the DeviceState value parsed from each entry's state name, so
                // an entry added as Offline matches the number of DeviceState.Offline.
                var query = new XmlDocument();
                query.LoadXml(xml);
                Func<string, string[]> list = name => query.GetElementsByTagName(name).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
                var udns = list("udn");
                var types = list("type");
                // int.Parse throws for a non-numeric state, failing the request.
                var states = list("state").Select(int.Parse).ToArray();
                var names = list("name");
                lock (_devices)
                    return _devices.Where(d => (udns.Length == 0 || udns.Contains(d["udn"])) && (types.Length == 0 || types.Contains(d["type"]))
                                               && (states.Length == 0 || states.Contains((int) Enum.Parse(typeof(DeviceState), d["state"]))))
                                   .Select(d => d.Where(p => !p.Key.StartsWith("attr:") || names.Contains(p.Key.Substring(5)))
                                                 .ToDictionary(p => p.Key, p => p.Value))
                                   .ToList();
            }

            /// <summary>
            /// Two items a page; pageReq names the query and the next item, else the query is run.
            /// </summary>
            private string Page(Dictionary<string, string> args, Func<List<Dictionary<string, string>>> query)
            {
                string queryId;
                int next = 0;
                string pageReq;
                List<Dictionary<string, string>> items;
                // pageReq can hold several sibling elements, so it is wrapped in one root before
                // parsing; an unknown queryId throws KeyNotFoundException.
                if (args.TryGetValue("pageReq", out pageReq) && pageReq.Length > 0)
                {
                    var header = new XmlDocument();
                    header.LoadXml("<r>" + pageReq + "</r>");
                    queryId = header.GetElementsByTagName("queryId")[0].InnerText;
                    next = int.Parse(header.GetElementsByTagName("next")[0].InnerText);
                    items = _queries[queryId];
                }
                else
                    _queries[queryId = "q" + _queries.Count] = items = query();

                var page = new StringBuilder("<list>");
                foreach (var item in items.Skip(next).Take(2))
                {
                    page.Append("<item>");
                    foreach (var field in item.Where(f => !f.Key.StartsWith("attr:")))
                        page.AppendFormat("<{0}>{1}</{0}>", field.Key, SecurityElement.Escape(field.Value));
                    page.Append("<attrs>");
                    foreach (var attribute in item.Where(f => f.Key.StartsWith("attr:")))
                        page.AppendFormat("<item><name>{0}</name><value>{1}</value></item>", attribute.Key.Substring(5), SecurityElement.Escape(attribute.Value));
                    page.Append("</attrs></item>");
                }
                // next stops at the item count: with 3 items a request from next 2 returns one
                // item and next min(4, 3) = 3.
                next = Math.Min(next + 2, items.Count);
                // A device with no attributes gets an empty attrs element, as a serializer writes it.
                page.Replace("<attrs></attrs>", "<attrs/>");
                // next equal to total tells the caller there are no more pages.
                return page.AppendFormat("<pageResp><next>{0}</next><total>{1}</total><queryId>{2}</queryId></pageResp></list>", next, items.Count, queryId).ToString();
            }

            /// <summary>
            /// Reads lines until the pubKeyNBuff line or the end of the stream, records the text
            /// with \n line ends, writes KeyReply and closes the connection.
            /// </summary>
            private void ServeKeys()
            {
                while (true)
                {
                    TcpClient client;
                    try { client = _keys.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    using (client)
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream);
                        var request = new StringBuilder();
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            request.Append(line).Append('\n');
                            if (line.StartsWith("pubKeyNBuff="))
                                break;
                        }
                        lock (KeyRequests)
                            KeyRequests.Add(request.ToString());
                        // KeyReply is read once per connection, so a test can change it before the
                        // next registration.
                        var reply = Encoding.UTF8.GetBytes(KeyReply);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
        }
    }
}
