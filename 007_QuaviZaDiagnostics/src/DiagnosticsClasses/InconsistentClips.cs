/*
 * Compares, per device, the recorded time summed over NSD clip rows with the time summed over file
 * rows after consecutive files are merged. Both sets come from reporting queries over the SSH
 * shell. Merging joins a file row to the previous one when it starts within 1000 of that row's end
 * and has the same device, lock state and MIME type, and it relies on the query's sort order. A
 * difference above 60 seconds fails the run and is logged as a warning; above 600 seconds it is
 * logged as an error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;
using Renvetec.UPnP;
using QuaviZa.Diagnostics.Services;
using Tamir.SharpSsh;
using UtilitiesBase.Reporting;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class InconsistentClips : SshDiagnosticBase
    {
        public InconsistentClips(ISshManager sshManager)
            : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Reports Clips that do not consistently represent stored files."; }
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            return base.IsApplicable(device) && device.Device.GetDevice("urn:schemas-dranetia-com:device:NSD:1") != null;
        }



        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            var res = base.RunInternal(shell, device, log);

            // Only an Indeterminate base result stops the run; any other base result lets the clip
            // comparison go ahead.
            if (res == DiagnosticOverallResult.Indeterminate)
                return DiagnosticOverallResult.Indeterminate;

            var clips = NsdClipsHelper.GetClipsFromNsd(shell).ToArray();

            var mergedClips = NsdClipsHelper.MergeClips(NsdClipsHelper.GetClipsFromNsd(shell, false)).ToArray();

            GC.Collect();

            var inconsistentClipsFound = false;

            var clipsByDevice = clips.GroupBy(clip => clip.DeviceFk)
                .ToDictionary(c => c.Key);

            var mergedClipsByDevice = mergedClips.GroupBy(clip => clip.DeviceFk)
               .ToDictionary(c => c.Key);

            // Only devices that have clip rows are compared; a device present only in the file set
            // is never reported.
            var devices = clipsByDevice.Keys.ToArray();

            foreach (var deviceFk in devices)
            {
                var totalTime = TotalTimeForClips(clipsByDevice[deviceFk]);
                // A device with clips but no files in the file set has no file time to compare.
                var totalTimeMerged = mergedClipsByDevice.ContainsKey(deviceFk) ? TotalTimeForClips(mergedClipsByDevice[deviceFk]) : 0;

                // Times are divided by 1000 to get whole seconds. For example, clips summing
                // 3,700,000 and merged files summing 3,000,000 give 700 seconds, which is above
                // 600 and is logged as an error; 120 seconds would be a warning, and exactly 60
                // would be neither.
                var difSec = (Math.Abs(totalTime - totalTimeMerged) / 1000);
                var difmin = TimeSpan.FromSeconds(difSec);
                if (difSec > 60)
                    inconsistentClipsFound = true;

                var message = string.Format("DeviceFk {0} off by {1} Days {2}", deviceFk, difmin.ToString("dd"), difmin.ToString(@"hh\:mm\:ss"));
                if (difSec > 600)
                {
                    log.LogError(message);
                }
                else if (difSec > 60)
                {
                    log.LogWarn(message);
                }
            }


            if (!inconsistentClipsFound)
                log.LogInfo("No inconsistent clips found.");

            return inconsistentClipsFound ? DiagnosticOverallResult.Fail : DiagnosticOverallResult.Pass;
        }

        private static long TotalTimeForClips(IEnumerable<NsdClipsHelper.Clip> clips)
        {
            // Sums end minus start over the rows, so overlapping rows are counted twice and an
            // empty group sums to 0.
            return clips.Select(c => c.Endtime - c.Starttime).Sum();
        }
    }
}
