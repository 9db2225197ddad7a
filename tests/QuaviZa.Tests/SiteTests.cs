/*
 * Checks two behaviours of the shared program's window. The go-to-device action must make the
 * device tree the active module with only that device selected. Rows selected in the device list
 * must stay selected when a listed device is added again. Devices are found through
 * StandInSite.Pair, and the window is read only on the UI thread.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Renvetec.Controls;
using SeldaVio;
using UtilitiesBase.DeviceActions;
using Xunit;

namespace QuaviZa.Tests
{
    [Collection("Program")]
    public class SiteTests
    {
        private readonly ProgramFixture _program;
        private readonly StandInSite _site;

        public SiteTests(ProgramFixture program)
        {
            _program = program;
            _site = StandInSite.For(program);
        }

        [Fact]
        public void GoToDeviceSelectsTheDeviceInTheDeviceTree()
        {
            var pair = _site.Pair(_program.Bootstrapper.Kernel.Get<DeviceList>(), StandInSite.Camera);
            var tree = _program.Window.GetModule<DeviceTree>();
            Assert.True(ProgramFixture.Pump(() =>
            {
                // The action is repeated on each poll, on the UI thread, until the tree reports
                // exactly one selected device.
                _program.Window.GetAction<GoToDeviceAction>().PerformAction(new[] { pair });
                return tree.SelectedDevices.Length == 1;
            }));

            Assert.Same(tree, _program.Window.GetActiveModule());
            Assert.Equal(pair.RenvetecDevice.UDN, tree.SelectedDevices.Single().RenvetecDevice.UDN);
        }

        [Fact]
        public void SelectedRowsStaySelectedWhileADeviceRefreshes()
        {
            var deviceList = _program.Bootstrapper.Kernel.Get<DeviceList>();
            var udns = new[] { StandInSite.Camera, StandInSite.Nvr }.Select(a => _site.Pair(deviceList, a).RenvetecDevice.UDN).OrderBy(u => u).ToArray();
            var list = _program.Run(() => Desk.All(_program.Window).OfType<DeviceListControl>().First().Controls.OfType<ListView>().First());
            // Once the site is listed and the rows are built.
            Assert.True(ProgramFixture.Pump(() => list.Items.Count >= _site.Addresses.Length));
            Thread.Sleep(1000);
            _program.Run(() =>
            {
                // Selects exactly the Camera and Nvr rows and clears the selection of every other
                // row.
                foreach (var item in list.Items.OfType<DeviceItem>())
                    item.Selected = udns.Contains(item.RenvetecDevice.UDN);
            });

            // A known device added again refreshes it, as its announcement does: a Changed notification.
            deviceList.AddDevice(_site.Pair(deviceList, StandInSite.Camera).RenvetecDevice);
            // The refresh goes through the message loop, so a fixed wait comes before the
            // selection is read.
            Thread.Sleep(1500);

            // Both sides are sorted by UDN, so only which devices are selected matters, not the
            // row order.
            Assert.Equal(udns, _program.Run(() => _program.Window.SelectedDevices.Select(p => p.RenvetecDevice.UDN).OrderBy(u => u).ToArray()));
        }
    }
}
