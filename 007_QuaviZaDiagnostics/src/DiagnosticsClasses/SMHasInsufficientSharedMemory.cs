/*
 * On SM5200 devices only, reads kernel.shmmax over SSH and fails when it is below 8,000,000,000.
 * The value is logged as information on a pass, and as an error with guidance on a failure.
 */
using Renvetec.Core;
using Renvetec.Core.Interfaces.Diagnostics.Services;
using QuaviZa.Diagnostics.Services;
using SeldaVio.Renvetec;
using Tamir.SharpSsh;
using System;
using SeldaVio;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    class SMHasInsufficientSharedMemory : SshDiagnosticBase
    {
        /// <summary>
        /// A positive long constant, so it converts implicitly to UInt64 for the comparison with
        /// the parsed value.
        /// </summary>
        private const Int64 MinimumSharedMemory = 8000000000;

        public SMHasInsufficientSharedMemory(ISshManager sshManager) : base(sshManager)
        {
        }

        public override string Description
        {
            get { return "Checks SM5200 to verify that kernel.shmmax has the correct value."; }
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            var overallResult = base.RunInternal(shell, device, log);
            if (overallResult != DiagnosticOverallResult.Pass)
                return overallResult;

            var currShmMax = GetShmmax(shell);

            var message = String.Format("kernel.shmmax: {0}.",
                                             currShmMax);

            // For example, 17179869184 passes and 4294967295 fails.
            if (currShmMax >= MinimumSharedMemory)
            {
                log.Log(message, Level.Info);
                return DiagnosticOverallResult.Pass;
            }

            log.LogError(message);
            log.LogError("kernel.shmmax value is too small.");
            log.LogError("Please contact Renvetec support and reference LL#15464.");
            return DiagnosticOverallResult.Fail;
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            // Decided by the model string alone, with no check of device type.
            return device.Model == "SM5200";
        }

        /// <summary>
        /// Reads the value from the third space-separated field of "kernel.shmmax = N". The kernel
        /// gives it unsigned (newer kernels default to more than Int64 holds); UInt64.Parse throws
        /// if the output is anything other than a number.
        /// </summary>
        private static UInt64 GetShmmax(SshShell shell)
        {
            // A parse failure is not caught here or in RunInternal, so it propagates out of the
            // diagnostic.
            return UInt64.Parse(SSH.SendCommand(shell, "sysctl -e kernel.shmmax | cut -f3 -d' '"));
        }
    }
}
