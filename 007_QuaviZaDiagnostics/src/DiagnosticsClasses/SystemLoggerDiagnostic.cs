/*
 * Counts the rows in the systemlog logentry table, both for yesterday and in total, and fails when
 * either count is above its warning level. Database and Username override DatabaseDiagnostic to
 * name the systemlog database and the dranetia user. ExecuteScalar comes from that base.
 */
using System.Linq;
using Renvetec.Core;
using Renvetec.Core.Interfaces.Diagnostics.Services;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Services;
using Tamir.SharpSsh;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    class SystemLoggerDiagnostic : DatabaseDiagnostic
    {
        public SystemLoggerDiagnostic(ISshManager sshManager) : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Verifies that SystemLogger is not overloaded with events."; }
        }

        public override string Database
        {
            get { return "systemlog"; }
        }

        public override string Username
        {
            get { return "dranetia"; }
        }

        /// <summary>
        /// Applies to any device with a SystemManagerDevice, SystemManagerLocatorDevice or
        /// SystemLogDevice child.
        /// </summary>
        public override bool IsApplicable(RenvetecDevice device)
        {
            if (device == null || device.Device == null)
                return false;

            var sysmDevice = Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:SystemManagerDevice:1") ??
                             Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1") ??
                             Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:SystemLogDevice:1");
            return sysmDevice != null;
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            var overallResult = base.RunInternal(shell, device, log);
            if (overallResult != DiagnosticOverallResult.Pass)
                return overallResult;

            //the "bad" part of the table should not be longer than 25-ish hours in length
            
            var yesterdayEvents = YesterdayEventsPasses(shell, log);
            var totalEvents = TotalEventsPasses(shell, log);

            // Both counts are stored in variables before being combined, so both queries run and
            // both results are logged even when the first one fails.
            if (yesterdayEvents && totalEvents)
                return DiagnosticOverallResult.Pass;
            return DiagnosticOverallResult.Fail;
            
        }

        /// <summary>
        /// Above 600000 logs a warning and above 900000 logs an error. Both return false, so a
        /// warning alone already fails the diagnostic: 700000 gives a warning and Fail.
        /// </summary>
        private bool TotalEventsPasses(SshShell shell, ILogger report)
        {
            var count = ExecuteScalar(shell, "select count(*) from logentry;");

            if (count > 900000)
            {
                report.LogError(string.Format("Large number of System Logger events detected in total: {0}", count));
            }
            else if(count > 600000)
            {
                report.LogWarn(string.Format("Large number of System Logger events detected in total: {0}", count));

            }
            else
            {
                report.LogInfo(string.Format("System Logger events detected in total: {0}", count));
                return true;
            }
            return false;
        }

        private bool YesterdayEventsPasses(SshShell shell, ILogger report)
        {
            
            // Counts rows whose datetime falls on the previous calendar day, as the database
            // reckons now().
            var count = ExecuteScalar(shell, "select count(*) from logentry where date(datetime) =  date(date(now()) - interval '1 day')");
            // Same tiers as the total: above 20000 warns and above 30000 errors, and either
            // returns false. Exactly 20000 passes.
            if (count > 30000)
            {
                report.LogError(string.Format("Large number of System Logger events detected yesterday: {0}", count));
            }
            else if(count > 20000)
            {
                report.LogWarn(string.Format("Large number of System Logger events detected yesterday: {0}", count));
            }
            else
            {
                report.LogInfo(string.Format("System Logger events detected yesterday: {0}", count));
                return true;
            }
            return false;
        }
    }
}
