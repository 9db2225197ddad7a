using System.Linq;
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
                _program.Window.GetAction<GoToDeviceAction>().PerformAction(new[] { pair });
                return tree.SelectedDevices.Length == 1;
            }));

            Assert.Same(tree, _program.Window.GetActiveModule());
            Assert.Equal(pair.RenvetecDevice.UDN, tree.SelectedDevices.Single().RenvetecDevice.UDN);
        }
    }
}
