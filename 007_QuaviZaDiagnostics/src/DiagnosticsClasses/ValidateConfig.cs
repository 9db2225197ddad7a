/*
 * Finds Config.xml files under the Dranetia install directory over SSH, parses each with
 * XmlDocument and fails if any does not parse, logging success or failure per file. Files are
 * found through two virtual GetConfigFiles overloads. The single-argument overload calls the
 * pattern overload, so overriding the pattern overload changes both.
 */
using System;
using Renvetec.Core;
using Renvetec.Core.Interfaces.Diagnostics.Services;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Services;
using Tamir.SharpSsh;
using System.Xml;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class ValidateConfig : SshDiagnosticBase
    {
        public ValidateConfig(ISshManager sshManager) : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Verify that Config.xml is not blank and ensures that it is valid xml."; }
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            var overallResult = base.RunInternal(shell, device, log);
            if (overallResult != DiagnosticOverallResult.Pass)
                return overallResult;

            var files = GetConfigFiles(shell);

            var hadIssues = false;

            // When no files are found, the loop does nothing and the result is Pass.
            foreach (var file in files)
            {
                if (ValidateXmlFile(shell, file))
                {
                    log.Log(string.Format("Success: {0}", file), Level.Info);
                }
                else
                {
                    log.LogError(string.Format("Failure: {0}", file));
                    hadIssues = true;
                }
            }

            if (hadIssues)
                return DiagnosticOverallResult.Fail;
            return DiagnosticOverallResult.Pass;
        }

        private static bool ValidateXmlFile(SshShell shell, string file)
        {
            try
            {
                // Each single quote becomes '\'' so the name stays one single-quoted shell word.
                // For example, a'b is sent as cat 'a'\''b'.
                var content = SshManager.SendCommand(shell, String.Format("cat '{0}'", file.Replace("'", "'\\''")));
                // A null XmlResolver keeps external resources from being fetched during loading.
                // An empty file returns false, because LoadXml throws XmlException when the root
                // element is missing. Other exception types are not caught here.
                var doc = new XmlDocument() {XmlResolver = null};
                doc.LoadXml(content);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        protected virtual string[] GetConfigFiles(SshShell shell)
        {
            return GetConfigFiles(shell, "Config.xml");
        }
        
        protected virtual string[] GetConfigFiles(SshShell shell, string pattern)
        {
            // The mixed-case directory is tried first; if find reports it missing (newer finds
            // quote the path), the lowercase one is tried instead.
            var output = SshManager.SendCommand(shell, "find /usr/local/Dranetia -name '" + pattern + "' -type f -print");
            // If both directories are missing, output becomes empty and no files are returned.
            if(output.Replace("'", "").Contains("/usr/local/Dranetia: No such file or directory")) {
                output = SshManager.SendCommand(shell, "find /usr/local/dranetia -name '" + pattern + "' -type f -print");
                if (output.Replace("'", "").Contains("/usr/local/dranetia: No such file or directory"))
                    output = "";
            }

            // No output means no files.
            var files = output.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return files;
        }
}
}
