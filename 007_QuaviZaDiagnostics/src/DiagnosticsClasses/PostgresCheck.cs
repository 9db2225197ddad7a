/*
 * Runs three checks over SSH in order and stops at the first failure. The postgresql service must
 * report "is running", psql must connect to template1 as postgres, and the pg_user catalog must
 * hold a row for the dranetia user. Whether the check applies depends on the main device's type.
 */
using Renvetec.Core;
using Renvetec.Core.Interfaces.Diagnostics.Services;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using System.Linq;
using QuaviZa.Diagnostics.Services;
using Tamir.SharpSsh;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class PostgresCheck : SshDiagnosticBase
    {
        public PostgresCheck(ISshManager sshManager) : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Verifies that postgres is running and that the dranetia user exists."; }
        }


        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            var overallResult = base.RunInternal(shell, device, log);
            if (overallResult != DiagnosticOverallResult.Pass)
                return overallResult;

            // The return code is grep's, so status text without "is running" fails. The text
            // itself is discarded.
            if (SSH.GetReturnCode(shell, "service postgresql status | grep 'is running' &>/dev/null") != 0)
            {
                log.LogError("PostgreSQL does not appear to be running.");
                return DiagnosticOverallResult.Fail;
            }

            if (SSH.GetReturnCode(shell, "/usr/local/pgsql/bin/psql -Upostgres template1 -c 'select 1'") !=
                0)
            {
                log.LogError("Unable to connect to database with user postgres.");
                return DiagnosticOverallResult.Fail;
            }

            // -At makes psql print the bare count, which is compared with "1" as a string. A count
            // of 0, or any other text, fails.
            if (
                SSH.SendCommand(shell, 
                    "/usr/local/pgsql/bin/psql -Upostgres template1 -c \"select count(*) from pg_catalog.pg_user where usename = 'dranetia';\" -At") != "1")
            {
                log.LogError("The database user dranetia could not be found.");
                return DiagnosticOverallResult.Fail;
            }

            log.Log("No errors were detected.", Level.Info);

            return DiagnosticOverallResult.Pass;
        }

        public override bool IsApplicable(RenvetecDevice renvetec)
        {
            // Device is checked for null before MainDevice is read. MainDevice is then checked
            // separately.
            if (renvetec.Device == null)
                return false;

            var device = renvetec.MainDevice;
            if (device == null)
                return false;

            // Only these five device types run the check. Every other type is skipped.
            switch (device.DeviceType)
            {
                case "urn:schemas-dranetia-com:device:SystemManagerDevice:1":
                case "urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1":
                case "urn:schemas-dranetia-com:device:SystemLogDevice:1":
                case "urn:schemas-dranetia-com:device:ScriptManager:1":
                case "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1":
                    return true;
                default:
                    return false;
            }
        }
    }
}
