using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using QuaviZa.Diagnostics.Services;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{

    /// <summary>
    /// Base diagnostic that only applies if the device <see cref="NsmActions.IsNsm">is an NSM</see>
    /// </summary>
    public abstract class NsmDiagnostic : SshDiagnosticBase
    {
        public NsmDiagnostic(ISshManager sshManager)
            : base(sshManager)
        {
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            // Replaces the base applicability check entirely; only the NSM test decides.
            return NsmActions.IsNsm(device);
        }
    }
}
