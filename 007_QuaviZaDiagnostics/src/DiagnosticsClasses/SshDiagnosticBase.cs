using QuaviZa.Diagnostics.Services;
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;
using Tamir.SharpSsh;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    /// <summary>
    /// A diagnostic run through a root shell on the device. Derived checks call
    /// base.RunInternal(shell, ...) first and go on only while it passes.
    /// </summary>
    public abstract class SshDiagnosticBase : DiagnosticBase
    {
        private readonly ISshManager _sshManager;

        protected SshDiagnosticBase(ISshManager sshManager)
        {
            _sshManager = sshManager;
        }

        protected override DiagnosticOverallResult RunInternal(RenvetecDevice device, ILogger logger)
        {
            // One shell per run: a device takes only so many channels on one connection, and the
            // checks of a device run at the same time.
            using (var shell = _sshManager.CreateShell(device))
            {
                return RunInternal(shell, device, logger);
            }
        }

        /// <summary>
        /// Pass when the shell is connected and is an operating system shell; Indeterminate
        /// otherwise, as nothing could be checked.
        /// </summary>
        protected virtual DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger logger)
        {
            if (shell == null || !shell.Connected)
            {
                logger.LogError(string.Format("Could not open an SSH shell on {0}.", device.IPAddress));
                return DiagnosticOverallResult.Indeterminate;
            }

            // A device console that is not a POSIX shell answers neither uname nor "echo $?".
            if (SSH.GetReturnCode(shell, "uname -s") != 0)
            {
                logger.LogError("The SSH shell of the device is not an operating system shell.");
                return DiagnosticOverallResult.Indeterminate;
            }

            return DiagnosticOverallResult.Pass;
        }
    }
}
