/*
 * Checks SSDP discovery in both directions over loopback. FindDevices sends a unicast M-SEARCH to
 * a responder thread, which answers with a root-device response pointing at TestDevice, and the
 * device is built from that description. An SSDP listener turns alive and byebye NOTIFY datagrams
 * into SSDPResponse events with the fields parsed from them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Renvetec.UPnP.Tests
{
    public class SsdpTests
    {
        [Fact]
        public void FindDevices_UnicastSearchFindsTheAnsweringRootDevice()
        {
            var ip = IPAddress.Parse("127.0.0.2");
            // Written by the responder thread and read after FindDevices returns; the search has
            // been received by then, since the reply that FindDevices needs is only sent after it.
            string search = null;
            using (var dev = new TestDevice())
            using (var responder = new UdpClient(new IPEndPoint(ip, 0)))
            using (var scp = new SmartControlPoint(new UpnpFactory(), new LoopbackSsdpProvider()))
            {
                // Answers every datagram with a 200 OK whose LOCATION is TestDevice's description
                // and whose USN names the root device. Disposing the responder closes its socket,
                // Receive then throws SocketException, and the thread ends.
                new Thread(() =>
                {
                    try
                    {
                        for (;;)
                        {
                            var from = new IPEndPoint(IPAddress.Any, 0);
                            search = Encoding.ASCII.GetString(responder.Receive(ref from));
                            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: "
                                + dev.DescriptionUrl + "\r\nST: upnp:rootdevice\r\nUSN: " + TestDevice.Udn + "::upnp:rootdevice\r\n\r\n");
                            responder.Send(reply, reply.Length, from);
                        }
                    }
                    catch (SocketException) { }
                }) { IsBackground = true }.Start();

                var found = Assert.Single(scp.FindDevices(ip, 500, ((IPEndPoint)responder.Client.LocalEndPoint).Port));

                Assert.Equal(TestDevice.Udn, found.UDN);
                Assert.StartsWith("M-SEARCH * HTTP/1.1", search);
                Assert.Contains("MAN: \"ssdp:discover\"", search);
                Assert.Contains("ST: upnp:rootdevice", search);
            }
        }

        [Fact]
        public void Listener_TurnsAliveAndByebyeIntoResponses()
        {
            var ip = IPAddress.Parse("127.0.0.3");
            var ep = new IPEndPoint(ip, TestDevice.FreeUdpPort(ip));
            var responses = new BlockingCollection<SSDPResponseEventArgs>();
            using (var ssdp = new SSDP(new LoopbackNetworkInfo(), 1))
            {
                ssdp.SSDPResponse += (s, e) => responses.Add(e);
                ssdp.StartListening(ep);

                // Nothing serves port 4004 here; only the parsed fields are checked.
                TestDevice.SendUdp(TestDevice.Notify("ssdp:alive", new System.Uri("http://127.0.0.3:4004/d.xml")), ep);
                var alive = TestDevice.Next(responses);
                TestDevice.SendUdp(TestDevice.Notify("ssdp:byebye"), ep);
                var byebye = TestDevice.Next(responses);

                // Alive gives IsAvailable true, LOCATION as Location, NT as Type and the UDN from
                // USN before "::"; byebye gives IsAvailable false and the same UDN without any
                // LOCATION.
                Assert.True(alive.IsAvailable);
                Assert.Equal("http://127.0.0.3:4004/d.xml", alive.Location);
                Assert.Equal("upnp:rootdevice", alive.Type);
                Assert.Equal(TestDevice.Udn, alive.UDN);
                Assert.False(byebye.IsAvailable);
                Assert.Equal(TestDevice.Udn, byebye.UDN);
            }
        }
    }
}
