/*
 * Counts rows in a recorder's file table over SSH and passes only when the count is above zero.
 * HasFiles gets the count by trying an NSD query and then two NVR queries. When none of them gives
 * a number it throws ApplicationException, which RunInternal catches and logs as an error.
 */
using System;
using Renvetec.Core;
using Renvetec.Core.Interfaces.Diagnostics.Services;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Services;
using Tamir.SharpSsh;
using SeldaVio;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public sealed class RecorderHasDatabaseEntries : SshDiagnosticBase
    {
        public RecorderHasDatabaseEntries(ISshManager sshManager) : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Ensure that the recoder has file entries in its database"; }
        }

        /// <summary>
        /// Applies whenever the device has a NetworkVideoRecorder child. Unlike NSDVolumeCheck, NSM
        /// devices are not excluded.
        /// </summary>
        public override bool IsApplicable(RenvetecDevice device)
        {
            if (device == null || device.Device == null)
                return false;

            var nvr = Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");
            return nvr != null;
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            var overallResult = base.RunInternal(shell, device, log);
            if (overallResult != DiagnosticOverallResult.Pass)
                return overallResult;

            try
            {
                var fileCount = HasFiles(shell);
                if (fileCount > 0)
                {
                    log.Log(String.Format("Found {0} entries in the database. ", fileCount), Level.Info);
                    return DiagnosticOverallResult.Pass;
                }
                // A count of zero, or a negative one, logs these warnings and then still falls
                // through to Fail below.
                log.LogWarn("We could not find any entries in the database. ");
                log.LogWarn(
                    "This can occur on new units that have not recorded any video and can be safely ignored.");
                log.LogWarn(
                    "If this is not a new unit, please contact Technical Support for instructions on how to re-sync the database.");
            }
            catch (ApplicationException)
            {
                log.LogError("Unable to execute database query.");
            }
            // Reached both for a count that is not positive and for a failed query.
            return DiagnosticOverallResult.Fail;
        }



        /// <summary>
        /// Returns the number of file entries in the recorder database.
        /// </summary>
        private static int HasFiles(SshShell shell)
        {
            // The first output that int.TryParse accepts wins. So a "0" from the nsd database
            // returns 0 without trying nvr. The default integer parsing accepts surrounding
            // whitespace, such as a trailing newline.
            string temp = SSH.SendCommand(shell, SqlHelper.GetQueryCommand("select count(*) from file", "nsd", "dranetia"));
            int value;

            // If a valid value was returned from NSM, return it. If not try NVR.
            if(int.TryParse(temp, out value))
                return value;
            else
            {
                // Try NVR. First try to get the file table.
                temp = SSH.SendCommand(shell, SqlHelper.GetQueryCommand("select count(*) from file", "nvr", "dranetia"));
                if (int.TryParse(temp, out value))
                    return value;
                else
                {
                    // Try the second option (NVR 9.0 and earlier).
                    temp = SSH.SendCommand(shell, SqlHelper.GetQueryCommand("select count(*) from fs1", "nvr", "dranetia"));
                    // The last fallback queries the fs1 table of the nvr database. If this also
                    // fails to parse, control reaches the throw.
                    if (int.TryParse(temp, out value))
                        return value;
                }
            }

            // Neither NVR query returned a valid value, throw and exception.
            throw new ApplicationException("could not run query");
        }
    }
}
