/*
 * Reads a description from the in-process TestDevice and checks how it maps to the object model:
 * spec version, base URL, embedded device and manufacturer fallback, icons, services and the
 * actions read from the SCPD, then writes it back to XML and reads that again. The second test
 * invokes SOAP actions on the same device, synchronously and asynchronously, and checks out
 * arguments, the SOAPACTION header, a fault raised as SoapException and a state variable query.
 */
using System;
using System.Linq;
using System.Net;
using Xunit;

namespace Renvetec.UPnP.Tests
{
    public class DescriptionAndSoapTests
    {
        [Fact]
        public void FromDescription_ReadsEmbeddedDeviceServicesAndScpd()
        {
            using (var dev = new TestDevice())
            {
                var factory = new UpnpFactory();
                var root = factory.FromDescription(dev.DescriptionUrl, 2000, true);

                // The description declares spec 1.1, so the minor version is 1.
                Assert.Equal(1, root.UpnpMinorVersion);
                Assert.Equal(dev.DescriptionUrl, root.UrlBase); // no URLBase: the description URL
                // The remote endpoint is expected to be the host and port the description was
                // fetched from.
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, dev.Port), root.RemoteEndPoint);
                var top = root.RootDevice;
                Assert.True(top.IsRoot);
                Assert.Equal("Test Root", top.FriendlyName);
                var child = Assert.Single(top.Devices);
                Assert.Equal("uuid:test-child", child.UDN);
                Assert.Same(top, child.ParentDevice);
                Assert.Equal("Maker", child.Manufacturer); // falls back to the root device
                var icon = Assert.Single(((Device)top).Icons);
                Assert.Equal(new Uri(dev.DescriptionUrl, "/icon.png"), icon.Url);

                var calc = Common.GetServiceOrThrow(top, TestDevice.CalcType);
                // The root's SCPDURL "scpd.xml" has no leading slash, so it resolves against the
                // description's folder: /desc/description.xml with scpd.xml gives /desc/scpd.xml.
                Assert.Equal(new Uri(dev.DescriptionUrl, "/desc/scpd.xml"), calc.ServiceDescriptionURL);
                Assert.Equal(new Uri(dev.DescriptionUrl, "/ctl"), calc.ControlURL);
                var add = calc.GetAction("Add");
                // Arguments keep the SCPD order, and Sum keeps its "out" direction.
                Assert.Equal(new[] { "A", "B", "Sum" }, add.Arguments.Select(a => a.Name));
                Assert.Equal(ArgumentType.Out, add.GetArgument("Sum").ArgumentType);
                // The child service's SCPDURL is /desc/scpd.xml, the same SCPD as Calc, so it also
                // gets Add and Fail.
                Assert.Equal(2, Common.GetService(top, "urn:schemas-upnp-org:service:Other:1").ActionCount);

                // Written back out with a URLBase, the description reads in again the same.
                root.UrlBase = new Uri("http://127.0.0.9:8080/base/");
                var copy = factory.FromDescriptionXml(root.ToXml(), null);
                Assert.Equal(root.UrlBase, copy.UrlBase);
                Assert.Equal("uuid:test-child", copy.RootDevice.Devices[0].UDN);
                Assert.Equal(new Uri("http://127.0.0.9:8080/ctl"), Common.GetService(copy.RootDevice, TestDevice.CalcType).ControlURL);
            }
        }

        [Fact]
        public void Invoke_SendsInArguments_ReadsOutArguments_FaultsAndStateVariable()
        {
            using (var dev = new TestDevice())
            {
                var calc = Common.GetService(new UpnpFactory().FromDescription(dev.DescriptionUrl, 2000, true).RootDevice, TestDevice.CalcType);
                var add = calc.GetAction("Add");
                // In arguments are set by name before invoking; a later AddArgument for A replaces
                // the value, which is why the second call gives 10 + 3 = 13.
                add.AddArgument("A", "2");
                add.AddArgument("B", "3");

                // Invoke returns the name of the response element; TestDevice adds 2 and 3 and
                // answers Sum = 5.
                Assert.Equal("AddResponse", add.Invoke(5000));
                Assert.Equal("5", add.GetArgumentValue("Sum"));
                // SOAPACTION is expected as the service type and action name joined by '#', in
                // double quotes.
                Assert.Equal("\"" + TestDevice.CalcType + "#Add\"", dev.LastSoapAction);
                Assert.Contains("<userID>0</userID>", dev.LastBody); // evHeader goes out as markup
                add.AddArgument("A", "10");
                Assert.Equal("AddResponse", add.InvokeAsync(5000).Result);
                Assert.Equal("13", add.GetArgumentValue("Sum"));

                // TestDevice does not handle Fail, so it answers HTTP 500 with a UPnPError 401
                // fault; the exception is expected to carry the code and description and wrap the
                // WebException from the 500.
                var fault = Assert.Throws<SoapException>(() => calc.AddAction("Fail").Invoke(5000));
                Assert.Contains("401", fault.Message);
                Assert.Contains("Invalid Action", fault.Message);
                Assert.IsType<WebException>(fault.InnerException);

                string volume = null;
                // Returns true and fills the ref value from a QueryStateVariable call, which
                // TestDevice answers with 42.
                Assert.True(((Service)calc).GetStateVariable("Volume", ref volume));
                Assert.Equal("42", volume);
            }
        }
    }
}
