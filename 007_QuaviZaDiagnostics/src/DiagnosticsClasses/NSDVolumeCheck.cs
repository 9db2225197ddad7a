/*
 * Checks that every entry recorded in /mbr/last_mount on a recorder is still mounted under /data.
 * The current mounts come from the Mounted on column of "df", read with AllVolumeCheck.GetColumn.
 * A last_mount line counts as active when any current /data mount path appears anywhere inside it.
 * Each line with no match is logged as an error and sets the result to Fail.
 */
using SeldaVio.Renvetec;
using Renvetec.Core;
using SeldaVio.Renvetec.Nsm;
using System;
using System.Linq;
using Renvetec.UPnP;
using Renvetec.Core.Interfaces.Diagnostics.Services;
using Tamir.SharpSsh;
using QuaviZa.Diagnostics.Services;
using SeldaVio;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class NSDVolumeCheck : SshDiagnosticBase
    {
        public NSDVolumeCheck(ISshManager sshManager) : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Ensure that data volumes for an NVR/DVR are mounted"; }
        }

        /// <summary>
        /// Applies only to a device that has a NetworkVideoRecorder child and is not an NSM.
        /// </summary>
        public override bool IsApplicable(RenvetecDevice device)
        {
            if (device == null || device.Device == null)
                return false;

            var nvr = Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");
            return nvr != null && !device.IsNsm();
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            var overallResult = base.RunInternal(shell, device, log);
            if (overallResult != DiagnosticOverallResult.Pass)
                return overallResult;

            // 1.  we will get this data from /mbr/last_mount.
            var mountData = String.Empty;

            // When the file is missing, mountData stays empty, no lines are checked and the Pass
            // from the base is returned.
            if (SSH.FileExists(shell, "/mbr/last_mount"))
            {
                mountData = SSH.SendCommand(shell, "cat /mbr/last_mount");
            }

            var mtpts = mountData.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // 2. Get mount points from df
            var mps = AllVolumeCheck.GetColumn("Mounted on", SSH.SendCommand(shell, "df"), true);

            // return the mount points that are mounted right know
            var mountedPoints = mps.Select(mp => mp.Trim())
                                   .Where(mp => mp.StartsWith("/data"));

            foreach (var point in mtpts.Where(source => !String.IsNullOrEmpty(source)))
            {
                // linq query to find the first instance of it.
                var mount = mountedPoints.FirstOrDefault(mp => point.IndexOf(mp) >= 0);

                // found one
                if (!String.IsNullOrEmpty(mount))
                {
                    log.Log(String.Format("{0} is active", mount), Level.Info);
                    continue;
                }

                // a mount point from the last_mount was not found. We failed
                log.LogError(string.Format("{0} is NOT active", point));
                overallResult = DiagnosticOverallResult.Fail;
            }

            return overallResult;
        }
    }
}
