/*
 * Reads clip records from the NSD over SSH and fails when two neighbouring clips with the same
 * device, locked flag and MIME type overlap in time. Each such pair is logged as an error with
 * both ids and local start and end times in sortable form.
 */
using System;
using System.Collections.Generic;
using Renvetec.Core;
using Renvetec.Core.Interfaces.Diagnostics.Services;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Services;
using Tamir.SharpSsh;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class OverlappingClips : SshDiagnosticBase
    {
        public OverlappingClips(ISshManager sshManager) : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "NSM has Overlapping clips"; }
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            return base.IsApplicable(device) &&
                   Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:NSD:1") != null;
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            // Only an Indeterminate base result stops the check. A base Fail still lets the scan
            // run, and the scan alone then decides the returned result.
            if (base.RunInternal(shell, device, log) == DiagnosticOverallResult.Indeterminate)
                return DiagnosticOverallResult.Indeterminate;

            IEnumerable<NsdClipsHelper.Clip> clips = NsdClipsHelper.GetClipsFromNsd(shell, true);
            bool hasDuplicates = false;
            foreach (var pair in FindOverlappingClips(clips))
            {
                hasDuplicates = true;
                var first = pair.Item1;
                var second = pair.Item2;
                log.LogError(string.Format("Overlapping clips found({0}, {1}): Clip 1 [{2} - {3}], Clip 2 [{4} - {5}]",
                                           first.Oid, second.Oid,
                                           first.Starttime.FromEpochLocal().ToString("s"),
                                           first.Endtime.FromEpochLocal().ToString("s"),
                                           second.Starttime.FromEpochLocal().ToString("s"),
                                           second.Endtime.FromEpochLocal().ToString("s")));
            }
            log.LogInfo(hasDuplicates
                            ? "Please contact Product Support for information on how to run the NSM Clip Fixer to correct this issue."
                            : "No overlapping clips found.");
            return hasDuplicates ? DiagnosticOverallResult.Fail : DiagnosticOverallResult.Pass;
        }

        /// <summary>
        /// Lazily compares each clip only with the one just before it in the given order, so
        /// overlaps between clips that are not neighbours are not reported. A change of device,
        /// locked flag or MIME type restarts the comparison. For example, [100–200] then [150–260]
        /// is yielded. [100–200] then [200–300] is not, because a start equal to the previous end
        /// counts as no overlap.
        /// </summary>
        static IEnumerable<Tuple<NsdClipsHelper.Clip, NsdClipsHelper.Clip>> FindOverlappingClips(IEnumerable<NsdClipsHelper.Clip> clips)
        {
            NsdClipsHelper.Clip prevClip = null;
            foreach (var curClip in clips)
            {
                //Skip instances where front two clips don't have the same device/locked/mimetype
                if (prevClip == null ||
                    (prevClip.DeviceFk != curClip.DeviceFk ||
                     prevClip.Locked != curClip.Locked ||
                     prevClip.MimeType != curClip.MimeType))
                {
                    prevClip = curClip;
                    continue;
                }

                //Skip instances where the clips don't overlap
                if (curClip.Starttime >= prevClip.Endtime)
                {
                    prevClip = curClip;
                    continue;
                }

                yield return Tuple.Create(prevClip, curClip);
                // The current clip becomes the reference even after a yield. So [100–300],
                // [150–250], [200–280] give the pairs (first, second) and (second, third), but not
                // (first, third).
                prevClip = curClip;
            }
        }
    }
}
