/*
 * Runs "df -h" over SSH and fails when a mount point whose path lacks "/data" is above 98% used,
 * logging each mount's usage. RunInternal continues only when the base result is Pass. It then
 * uses GetColumn twice on the same output to cut out the Use% and Mounted on columns, and pairs
 * the two arrays by index. GetColumn is public and static, and other diagnostics use it to read
 * fixed-width command output by header position.
 */
using Renvetec.Core;
using Renvetec.UPnP;
using QuaviZa.Diagnostics.Services;
using SeldaVio.Renvetec;
using Tamir.SharpSsh;
using Renvetec.Core.Interfaces.Diagnostics.Services;
using SeldaVio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class AllVolumeCheck : SshDiagnosticBase
    {
        public AllVolumeCheck(ISshManager sshManager) : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Ensures that no volume is over 98% full"; }
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            var overallResult = base.RunInternal(shell, device, log);
            if (overallResult != DiagnosticOverallResult.Pass)
                return overallResult;

            var output = SSH.SendCommand(shell, "df -h");
            // Both columns are read with whitespace expansion so that right-aligned percentages
            // and paths of any length fall inside the slice. A null from either call means its
            // header text was not found.
            var pcts = GetColumn("Use%", output, true);
            var mps = GetColumn("Mounted on", output, true);

            if (pcts == null || mps == null)
            {
                log.LogWarn("Could not fetch disk usage info.");
                return DiagnosticOverallResult.Indeterminate;
            }

            bool hadIssues = false;
            for (int i = 0; i < pcts.Length; i++)
            {
                string modified = pcts[i].Trim();
                // After trimming, the last character (the percent sign) is dropped, so " 99% "
                // becomes "99".
                modified = modified.Substring(0, modified.Length - 1);
                int amt = 0;

                if (Utilities.TryParse(modified, ref amt))
                {
                    // case 85890
                    if (amt > 98 && !mps[i].Contains("/data"))
                    {
                        log.LogError(String.Format("Error: {1} is at {0}% usage.", amt, mps[i]));
                        hadIssues = true;
                    }
                    else
                    {
                        log.Log(String.Format("Info: {1} is at {0}% usage.", amt, mps[i]), Level.Info);
                    }
                }
                else
                {
                    log.LogWarn(String.Format("Could not determine usage for {1} [{0}%].", amt, mps[i]));
                }
            }

            if (hadIssues)
                return DiagnosticOverallResult.Fail;

            return DiagnosticOverallResult.Pass;
        }

        /// <summary>
        /// Slices one column out of text whose first line is a header, applying the header's
        /// character positions to every later line. Returns null when the header text is absent.
        /// </summary>
        public static string[] GetColumn(string headerToGrab, string text, bool expandWhiteSpace)
        {
            var lines = text.Split(new Char[] { '\r', '\n' });

            string header = lines[0];
            int startColumn = header.IndexOf(headerToGrab);
            int endColumn = startColumn + headerToGrab.Length - 1;
            if (startColumn == -1)
                return null;

            // Widens the slice left over the whitespace before the header and right over the
            // whitespace after it. In "Avail Use% Mounted on", the Use% slice starts just after
            // "Avail" and ends just before "Mounted", so a right-aligned " 7%" is still captured.
            if (expandWhiteSpace)
            {
                int temp = startColumn;
                while (temp > 0)
                {
                    if (!Char.IsWhiteSpace(header[temp - 1]))
                    {
                        break;
                    }
                    --temp;
                }
                startColumn = temp;

                temp = endColumn;
                while (temp < header.Length - 1)
                {
                    if (!Char.IsWhiteSpace(header[temp + 1]))
                    {
                        break;
                    }
                    ++temp;
                }
                endColumn = temp;
                // -1 marks a header that reaches the end of the line, so each row is taken to its
                // own end instead of being cut at the header's width.
                if (endColumn == header.Length - 1)
                    endColumn = -1;
            }

            var len = (endColumn - startColumn) + 1;
            var result = new List<String>();
            for (int i = 1; i < lines.Length; i++)
            {
                // Blank lines, which come from splitting on both '\r' and '\n', are skipped. So
                // are rows too short to reach the column.
                if (lines[i].Length == 0 || lines[i].Length < startColumn)
                    continue;

                if (endColumn == -1)
                    result.Add(lines[i].Substring(startColumn));
                else
                    result.Add(lines[i].Substring(startColumn, Math.Min(len, lines[i].Length - startColumn)));
            }

            return result.ToArray();
        }

    }
}
