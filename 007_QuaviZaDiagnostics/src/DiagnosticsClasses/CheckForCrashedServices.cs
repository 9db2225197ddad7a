/*
 * Looks over SSH for core dump files anywhere on the device and fails if it finds any. RunInternal
 * defers to the base check first, then logs the count and every path GetCoreDumpFiles returns as
 * an error.
 */
using Renvetec.Core;
using Tamir.SharpSsh;
using QuaviZa.Diagnostics.Services;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class CheckForCrashedServices : SshDiagnosticBase
    {
        public CheckForCrashedServices(ISshManager sshManager) : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Checks for and reports core dump files."; }
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, SeldaVio.Renvetec.RenvetecDevice device, ILogger log)
        {
            var baseResult = base.RunInternal(shell, device, log);
            if( baseResult != DiagnosticOverallResult.Pass )
                return baseResult;

            var coreDumpFiles = GetCoreDumpFiles(shell);

            if (coreDumpFiles.Length > 0)
            {
                log.LogError(string.Format("{0} core dumps found:", coreDumpFiles.Length));
                foreach (var file in coreDumpFiles)
                    log.LogError(file);
                return DiagnosticOverallResult.Fail;
            }
            log.Log("No core dumps found",  Level.Info );
            return DiagnosticOverallResult.Pass;
        }

        /// <summary>
        /// Runs find over the whole filesystem for regular files named core followed by a dot and
        /// digits, such as /var/core.1234 but not core.txt, with error output discarded. Empty
        /// output gives an empty array; otherwise carriage returns are removed and the output is
        /// split into one path per line. Virtual so a subclass can supply its own list.
        /// </summary>
        protected virtual string[] GetCoreDumpFiles(SshShell shell)
        {
            string response = QuaviZa.Diagnostics.Services.SshManager.SendCommand(shell, "find / -regex \".*/core\\.[0-9]+\" -type f -print 2>/dev/null");
            if (string.IsNullOrEmpty(response))
                return new string[0];
            return response.Replace("\r", "").Split('\n');
        }
    }
}
