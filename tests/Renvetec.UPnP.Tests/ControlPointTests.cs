/*
 * Drives a SmartControlPoint through a device's lifecycle with SSDP bound to a loopback address:
 * an alive NOTIFY adds the device and reports it online, polling with a failing HEAD reports it
 * offline and then online again, and a byebye reports it offline while leaving it in the device
 * list. Events are queued in arrival order so each assertion waits for the next one.
 */
using System.Collections.Concurrent;
using System.Net;
using Xunit;

namespace Renvetec.UPnP.Tests
{
    public class ControlPointTests
    {
        [Fact]
        public void ControlPoint_AddsDevice_ReportsItOnlineAndOffline_AndPollsIt()
        {
            var provider = new LoopbackSsdpProvider();
            var ip = IPAddress.Parse("127.0.0.4");
            var ep = new IPEndPoint(ip, TestDevice.FreeUdpPort(ip));
            var events = new BlockingCollection<string>();
            using (var dev = new TestDevice())
            using (var scp = new SmartControlPoint(new UpnpFactory(), provider))
            {
                scp.DeviceAdded += (s, e) => events.Add("added " + e.Device.UDN);
                scp.DeviceOnline += (s, e) => events.Add("online");
                scp.DeviceOffline += (s, e) =>
                {
                    dev.HeadOk = true; // comes back before the next sweep
                    events.Add("offline");
                };
                // Listening starts only after every handler is attached, so no event can be raised
                // before it is recorded.
                provider.Ssdp.StartListening(ep);

                TestDevice.SendUdp(TestDevice.Notify("ssdp:alive", dev.DescriptionUrl), ep);
                Assert.Equal("added " + TestDevice.Udn, TestDevice.Next(events));
                Assert.Equal("online", TestDevice.Next(events));

                // A sweep finds the description gone (HEAD fails), the next one finds it back.
                dev.HeadOk = false;
                // A nonzero interval starts the sweeps; with HeadOk false a sweep reports offline,
                // the offline handler restores HeadOk, and the following sweep reports online
                // again.
                scp.PollInterval = 200;
                Assert.Equal("offline", TestDevice.Next(events));
                Assert.Equal("online", TestDevice.Next(events));
                // Set back to 0 before the byebye, so the last offline event is expected to come
                // from the byebye rather than from a sweep.
                scp.PollInterval = 0;

                TestDevice.SendUdp(TestDevice.Notify("ssdp:byebye"), ep);
                Assert.Equal("offline", TestDevice.Next(events));
                // After the byebye the device stays in Devices, with its root marked as not
                // online.
                Assert.False(Assert.Single(scp.Devices).Root.IsOnline);
            }
        }
    }
}
