/*
 * Checks failure paths against the in-process TestDevice and a closed port. Description loading
 * gives null for an unreachable host, a 404, malformed XML or XML that is not a UPnP description.
 * SOAP calls raise SoapException for a fault (inside AggregateException when async), XmlException
 * for a reply that is not XML and WebException for a control URL that is not served. SSDP junk and
 * an M-SEARCH give no response, and a hosted root device answers a missing file and a POST with
 * HTTP errors.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Xml;
using Xunit;

namespace Renvetec.UPnP.Tests
{
    public class ErrorPathTests
    {
        /// <summary>
        /// A port bound and released at once, so connections to it are expected to be refused; it
        /// serves both as an unreachable description URL and as an SSDP LOCATION.
        /// </summary>
        private static readonly Uri Closed = new Uri("http://127.0.0.1:" + TestDevice.FreeTcpPort(IPAddress.Loopback) + "/d.xml");

        [Fact]
        public void Description_UnreachableMissingOrMalformed_GivesNull()
        {
            using (var dev = new TestDevice())
            {
                var factory = new UpnpFactory();
                Assert.Null(factory.FromDescription(Closed));
                Assert.Null(factory.FromDescription(new Uri(dev.DescriptionUrl, "/missing.xml")));
                Assert.Null(factory.FromDescriptionAsync(new Uri(dev.DescriptionUrl, "/missing.xml")).Result);
                // The UDN element is never closed, so this XML is malformed; the next input is
                // well-formed but has no UPnP root.
                Assert.Null(factory.FromDescriptionXml("<root><device><UDN>x</device></root>", null));
                Assert.Null(factory.FromDescriptionXml("<html><body/></html>", null));
            }
        }

        [Fact]
        public void Soap_FaultHttpErrorAndGarbageReply_RaiseTheirOwnExceptions()
        {
            using (var dev = new TestDevice())
            {
                var calc = Common.GetService(new UpnpFactory().FromDescription(dev.DescriptionUrl).RootDevice, TestDevice.CalcType);

                // The async form reports the fault through its task, so Wait wraps the
                // SoapException in an AggregateException.
                var async = Assert.Throws<AggregateException>(() => calc.AddAction("Fail").InvokeAsync(5000).Wait());
                Assert.Contains("401", Assert.IsType<SoapException>(async.InnerException).Message);

                // TestDevice returns this text as the reply with status 200, so the call fails at
                // XML parsing rather than at the HTTP level.
                dev.ControlReply = "not xml";
                Assert.Throws<XmlException>(() => calc.AddAction("Add").Invoke(5000));

                // TestDevice answers /nothing with 404 before its SOAP handling runs, so the call
                // gives a plain WebException rather than a SoapException.
                calc.RelativeControlURL = "/nothing";
                var web = Assert.Throws<WebException>(() => calc.AddAction("Add").Invoke(5000));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)web.Response).StatusCode);
            }
        }

        [Fact]
        public void Ssdp_SkipsJunkAndSearches_AndAnUnreachableDeviceIsReportedOffline()
        {
            var provider = new LoopbackSsdpProvider();
            var ip = IPAddress.Parse("127.0.0.6");
            var ep = new IPEndPoint(ip, TestDevice.FreeUdpPort(ip));
            // SSDP responses and control-point events go into separate queues so each can be
            // awaited in its own order.
            var responses = new BlockingCollection<SSDPResponseEventArgs>();
            var events = new BlockingCollection<string>();
            using (var scp = new SmartControlPoint(new UpnpFactory(), provider))
            {
                provider.Ssdp.SSDPResponse += (s, e) => responses.Add(e);
                scp.DeviceOnline += (s, e) => events.Add("online");
                scp.DeviceOffline += (s, e) => events.Add("offline " + e.Device.FriendlyName);
                provider.Ssdp.StartListening(ep);

                // The junk and the M-SEARCH are expected to yield no SSDPResponse, so the first
                // response seen is the alive NOTIFY whose LOCATION is the closed port.
                TestDevice.SendUdp("\u0001\u0002 junk", ep);
                TestDevice.SendUdp("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: ssdp:all\r\n\r\n", ep);
                TestDevice.SendUdp(TestDevice.Notify("ssdp:alive", Closed), ep);

                Assert.Equal(Closed.ToString(), TestDevice.Next(responses).Location);
                // The description cannot be fetched, and the device is expected to be reported
                // offline under a name built from its UDN.
                Assert.Equal("offline Unreachable Device - " + TestDevice.Udn, TestDevice.Next(events));
            }
        }

        [Fact]
        public void HostedRootDevice_AnswersMissingFilesAndOtherMethodsWithErrors()
        {
            // A fresh, empty folder, so any file asked of the device is missing.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                using (var device = RootDeviceTests.StartHostedDevice(dir, IPAddress.Parse("127.0.0.7")))
                using (var client = new WebClient())
                {
                    // The first endpoint the device is bound to supplies the host and port.
                    var url = "http://" + device.LocalIPEndPoints[0] + "/missing.xml";
                    var get = Assert.Throws<WebException>(() => client.DownloadString(url));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)get.Response).StatusCode);
                    // UploadString sends a POST; even for a missing file the device is expected to
                    // answer 405 rather than 404.
                    var post = Assert.Throws<WebException>(() => client.UploadString(url, "x"));
                    Assert.Equal(HttpStatusCode.MethodNotAllowed, ((HttpWebResponse)post.Response).StatusCode);
                }
            }
            finally
            {
                // Removed recursively after the device has been disposed.
                Directory.Delete(dir, true);
            }
        }
    }
}
