/*
 * Reports disk usage on the device through an SSH shell and fails when key volumes are nearly
 * full. The full df -h output is logged line by line, and then each of three mount points is
 * checked separately. Every check runs even after one fails, so all overfull volumes are reported.
 */
using System.IO;
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Services;
using Tamir.SharpSsh;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class OSVolumeCheck : SshDiagnosticBase
    {
        public OSVolumeCheck(ISshManager sshManager)
            : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Ensures that /, /usr/local/Dranetia, and /usr/local/Dranetia/Database are not full."; }
        }


        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            // Make sure the shell is an operating system.
            var res = base.RunInternal(shell, device, log);
            if (res != DiagnosticOverallResult.Pass)
                return res;

            var output = SSH.SendCommand(shell, "df -h");

            using (var reader = new StringReader(output))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    log.LogInfo(line);
                }
            }

            res = DiagnosticOverallResult.Pass;

            // grep -v drops the df header containing Use%, and sed keeps the digits before the %
            // sign, so a line ending in "87% /usr/local/Dranetia" yields 87. Utilities.TryParse is
            // given 0 as its second argument.
            var part = Utilities.TryParse(SSH.SendCommand(shell, @"df /usr/local/Dranetia/ | grep -v 'Use%' | sed -re 's/.* ([0-9]+)%.*/\1/'"), 0);

            // This volume fails at 90 percent, while / and the database volume below fail at 95.
            if (part >= 90)
            {
                log.LogWarn(string.Format("Volume /usr/local/Dranetia usage is dangerously high ({0}%).", part));
                res = DiagnosticOverallResult.Fail;
            }

            part = Utilities.TryParse(SSH.SendCommand(shell, @"df / | grep -v 'Use%' | sed -re 's/.* ([0-9]+)%.*/\1/'"), 0);

            if (part >= 95)
            {
                log.LogWarn(string.Format("Volume / usage is dangerously high ({0}%).", part));
                res = DiagnosticOverallResult.Fail;
            }

            part = Utilities.TryParse(SSH.SendCommand(shell, @"df /usr/local/Dranetia/Database/ | grep -v 'Use%' | sed -re 's/.* ([0-9]+)%.*/\1/'"), 0);

            if (part >= 95)
            {
                log.LogWarn(string.Format("Volume /usr/local/Dranetia/Database/ usage is dangerously high ({0}%).", part));
                res = DiagnosticOverallResult.Fail;
            }

            return res;
        }
    }
}
