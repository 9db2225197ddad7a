/*
 * Tests that drive real WinForms controls over devices built in memory and added straight to a
 * DeviceList, then assert on the text the controls show. Each test builds a factory, a control
 * point on a loopback SSDP provider and a device list, feeds devices in through Load and asserts
 * on rows or nodes. CreateControl gives each control its handle without showing a form. The using
 * blocks dispose the controls, list and control point in reverse order of creation.
 */
using System;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Windows.Forms;
using Renvetec.Controls;
using Renvetec.Net;
using Renvetec.UPnP;
using Renvetec.UPnP.Tests;
using SeldaVio;
using SeldaVio.Renvetec;
using Xunit;

namespace UtilitiesBase.Tests
{
    public class ControlsTests
    {
        [Fact]
        public void DeviceListControl_ShowsTheDevices_AndGroupsCountThem()
        {
            var factory = new UpnpFactory();
            using (var scp = new SmartControlPoint(factory, new SsdpProvider(new LoopbackNetworkInfo())))
            using (var list = new DeviceList(scp, factory, new LoopbackNetworkInfo()))
            {
                list.AddDevice(Load(factory, "uuid:cam-a", "127.0.0.131", "Camera A", "NET5400"));
                list.AddDevice(Load(factory, "uuid:cam-b", "127.0.0.99", "Camera B", "NET5400"));
                list.AddDevice(Load(factory, "uuid:nvr-c", "127.0.0.100", "Recorder C", "NVR5200"));

                // The rows the program's device list shows, sorted on the IP column as its
                // column-header click does: numerically, so .99 comes before .100 and .131.
                var control = new DeviceListControl(new SmRegistrationInfo(), new RenvetecDeviceDisplayInfo(true, false)) { DeviceList = list };
                control.CreateControl();
                var rows = control.Controls.OfType<ListView>().Single();
                // Column 1 is the IP column read back as SubItems[1]; a plain string sort would
                // order .100, .131, .99.
                ListViewColumnSorter.PerformSort(rows, 1, typeof(IPAddress), new IPAddressComparer());
                Assert.Equal(new[] { "Camera B|127.0.0.99|00-00-00-00-00-99", "Recorder C|127.0.0.100|00-00-00-00-00-100", "Camera A|127.0.0.131|00-00-00-00-00-131" },
                    rows.Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + "|" + i.SubItems[1].Text + "|" + i.SubItems[2].Text));

                // Grouped by model as the System Attributes module does; each group row counts its
                // devices (all online, none verified by an SM), and the count column sorts as a number.
                var groups = new ListView();
                groups.CreateControl();
                // Keying on model yields two groups: NET5400 holding cameras A and B, and NVR5200
                // holding recorder C.
                foreach (var group in DeviceGroups.CreateGroups(list.GetDevicePairs(), pair => pair.RenvetecDevice.Model))
                {
                    var item = new DeviceGroupItem(group.Key);
                    ListViewHelper.Add(groups, item);
                    item.AddDevices(group);
                }
                // The same sort runs twice, and the expected rows put the count of 2 before the
                // count of 1, so after the second call the order is descending.
                ListViewColumnSorter.PerformSort(groups, 1, typeof(int), null);
                ListViewColumnSorter.PerformSort(groups, 1, typeof(int), null);
                // Each row is its subitem texts joined by spaces, beginning with the group key.
                Assert.Equal(new[] { "NET5400 2 0 2", "NVR5200 1 0 1" },
                    groups.Items.Cast<ListViewItem>().Select(i => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
            }
        }

        [Fact]
        public void DeviceTree_AGroupExpandedAgain_ShowsTheDevicesAddedWhileItWasCollapsed()
        {
            var factory = new UpnpFactory();
            using (var scp = new SmartControlPoint(factory, new SsdpProvider(new LoopbackNetworkInfo())))
            using (var list = new DeviceList(scp, factory, new LoopbackNetworkInfo()))
            using (var tree = new RenvetecTreeView(list, new SmRegistrationInfo(), new AllDevices()))
            {
                list.AddDevice(Load(factory, "uuid:cam-a", "127.0.0.131", "Camera A", "NET5400"));
                tree.CreateControl();
                // Events are switched on only after the handle exists, so the later AddDevice must
                // reach the tree through them.
                tree.ListenForEvents = true;
                // With one model loaded, the first top-level node is that model's group.
                var group = (DeviceGroupNode)tree.Nodes[0];
                group.Expand();
                tree.SelectedNode = group.Nodes[0];
                // Collapsing a group whose child is selected moves the selection up to the group,
                // as the next assertion checks.
                group.Collapse();
                Assert.Same(group, tree.SelectedNode);
                // Camera B arrives while the group is collapsed.
                list.AddDevice(Load(factory, "uuid:cam-b", "127.0.0.99", "Camera B", "NET5400"));

                // Re-expanding must list both devices, so the node added while collapsed has to
                // appear.
                group.Expand();
                Assert.Equal(new[] { "Camera A", "Camera B" }, group.Nodes.Cast<TreeNode>().Select(n => n.Text));
            }
        }

        /// <summary>The main window's filter with nothing typed: every device passes.</summary>
        private sealed class AllDevices : IDeviceFilterProvider
        {
            /// <summary>
            /// AcceptAll lets every device through, and Changed never emits, so the filter stays
            /// fixed for the whole test.
            /// </summary>
            public IDeviceFilter DeviceFilter { get; } = new DeviceFilter { FilterMethod = FilterMethod.AcceptAll };
            public IObservable<IDeviceFilter> Changed { get; } = Observable.Never<IDeviceFilter>();
        }

        /// <summary>A unit as it describes itself: a Basic root holding the Dranetia device.</summary>
        private static IDevice Load(UpnpFactory factory, string udn, string ip, string name, string model)
        {
            // The last octet of the IP makes each device's MAC unique, which the list test reads
            // back.
            var mac = "00-00-00-00-00-" + ip.Split('.').Last();
            var fields = "<friendlyName>" + name + "</friendlyName><modelName>" + model + "</modelName><MAC>" + mac + "</MAC>";
            // The XML carries no address field, so the IP the list shows comes from the
            // description URI. The nested Dranetia device repeats the root's name, model and MAC,
            // and its UDN gets a "-dranetia" suffix.
            return factory.FromDescriptionXml("<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>"
                + "<device><deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType>" + fields + "<UDN>" + udn + "</UDN><deviceList>"
                + "<device><deviceType>urn:schemas-dranetia-com:device:Dranetia:1</deviceType>" + fields + "<UDN>" + udn + "-dranetia</UDN></device>"
                + "</deviceList></device></root>", new Uri("http://" + ip + ":80/d.xml")).RootDevice;
        }
    }
}
