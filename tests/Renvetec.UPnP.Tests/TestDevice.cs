/*
 * Runs a UPnP device in-process for the tests. An HttpListener on a free port serves the
 * description and SCPD and answers SOAP POSTs on /ctl on its own thread, while static helpers pick
 * free ports, send one-off UDP datagrams, build NOTIFY messages and wait on event queues. Public
 * fields let a test change the device's answers mid-test (HeadOk, ControlReply) and inspect the
 * last SOAP request. An SSDP provider that keeps the SSDP object it creates, and a network with
 * one fixed loopback address, let a control point run without real interfaces.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Renvetec.Net;
using Renvetec.UPnP;

namespace Renvetec.UPnP.Tests
{
    /// <summary>
    /// A UPnP device served on 127.0.0.1: description with an embedded device, an SCPD and a control
    /// URL answering Add (A+B=Sum), QueryStateVariable (Volume=42) and a fault for anything else.
    /// </summary>
    internal sealed class TestDevice : IDisposable
    {
        /// <summary>
        /// Tests use it to look up the service and to check the SOAPACTION header.
        /// </summary>
        public const string CalcType = "urn:schemas-upnp-org:service:Calc:1";
        /// <summary>
        /// Matches the root UDN in the description and appears in every NOTIFY USN.
        /// </summary>
        public const string Udn = "uuid:test-root";

        /// <summary>
        /// There is no URLBase, so relative URLs resolve against the description URL; the root's
        /// SCPDURL is relative and the child's starts with /desc/, so both reach the same SCPD. The
        /// child has no manufacturer, so its value must come from the root.
        /// </summary>
        private const string Description = @"<?xml version=""1.0""?>
<root xmlns=""urn:schemas-upnp-org:device-1-0"">
 <specVersion><major>1</major><minor>1</minor></specVersion>
 <device>
  <deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType>
  <friendlyName>Test Root</friendlyName>
  <manufacturer>Maker</manufacturer>
  <UDN>uuid:test-root</UDN>
  <iconList><icon><mimetype>image/png</mimetype><width>16</width><height>16</height><depth>8</depth><url>/icon.png</url></icon></iconList>
  <serviceList><service><serviceType>urn:schemas-upnp-org:service:Calc:1</serviceType><serviceId>urn:upnp-org:serviceId:Calc</serviceId>
   <SCPDURL>scpd.xml</SCPDURL><controlURL>/ctl</controlURL><eventSubURL>/evt</eventSubURL></service></serviceList>
  <deviceList><device>
   <deviceType>urn:schemas-upnp-org:device:Embedded:1</deviceType>
   <friendlyName>Child</friendlyName>
   <UDN>uuid:test-child</UDN>
   <serviceList><service><serviceType>urn:schemas-upnp-org:service:Other:1</serviceType><serviceId>urn:upnp-org:serviceId:Other</serviceId>
    <SCPDURL>/desc/scpd.xml</SCPDURL><controlURL>/ctl</controlURL><eventSubURL>/evt</eventSubURL></service></serviceList>
  </device></deviceList>
 </device>
</root>";

        /// <summary>
        /// Volume is the only state variable; Fail has no arguments and Control never handles it,
        /// so calling it yields the fault.
        /// </summary>
        private const string Scpd = @"<?xml version=""1.0""?>
<scpd xmlns=""urn:schemas-upnp-org:service-1-0"">
 <specVersion><major>1</major><minor>0</minor></specVersion>
 <actionList>
  <action><name>Add</name><argumentList>
   <argument><name>A</name><direction>in</direction><relatedStateVariable>Volume</relatedStateVariable></argument>
   <argument><name>B</name><direction>in</direction></argument>
   <argument><name>Sum</name><direction>out</direction></argument>
  </argumentList></action>
  <action><name>Fail</name></action>
 </actionList>
 <serviceStateTable><stateVariable sendEvents=""no""><name>Volume</name><dataType>i4</dataType></stateVariable></serviceStateTable>
</scpd>";

        /// <summary>
        /// The placeholder takes the body element, for results and faults alike.
        /// </summary>
        private const string Envelope = @"<?xml version=""1.0""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""><s:Body>{0}</s:Body></s:Envelope>";

        private readonly HttpListener _listener = new HttpListener();

        public TestDevice()
        {
            // The port is chosen first because the listener prefix must name it.
            Port = FreeTcpPort(IPAddress.Loopback);
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            // Dispose closes the listener, which ends this loop; the background flag keeps the
            // thread from holding the process open.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }
        public Uri DescriptionUrl { get { return new Uri("http://127.0.0.1:" + Port + "/desc/description.xml"); } }
        /// <summary>
        /// Volatile because tests write these on their own thread while the serving thread reads
        /// them.
        /// </summary>
        public volatile bool HeadOk = true;
        public volatile string ControlReply;
        /// <summary>
        /// Written by the serving thread; tests read them after a synchronous Invoke has returned.
        /// </summary>
        public string LastSoapAction, LastBody;

        /// <summary>
        /// Binds port 0 so the OS picks a free port, reads it and releases it so the caller can
        /// bind it.
        /// </summary>
        public static int FreeTcpPort(IPAddress address)
        {
            var l = new TcpListener(address, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // GetContext throws once the listener is closed, and returning here is how Dispose
                // stops the loop.
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                // A failure in Handle, such as a request body that is not XML, aborts that
                // connection and the loop keeps serving.
                try { Handle(ctx); }
                catch (Exception) { ctx.Response.Abort(); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath;
            var status = 200;
            string body;
            if (path == "/desc/description.xml")
            {
                body = Description;
                // Only HEAD is affected by HeadOk; GET keeps returning the description.
                if (ctx.Request.HttpMethod == "HEAD" && !HeadOk) status = 404;
            }
            else if (path == "/desc/scpd.xml") body = Scpd;
            else if (path == "/ctl" && ctx.Request.HttpMethod == "POST") body = Control(ctx.Request, ref status);
            else { status = 404; body = "not found"; }
            ctx.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.ContentType = "text/xml";
            // Setting the length before writing sends a fixed-length body.
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private string Control(HttpListenerRequest request, ref int status)
        {
            // Recorded before anything else, so tests can check the header and body even when
            // ControlReply replaces the answer.
            LastSoapAction = request.Headers["SOAPACTION"];
            using (var reader = new StreamReader(request.InputStream)) LastBody = reader.ReadToEnd();
            // A preset reply is returned as it stands, with status 200 and without parsing the
            // request.
            if (ControlReply != null) return ControlReply;
            var doc = new XmlDocument();
            doc.LoadXml(LastBody);
            // The action element is the first child of the SOAP Body, and its local name picks the
            // answer.
            var call = doc.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
            // For example A = 2 and B = 3 give <Sum>5</Sum> inside AddResponse.
            if (call.LocalName == "Add")
                return string.Format(Envelope, string.Format("<u:AddResponse xmlns:u=\"{0}\"><Sum>{1}</Sum></u:AddResponse>", CalcType,
                    int.Parse(call["A"].InnerText) + int.Parse(call["B"].InnerText)));
            if (call.LocalName == "QueryStateVariable" && call["varName"].InnerText == "Volume")
                return string.Format(Envelope, "<u:QueryStateVariableResponse xmlns:u=\"urn:schemas-upnp-org:control-1-0\"><return>42</return></u:QueryStateVariableResponse>");
            // Any other action, or a query for another variable, gets HTTP 500 with a UPnPError
            // fault, code 401, "Invalid Action".
            status = 500;
            return string.Format(Envelope, "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>"
                + "<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>401</errorCode><errorDescription>Invalid Action</errorDescription></UPnPError>"
                + "</detail></s:Fault>");
        }

        /// <summary>
        /// The socket is closed on return, so the caller can bind the port.
        /// </summary>
        public static int FreeUdpPort(IPAddress address)
        {
            using (var udp = new UdpClient(new IPEndPoint(address, 0)))
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// Waits up to 10 seconds so a missing event fails the test instead of blocking forever.
        /// </summary>
        public static T Next<T>(System.Collections.Concurrent.BlockingCollection<T> items)
        {
            T item;
            if (!items.TryTake(out item, 10000)) throw new TimeoutException("No event within 10 s.");
            return item;
        }

        /// <summary>Sends one datagram from an ephemeral loopback port.</summary>
        public static void SendUdp(string text, IPEndPoint to)
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var bytes = Encoding.ASCII.GetBytes(text);
                udp.Send(bytes, bytes.Length, to);
            }
        }

        /// <summary>A NOTIFY for the root device; a byebye carries no LOCATION.</summary>
        public static string Notify(string nts, Uri location = null)
        {
            // LOCATION is written only when one is given; nts picks alive or byebye.
            var locationLine = location != null ? "LOCATION: " + location + "\r\n" : "";
            return "NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nCACHE-CONTROL: max-age=1800\r\n" + locationLine
                + "NT: upnp:rootdevice\r\nNTS: " + nts + "\r\nUSN: " + Udn + "::upnp:rootdevice\r\n\r\n";
        }
    }

    /// <summary>Hands the control point an SSDP object the test can bind to a loopback address.</summary>
    internal sealed class LoopbackSsdpProvider : ISsdpProvider
    {
        /// <summary>
        /// The last SSDP object created, kept so a test can call StartListening on the same
        /// instance the control point uses.
        /// </summary>
        public SSDP Ssdp { get; private set; }

        public SSDP CreateSsdp(int receivingThreads = 5, short ttl = 4)
        {
            // Note the order: ttl is passed before receivingThreads.
            return Ssdp = new SSDP(new LoopbackNetworkInfo(), ttl, receivingThreads);
        }

        public IObservable<SSDPResponseEventArgs> StartListening(int receivingThreads = 5, short ttl = 4, int port = 1900)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>A network with one loopback address that never changes.</summary>
    internal sealed class LoopbackNetworkInfo : INetworkInfo
    {
        public event EventHandler HostNameChanged;
        public event AddressEventHandler AddressAdded;
        public event AddressEventHandler AddressRemoved;
        public int AddressCount { get { return 1; } }
        /// <summary>
        /// A new array on every read, holding only the loopback address, in line with AddressCount.
        /// </summary>
        public IPAddress[] AddressList { get { return new[] { IPAddress.Loopback }; } }
        public void ReleaseAllEvents() { }
        public void ReleaseEvents(object target) { }
        public void Dispose() { }
    }
}
