/*
 * Checks PostgreSQL databases on a device over SSH for expected indexes and constraints, and on
 * recorders also for bad file timestamps. DatabaseDiagnostic wraps each query in a shell command
 * built by SqlHelper for the subclass's Database and Username; DatabaseIndexesCheck walks the
 * Indexes and Contraints lists through those helpers and fails on any counted name.
 * CheckNSDDatabase and CheckSMDatabase supply the names for recorder and System Manager databases
 * and decide which devices they apply to; the NSD check adds two timestamp counts after the index
 * pass.
 */
using System.Linq;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using QuaviZa.Diagnostics.Services;
using Renvetec.Core;
using Tamir.SharpSsh;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    /// <summary>
    /// Subclasses supply the database name and login user; each query helper below sends its
    /// command through the given shell.
    /// </summary>
    abstract class DatabaseDiagnostic : SshDiagnosticBase
    {
        public abstract string Database { get; }
        public abstract string Username { get; }

        public DatabaseDiagnostic(ISshManager sshManager) : base(sshManager)
        {
        }

        /// <summary>
        /// Trims the response and parses it as an int, so output such as " 3\n" gives 3; any
        /// non-numeric output makes int.Parse throw FormatException.
        /// </summary>
        protected int ExecuteScalar(SshShell shell, string query, params string[] arguments)
        {
            string response = ExecuteQuery(shell, query, arguments);
            return int.Parse(response.Trim());
        }

        /// <summary>
        /// The query goes through string.Format only when arguments are given, so a query with
        /// literal braces and no arguments is sent unchanged; the shell's raw output is returned
        /// untrimmed.
        /// </summary>
        protected string ExecuteQuery(SshShell shell, string query, params string[] arguments)
        {
            if (arguments.Length > 0)
                query = string.Format(query, arguments.OfType<object>().ToArray());
            return shell.SendCommand(SqlHelper.GetQueryCommand(query, Database, Username));
        }

        /// <summary>
        /// Returns the command's exit code instead of its output; callers treat 0 as success.
        /// </summary>
        protected int ExecuteNonQuery(SshShell shell, string query, params string[] arguments)
        {
            if (arguments.Length > 0)
                query = string.Format(query, arguments.OfType<object>().ToArray());
            return shell.GetReturnCode(SqlHelper.GetQueryCommand(query, Database, Username));
        }
    }

    /// <summary>
    /// Subclasses list the names; RunInternal checks them only after the base SSH diagnostic passes
    /// and returns the base result otherwise.
    /// </summary>
    abstract class DatabaseIndexesCheck : DatabaseDiagnostic
    {
        public abstract string[] Indexes { get; }
        public abstract string[] Contraints { get; }

        public DatabaseIndexesCheck(ISshManager sshManager) : base(sshManager)
        {
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            var baseResult = base.RunInternal(shell, device, log);
            if (baseResult != DiagnosticOverallResult.Pass)
                return baseResult;

            // Problems from both lists go into one count, so every offending name is logged before
            // the result is decided; any count above zero gives Fail.
            var result = 0;
            // Each index name for which ItemExists returns false is logged as an error and
            // counted.
            foreach (var index in Indexes.Where(index => !ItemExists(shell, index)))
            {
                log.LogError(index);
                ++result;
            }

            // Each constraint name for which ConstraintExists returns true is logged as an error
            // and counted.
            foreach (var constraint in Contraints.Where(constraint => ConstraintExists(shell,constraint)))
            {
                log.LogError(constraint);
                result++;
            }

            return result > 0 ? DiagnosticOverallResult.Fail : DiagnosticOverallResult.Pass;
        }

        protected bool ConstraintExists(SshShell shell, string constraint)
        {
            // Returns false only when the raw query output equals "1" exactly; the output is
            // compared without trimming, so surrounding whitespace or extra text makes the result
            // true.
            return ExecuteQuery(shell, "select 1 from pg_catalog.pg_constraint where conname = '{0}' LIMIT 1", constraint) != "1";
        }

        protected bool ItemExists(SshShell shell, string item)
        {
            // Runs the psql describe command on the quoted name and treats exit code 0 as the name
            // existing.
            return ExecuteNonQuery(shell, @"\d '{0}'", item) == 0;
        }
    }

    /// <summary>
    /// Targets the recorder database named "nsd".
    /// </summary>
    class CheckNSDDatabase : DatabaseIndexesCheck
    {
        public CheckNSDDatabase(ISshManager sshManager)
            : base(sshManager)
        {
        }

        public override string Database { get { return "nsd"; } }
        public override string Username { get { return "dranetia"; } }

        public override string[] Indexes
        {
            get
            {
                return new[]
                       {
                           "device_pkey",
                           "device_uri_key",
                           "file_idx",
                           "file_pkey",
                           "schedulemain_pkey",
                           "volume_name_key",
                           "volume_pkey"
                       };
            }
        }

        public override string[] Contraints
        {
            get
            {
                return new[]
                       {
                           "volume_name_key",
                           "file_volume_fk_fkey",
                           "file_device_fk_fkey",
                           "mark_device_fk_fkey",
                           "mark_file_fk_fkey",
                           "device_uri_key",
                           "scheduleevent_entrynumber_fkey",
                           "scheduleproperty_entrynumber_fkey",
                           "schedulevideooutput_entrynumber_fkey",
                           "daysofmonth_entrynumber_fkey",
                           "months_entrynumber_fkey",
                           "daysofweek_entrynumber_fkey"
                       };
            }
        }

        public override string Description { get { return "Performs index and contraint checks for an NVR/DVR and verifies there are no database entries with invalid timestamps."; } }

        /// <summary>
        /// Applies only to devices that have a NetworkVideoRecorder subdevice and that NsmActions
        /// does not report as an NSM.
        /// </summary>
        public override bool IsApplicable(RenvetecDevice device)
        {
            if (device == null || device.Device == null)
                return false;

            if (NsmActions.IsNsm(device))
                return false;

            var nvr = Renvetec.UPnP.Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");
            if (nvr == null)
                return false;

            return true;
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            // The timestamp queries run only when the index and constraint checks passed;
            // otherwise that result is returned at once.
            var baseResult = base.RunInternal(shell, device, log);
            if (baseResult != DiagnosticOverallResult.Pass)
                return baseResult;

            // Like the index checks, these queries target this diagnostic's database; output that
            // cannot be parsed becomes 0, which counts as no problem.
            var result = Renvetec.Core.Utilities.TryParse(
                shell.SendCommand(SqlHelper.GetQueryCommand("select count(*) from file where endtime < starttime;", Database, Username)), 0);
            // Either count above zero turns the result to Fail, and both are checked so each
            // problem is logged. For example, 1234 inverted rows are logged as "Found 1,234
            // invalid ...", since {0:N0} groups digits by the current culture.
            if (result > 0)
            {
                log.LogError(string.Format("Found {0:N0} invalid database entries (endtime < starttime)!", result));
                baseResult = DiagnosticOverallResult.Fail;
            }

            // The second count flags rows whose start or end lies before 1990-01-01.
            result = Renvetec.Core.Utilities.TryParse(
                shell.SendCommand(SqlHelper.GetQueryCommand("select count(*) from file where endtime < '1990-01-01' or starttime < '1990-01-01';", Database, Username)), 0);
            if (result > 0)
            {
                log.LogError(string.Format("Found {0:N0} database entries with invalid times!", result));
                baseResult = DiagnosticOverallResult.Fail;
            }

            return baseResult;
        }
    }

    /// <summary>
    /// Runs the inherited index and constraint checks against the "DeviceManager" database.
    /// </summary>
    class CheckSMDatabase : DatabaseIndexesCheck
    {
        public CheckSMDatabase(ISshManager sshManager)
            : base(sshManager)
        {
        }

        public override string Database { get { return "DeviceManager"; } }
        public override string Username { get { return "dranetia"; } }

        public override string[] Indexes
        {
            get
            {
                return new[]
                       {
                           "deviceattributeconstraintpk",
                           "deviceattributedevicedbidsk",
                           "deviceattributenamesk",
                           "deviceattributepk",
                           "deviceexpiretimesk",
                           "devicekeysk",
                           "deviceparentdbidsk",
                           "devicerootdbidsk",
                           "deviceupnpstatesk",
                           "deviceupnpudnsk",
                           "dmcfgvaluepk",
                           "exceptionstateconstraintpk",
                           "permdvctokensloadedpk",
                           "permissionpk",
                           "permroleandtokensetsk",
                           "permtokenpk",
                           "permtokensetpk",
                           "permtokenvaluesk",
                           "ptstttokendbidsk",
                           "ptstttokensetdbidsk",
                           "raroledbidsk",
                           "roleattributepk",
                           "roledeviceattributepk",
                           "rolepk",
                           "roletouserpk",
                           "serviceattributenamesk",
                           "serviceattributepk",
                           "serviceattributeservicedbidsk",
                           "serviceexpiretimesk",
                           "serviceidsk",
                           "serviceparentdbidsk",
                           "servicepk",
                           "servicerootdbidsk",
                           "syscfgvaluepk",
                           "sysuserpk",
                           "uauserdbidsk",
                           "upnpstatedeltadvcpk",
                           "upnpstatedeltadvcsk",
                           "upnpstatedeltaseqnumpk",
                           "upnpstatedeltaseqnumsk",
                           "upnpstatepk",
                           "userattributepk",
                           "userloginidpk",
                           "userpswdpk",
                           "userpswdtypepk"
                       };
            }
        }
        public override string[] Contraints
        {
            get
            {
                return new[]
                       {
                           "device_upnpstate_fkey",
                           "deviceattribute_devicedbid_fkey",
                           "deviceattributeconstraint_psetdbid_fkey",
                           "exceptionstateconstraint_psetdbid_fkey",
                           "permission_roledbid_fkey",
                           "permission_tokensetdbid_fkey",
                           "permtokensettotoken_tokendbid_fkey",
                           "permtokensettotoken_tokensetdbid_fkey",
                           "roleattribute_roledbid_fkey",
                           "roledeviceattribute_devicedbid_fkey",
                           "roledeviceattribute_roledbid_fkey",
                           "roletouser_roledbid_fkey",
                           "roletouser_userdbid_fkey",
                           "service_parentdbid_fkey",
                           "service_rootdbid_fkey",
                           "service_upnpstate_fkey",
                           "serviceattribute_servicedbid_fkey",
                           "upnpstatedeltadvc_seqnum_fkey",
                           "userattribute_userdbid_fkey",
                           "userpswd_type_fkey",
                           "userpswd_userdbid_fkey"
                       };
            }
        }

        public override string Description { get { return "Performs index and contraint checks for a System Manager."; } }

        /// <summary>
        /// Applies when a System Manager is found under the device; no NSM or recorder test is
        /// made.
        /// </summary>
        public override bool IsApplicable(RenvetecDevice device)
        {
            if (device == null || device.Device == null)
                return false;

            var sysMgr = SeldaVio.RenvetecCommon.GetSM5000(device.Device);

            return sysMgr != null;
        }
    }
}
