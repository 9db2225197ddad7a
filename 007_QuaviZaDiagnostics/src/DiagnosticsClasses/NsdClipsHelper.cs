namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    using System.Collections.Generic;
    using System.Linq;

    using Renvetec.Reporting;

    using Tamir.SharpSsh;

    /// <summary>
    /// Helper class for getting clips information from the NSD using the reporting commands.
    /// </summary>
    internal static class NsdClipsHelper
    {
        /// <summary>
        /// Gets the Nsd clips.
        /// </summary>
        /// <param name="shell">The shell to use to retrieve them.</param>
        /// <param name="clips">if set to <c>true</c> returns <see cref="Clip"/>, otherwise returns <see cref="File"/>s.</param>
        /// <returns></returns>
        public static IEnumerable<Clip> GetClipsFromNsd(SshShell shell, bool clips = true)
        {
            // The sort order is what MergeClips relies on; changing it breaks the merging of
            // adjacent spans.
            var command = string.Format("select oid,device_fk,starttime,endtime,locked,mimetype from {0} order by device_fk, mimetype, locked, starttime", clips ? "clip" : "file");
            // Parsing below assumes every row has numeric oid, device_fk, starttime and endtime; a
            // non numeric value throws FormatException.
            var report = UtilitiesBase.Reporting.DatabaseReportHelper.Query(shell, "n/a", command, "oid", "nsd");
            return FromRowsToClips(report.Rows);
        }

        private static IEnumerable<Clip> FromRowsToClips(IEnumerable<ReportPageRow> rows)
        {
            // Rows are converted lazily, so parse errors surface while the caller enumerates, not
            // here.
            return rows.Select(
                pageRow =>
                new Clip
                    {
                        Oid = int.Parse(pageRow["oid"].Text),
                        DeviceFk = int.Parse(pageRow["device_fk"].Text),
                        Starttime = long.Parse(pageRow["starttime"].Text),
                        Endtime = long.Parse(pageRow["endtime"].Text),
                        Locked = pageRow["locked"].Text,
                        MimeType = pageRow["mimetype"].Text
                    });
        }


        /// <summary>
        /// Merges clips together so that they are consecutive.
        /// </summary>
        /// <param name="clips">Clips sorted by <see cref="Clip.DeviceFk"/>, <see cref="Clip.MimeType"/>, <see cref="Clip.Locked"/>, <see cref="Clip.Starttime"/> that are to be merged.</param>
        /// <returns></returns>
        public static IEnumerable<Clip> MergeClips(IEnumerable<Clip> clips)
        {
            Clip current = null;
            foreach (var clip in clips)
            {
                if (current == null)
                {
                    current = clip;
                    continue;
                }

                // Spans join when device, lock state and mime type match and the gap is under 1000
                // ms; e.g. end 5000 and next start 5900 merge.
                if (current.DeviceFk == clip.DeviceFk && current.Locked == clip.Locked && current.MimeType == clip.MimeType && clip.Starttime - current.Endtime < 1000)
                {
                    // Mutates the first clip of the run in place, so the input objects are changed
                    // by merging.
                    current.Endtime = clip.Endtime;
                }
                else
                {
                    yield return current;
                    current = clip;
                }
            }
            // Emits the last open span; empty input yields nothing.
            if (current != null)
                yield return current;
        }

        /// <summary>
        /// Represents a clip or file from the NSD
        /// </summary>
        public class Clip
        {
            public int Oid { get; set; }

            public int DeviceFk { get; set; }

            /// <summary>
            /// EventType and Priority are never filled from the query and stay 0.
            /// </summary>
            public int EventType { get; set; }

            public long Starttime { get; set; }

            public long Endtime { get; set; }

            public int Priority { get; set; }

            public string Locked { get; set; }

            public string MimeType { get; set; }
        }
    }
}
