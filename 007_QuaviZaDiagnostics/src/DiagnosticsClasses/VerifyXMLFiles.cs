/*
 * Extends ValidateConfig to check every *.xml file under the same directories, and applies only
 * when the authorization reports an internal version.
 */
using SeldaVio.Renvetec;
using Renvetec.Core.Interfaces.Diagnostics.Services;
using Renvetec.UPnP;
using Renvetec.Core;
using QuaviZa.Diagnostics.Services;
using Tamir.SharpSsh;
using UtilitiesBase;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class VerifyXMLFiles : ValidateConfig
    {
        private readonly IAuthorization _authorization;

        public VerifyXMLFiles(IAuthorization authorization, ISshManager sshManager) : base(sshManager)
        {
            _authorization = authorization;
        }

        public override string Description
        {
            get { return ("Verify that all xml files are valid."); }
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            return _authorization.InternalVersion && base.IsApplicable(device);
        }

        /// <summary>
        /// Ignores the pattern passed in. Because the base single-argument overload calls this one,
        /// "Config.xml" becomes "*.xml", which sits single-quoted inside find's -name so the shell
        /// does not expand it.
        /// </summary>
        protected override string[] GetConfigFiles(SshShell shell, string pattern)
        {
            return base.GetConfigFiles(shell, "*.xml");
        }
    }
}
