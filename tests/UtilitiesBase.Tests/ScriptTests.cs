/*
 * Checks how the factory picks a script runner and what the C# runner does with device-action
 * scripts. The constructor wires a device list, an update agent and both runners over the loopback
 * network, and queues every log entry the agent raises through UpdateInfo. Dispose releases the
 * agent first and then the device list. The factory is given the SSH runner first and the C#
 * runner second.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using Renvetec.Net;
using Renvetec.UPnP;
using Renvetec.UPnP.Tests;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase.DeviceActions;
using Xunit;

namespace UtilitiesBase.Tests
{
    public class ScriptTests : IDisposable
    {
        private readonly INetworkInfo _network = new LoopbackNetworkInfo();
        private readonly DeviceList _deviceList;
        private readonly UpdateAgent _agent;
        /// <summary>
        /// Tests assert on this queue. xUnit builds a new instance per test, so each test starts
        /// with it empty, which lets ScriptErrorsAreLoggedPerDevice expect exactly one entry.
        /// </summary>
        private readonly ConcurrentQueue<LogEntry> _log = new ConcurrentQueue<LogEntry>();
        private readonly SshScriptRunner _ssh;
        private readonly CSharpScriptRunner _csharp;
        private readonly IScriptRunnerFactory _factory;

        /// <summary>
        /// The runners and their services as the container builds them, on the loopback network.
        /// </summary>
        public ScriptTests()
        {
            var upnp = new UpnpFactory();
            var attributes = new SmAttributes();
            _deviceList = new DeviceList(new SmartControlPoint(upnp, new SsdpProvider(_network)), upnp, _network);
            _agent = new UpdateAgent(_network, new SSH(), _deviceList, attributes, new IniConfig(), upnp);
            _agent.UpdateInfo += (s, e) => _log.Enqueue(e.Value);
            // Both runners share this one registration-name object built from the same attributes.
            var names = new SmRegistrationInfo(attributes);
            _ssh = new SshScriptRunner(_agent, names);
            _csharp = new CSharpScriptRunner(_agent, attributes, names);
            _factory = new ScriptRunnerFactory(new IScriptRunner[] { _ssh, _csharp });
        }

        public void Dispose()
        {
            _agent.Dispose();
            _deviceList.Dispose();
        }

        [Fact]
        public void ScriptRunnerPicksTheSshOrTheCSharpRunner()
        {
            // Plain contents and the backup's script data go to SSH; only a script marked
            // IsDeviceAction goes to the C# runner.
            Assert.Same(_ssh, _factory.GetRunner(new Script { Contents = "uptime" }));
            Assert.Same(_ssh, _factory.GetRunner(UnifiedBackup.CreateScriptData().Script));
            Assert.Same(_csharp, _factory.GetRunner(new Script { Contents = "return;", IsDeviceAction = true }));
        }

        [Fact]
        public void CSharpDeviceActionScriptCompilesAndRunsUnderMono()
        {
            // The temporary file gives the script a path to write to, and the finally block
            // removes it.
            var file = Path.GetTempFileName();
            try
            {
                var device = new RenvetecDevice { IPAddress = IPAddress.Parse("127.0.0.5"), IsOnline = true };
                // The script reads UserData, filled from the ScriptData variables below, and the
                // device. MakeDeviceOffline asks the runner to mark the device offline once the
                // script has run.
                var body = new Script
                {
                    IsDeviceAction = true,
                    MakeDeviceOffline = true,
                    Contents = "File.WriteAllText(UserData[\"FILE\"], device.IPAddress + \" \" + UserData[\"WORD\"]);\n"
                             + "UpdateAgent.LogInfo(device, \"written\");"
                };
                var data = new ScriptData(body);
                data.Variables["FILE"] = file;
                data.Variables["WORD"] = "hello";

                // The factory returns the C# runner here because the script is a device action.
                _factory.GetRunner(body).Execute(new UpdateArgs(device, data));

                Assert.Equal("127.0.0.5 hello", File.ReadAllText(file));
                // A LogInfo call inside the script reaches the test's queue as a Success entry
                // through UpdateInfo.
                Assert.Contains(_log, e => e.Description == "written" && e.LogEntryType == LogEntryType.Success);
                Assert.False(device.IsOnline);

                // A script that declares its own Action class decides which devices it runs on.
                var own = new Script
                {
                    IsDeviceAction = true,
                    Contents = "class Action : ScriptAction {\n"
                             + "  public override bool CanExecute(RenvetecDevice device) { return IPAddress.IsLoopback(device.IPAddress) && device.IPAddress.ToString().EndsWith(\".5\"); }\n"
                             + "  public override void Execute(RenvetecDevice device, Dictionary<string, string> UserData) { device.FriendlyName = \"ran \" + UserData.Count; }\n"
                             + "}"
                };
                Assert.True(_csharp.CanExecute(own, device));
                Assert.False(_csharp.CanExecute(own, new RenvetecDevice { IPAddress = IPAddress.Parse("127.0.0.6") }));
                // The ScriptData has no variables, so UserData.Count is 0 and the name becomes
                // "ran 0".
                _csharp.Execute(new ScriptData(own), device);
                Assert.Equal("ran 0", device.FriendlyName);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ScriptErrorsAreLoggedPerDevice()
        {
            var device = new RenvetecDevice { IPAddress = IPAddress.Parse("127.0.0.5"), IsOnline = true };

            // A script that does not compile: the compiler's message is logged, the device is
            // left as it was, and the runner says it cannot run it.
            var broken = new Script { IsDeviceAction = true, MakeDeviceOffline = true, Contents = "undefinedThing();" };
            // Execute reports the compile failure through the log instead of throwing, and
            // MakeDeviceOffline has no effect.
            _csharp.Execute(new UpdateArgs(device, broken));
            var error = Assert.Single(_log);
            Assert.Equal(LogEntryType.Error, error.LogEntryType);
            Assert.StartsWith("An error occurred while attempting to run script.", error.Description);
            Assert.Contains("undefinedThing", error.Description);
            Assert.True(device.IsOnline);
            Assert.False(_csharp.CanExecute(broken, device));

            // A script that throws while running is logged the same way.
            _csharp.Execute(new UpdateArgs(device, new Script { IsDeviceAction = true, Contents = "throw new InvalidOperationException(\"no disk\");" }));
            Assert.Contains("no disk", _log.Last().Description);

            // Data that is a string rather than a script makes Execute throw ArgumentException
            // rather than log.
            Assert.Throws<ArgumentException>(() => _csharp.Execute(new UpdateArgs(device, "not a script")));
            // With only the SSH runner registered, no runner takes a device-action script and the
            // factory returns null.
            Assert.Null(new ScriptRunnerFactory(new IScriptRunner[] { _ssh }).GetRunner(broken));
        }
    }
}
