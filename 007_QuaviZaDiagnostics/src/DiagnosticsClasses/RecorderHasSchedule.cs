/*
 * Asks a recorder for its recording schedule through a UPnP action, not over SSH, and fails when
 * the schedule holds no entries. The service is looked up on the top-level device, trying
 * RecordingSchedule version 1 before version 2.
 */
using Renvetec.Core;
using Renvetec.Core.Interfaces.Diagnostics.Services;
using Renvetec.UPnP;
using SeldaVio.Renvetec;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    internal class RecorderHasSchedule : DiagnosticBase
    {
        public override string Description
        {
            get { return "Ensure that the recoder has a schedule"; }
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            // Applies when a NetworkVideoRecorder device is found under the top-level device.
            return GetRecorder(device) != null;
        }

        private static IDevice GetRecorder(RenvetecDevice device)
        {
            return Common.GetDevice(device.Try(ed => ed.Device), "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");
        }

        protected override DiagnosticOverallResult RunInternal(RenvetecDevice device, ILogger logger)
        {
            var service = GetRecordingService(device);
            if (service == null)
            {
                logger.LogError("Could not find recording service.");
                return DiagnosticOverallResult.Fail;
            }
            // QuerySchedule is sent with an empty scheduleQuery. The recordSchedule output
            // argument is read only after Invoke.
            var queryScheduleAction = service.AddAction("QuerySchedule");
            queryScheduleAction.AddArgument("scheduleQuery", string.Empty);
            queryScheduleAction.Invoke();

            var schedule = queryScheduleAction.GetArgumentValue("recordSchedule");
            // Counts scheduleEntry elements under scheduleEntries in the returned XML. Zero fails,
            // and any other count passes.
            var count = Xml.GetXmlCollection(schedule, "scheduleEntries", "scheduleEntry").Count;

            if (count == 0)
            {
                logger.LogError("No schedule entries found.");
                return DiagnosticOverallResult.Fail;
            }
            logger.Log(string.Format("{0} schedule entries found.", count), Level.Info);
            return DiagnosticOverallResult.Pass;
        }

        private static IService GetRecordingService(RenvetecDevice device)
        {
            var recorder = device.Try(ed => ed.Device);
            return recorder == null ? null : (Common.GetService(recorder, "urn:schemas-dranetia-com:service:RecordingSchedule:1") ??
                                              Common.GetService(recorder,
                                                                "urn:schemas-dranetia-com:service:RecordingSchedule:2"));
        }
    }
}
