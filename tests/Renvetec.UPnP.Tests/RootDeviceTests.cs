/*
 * Hosts a server root device on a chosen loopback address and checks that it serves files from its
 * folder over HTTP and maps a virtual folder name onto another directory. StartHostedDevice is
 * also used by the error-path tests.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

namespace Renvetec.UPnP.Tests
{
    public class RootDeviceTests
    {
        /// <summary>
        /// A status other than success surfaces here as a WebException from WebClient.
        /// </summary>
        internal static string Get(string url)
        {
            using (var client = new WebClient()) return client.DownloadString(url);
        }

        internal static RootDevice StartHostedDevice(string folder, IPAddress ip)
        {
            // Builds the device over a network with only the loopback address, serving files from
            // folder, and starts it on a free TCP port of the given address; the caller disposes
            // it.
            var device = (RootDevice)new UpnpFactory().CreateServerRootDevice(new LoopbackNetworkInfo(), folder, "QuaviZa", Common.SecurityModeUDN);
            device.StartDevice(new IPEndPoint(ip, TestDevice.FreeTcpPort(ip)));
            return device;
        }

        [Fact]
        public void HostedRootDevice_ServesItsFolderAndVirtualFolders()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var rootFolder = Path.Combine(dir, "root");
            var descs = Path.Combine(dir, "descs");
            Directory.CreateDirectory(rootFolder);
            Directory.CreateDirectory(Path.Combine(descs, "sub"));
            File.WriteAllText(Path.Combine(rootFolder, "update.xml"), "<update/>");
            File.WriteAllText(Path.Combine(descs, "sub", "uuid_1.xml"), "<root/>");
            try
            {
                using (var device = StartHostedDevice(rootFolder, IPAddress.Parse("127.0.0.5")))
                {
                    // Requests under the UtilitiesDeviceDescs path are then served from descs.
                    device.VirtualFolders["UtilitiesDeviceDescs"] = descs;
                    var baseUrl = "http://" + Assert.Single(device.LocalIPEndPoints) + "/";

                    Assert.Equal("<update/>", Get(baseUrl + "update.xml"));
                    // A file inside a virtual folder maps to the folder's name plus the path below
                    // it, with forward slashes: descs/sub/uuid_1.xml gives
                    // UtilitiesDeviceDescs/sub/uuid_1.xml.
                    var relative = device.GetRelativeUrl(Path.Combine(descs, "sub", "uuid_1.xml"));
                    Assert.Equal("UtilitiesDeviceDescs/sub/uuid_1.xml", relative);
                    Assert.Equal("<root/>", Get(baseUrl + relative));
                }
            }
            finally
            {
                // The temporary tree holds both root and descs, so one recursive delete removes
                // them.
                Directory.Delete(dir, true);
            }
        }
    }
}
