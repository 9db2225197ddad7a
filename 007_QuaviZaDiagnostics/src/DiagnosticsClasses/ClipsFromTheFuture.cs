/*
 * Counts recorded files in the "nsd" database whose start time lies more than a day after now or
 * before the start of 2009, and fails if either count is above zero. It applies only to devices
 * with an NSD subdevice and runs both queries through DatabaseReportHelper over the SSH shell.
 */
using System;
using SeldaVio;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Services;
using Renvetec.Core;
using Tamir.SharpSsh;
using UtilitiesBase.Reporting;
using Renvetec.UPnP;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class ClipsFromTheFuture : SshDiagnosticBase
    {
        public ClipsFromTheFuture(ISshManager sshManager)
            : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "NSM has clips with invalid timestamps"; }
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            return base.IsApplicable(device) && Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:NSD:1") != null;
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            var baseResult = base.RunInternal(shell, device, log);

            // Only Indeterminate from the base check ends the run early; any other base result
            // goes on to the queries.
            if (baseResult == DiagnosticOverallResult.Indeterminate)
                return DiagnosticOverallResult.Indeterminate;
            
            // The bound is turned into an epoch number to compare with starttime in the query; the
            // one-day margin means a clip only a few hours ahead is not counted.
            var futureTime = Renvetec.Core.Extensions.ToEpoch(System.DateTime.UtcNow.AddDays(1));
            var futureTimeQuery = String.Format("select count(*) as count from file where starttime > {0}", futureTime);
            int result1 = DatabaseReportHelper.ExecuteScalar(shell, futureTimeQuery, "count", "nsd");

            var oldestTime = Renvetec.Core.Extensions.ToEpoch(new System.DateTime(2009,1,1));
            var oldestTimeQuery = String.Format("select count(*) as count from file where starttime < {0}",oldestTime);
            int result2 = DatabaseReportHelper.ExecuteScalar(shell, oldestTimeQuery, "count", "nsd");

            if (result1 == 0 && result2 == 0)
            {
                log.LogInfo("No time anomolies detected.");
                return DiagnosticOverallResult.Pass;
            }

            // The two counts are logged separately so the report tells future and past problems
            // apart.
            if(result1 > 0)
                log.LogErrorFormat("{0} time anomolies were detected from the future.",result1);
            if(result2 > 0)
                log.LogErrorFormat("{0} time anomolies were detected from the past.", result2);

            return DiagnosticOverallResult.Fail;
        }
    }
}
