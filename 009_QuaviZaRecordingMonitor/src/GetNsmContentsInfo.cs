/*
 * Logs, for one recorder, how many recorder file results each of four query strategies returns and
 * how long each one took. RealPerformAction queues two update passes on the main window. The first
 * fetches camera device pairs into a local list, and the second calls FetchNsdContentsInfo for
 * each device it is given, passing that list. FetchNsdContentsInfo runs the strategies from
 * GetStrategies in parallel and writes one info entry per recorder through the update agent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;
using UtilitiesBase.DeviceActions.Internal;

namespace QuaviZa.RecordingMonitor
{
    internal class GetNsmContentsInfo : InternalDeviceAction
    {
        private readonly IDeviceList _deviceList;
        private readonly IQueryStrategyFactory _queryStrategyFactory;

        // Constructors
        public GetNsmContentsInfo(IUpdateAgent updateAgent, IDeviceList deviceList, IQueryStrategyFactory queryStrategyFactory) : base(updateAgent)
        {
            _deviceList = deviceList;
            _queryStrategyFactory = queryStrategyFactory;
        }

        // Overrides/Implementations
        public override string Name => "Get NSM Contents Info";

        public override bool CanPerform(SeldaVio.Renvetec.DevicePair device)
        {
            // The action is offered only for devices that RenvetecCommon reports as recorders.
            return RenvetecCommon.IsRecorder(device.RenvetecDevice);
        }

        public override bool RequiresDevices => false;

        protected override void RealPerformAction(DevicePair[] devices)
        {
            var cameras = null as List<DevicePair>;
            // An update with a null device queues a single pass that is tied to no device, so the
            // camera fetch runs once.
            this.MainWindow.AddUpdate(new UpdateArgs(null));
            this.MainWindow.UpdateDialog.Message = "Fetching all Cameras...";
            // The lambda assigns the captured local, and the second pass reads that same variable
            // when its callback runs.
            this.MainWindow.StartUpdate((args) => cameras = GetOnlineCameras().ToList());

            // One update is queued per device, so FetchNsdContentsInfo runs once for each
            // recorder.
            foreach (var device in devices.Select(dp => dp.RenvetecDevice))
                this.MainWindow.AddUpdate(new UpdateArgs(device));

            this.MainWindow.UpdateDialog.Message = "Fetching NSD contents info...";
            this.MainWindow.StartUpdate((args) => FetchNsdContentsInfo(args, cameras));
        }

        // Private
        /// <returns>An enumeration of strategies to use in the recorder file results.</returns>
        private IEnumerable<IQueryStrategy> GetStrategies()
        {
            // The factory maps each key to a class, and "nsdt" yields a BinaryQueryStrategy.
            yield return this._queryStrategyFactory.GetStrategy("nvr");
            yield return this._queryStrategyFactory.GetStrategy("nsd");
            yield return this._queryStrategyFactory.GetStrategy("nsdt");
            yield return this._queryStrategyFactory.GetStrategy("nsm");
        }

        private IEnumerable<DevicePair> GetOnlineCameras()
        {
            return _deviceList.GetDevicePairs("urn:schemas-dranetia-com:device:Camera:1");
        }

        protected virtual void FetchNsdContentsInfo(UpdateArgs e, List<DevicePair> cameras)
        {
            var ipEndpoint = NsmActions.GetNsmEndPoint(e.RenvetecDevice);

            var sb = new StringBuilder();
            sb.AppendFormat("Manager: {0}\r\n", ipEndpoint);
            sb.AppendLine();

            // Without AsOrdered, PLINQ may return the result lines in any order. Each strategy is
            // timed by its own Stopwatch.
            var output = GetStrategies().AsParallel().Select(strategy =>
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                // The recorder list always holds just this one device, while the whole camera list
                // is passed as is.
                var results = strategy.GetRecorderFileResults(new List<RenvetecDevice>() { e.RenvetecDevice }, cameras);
                stopwatch.Stop();
                var count = results.ToArray().Length;
                // The log shows the class name of the strategy, not the key it was requested with,
                // for example "NsmQueryStrategy: 12 in 0.53s".
                return $"{strategy.GetType().Name}: {count} in {stopwatch.Elapsed.TotalSeconds}s\r\n";
            });

            // Each line already ends in "\r\n" before the join adds Environment.NewLine, so on
            // Windows a blank line separates the entries.
            sb.Append(string.Join(Environment.NewLine, output.ToArray()));
            sb.AppendLine();

            UpdateAgent.LogInfo(e.RenvetecDevice, sb.ToString());
        }
    }
}
