/*
 * Checks that an NSM has learned the System Manager's address and that its configuration sequence
 * number matches the System Manager's. The device overload runs the sequence check, which reads
 * NSM webconfig attributes through the NSM endpoint and queries the System Manager for its number.
 * It then calls the base run, but only the sequence check decides the returned result. The shell
 * overload logs multicast group memberships and the routing table and reports a missing default
 * gateway.
 */
using System;
using System.Net;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using Renvetec.Core;
using QuaviZa.Diagnostics.Services;
using Tamir.SharpSsh;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    /// <summary>
    /// Diagnostic for checking that an NSM has comunicated with the <see cref="SeldaVio.SystemManager"/>.
    /// </summary>
    public class NsmHasCommunicationWithSM : NsmDiagnostic
    {
        public NsmHasCommunicationWithSM(ISshManager sshManager)
            : base(sshManager)
        {

        }

        public override string Description
        {
            get { return "Nsm has communicated with the SM and is in sync with it."; }
        }

        protected override DiagnosticOverallResult RunInternal(RenvetecDevice device, ILogger logger)
        {
            var result = SequenceNumberCheck(device, logger);
            // The value returned here is not used; the sequence check's result is returned
            // instead.
            base.RunInternal(device, logger);
            return result;
        }



        private static DiagnosticOverallResult SequenceNumberCheck(RenvetecDevice device, ILogger logger)
        {
            var nsmEP = device.GetNsmEndPoint();

            IPAddress ip;
            var attribute = NsmActions.GetAttribute(nsmEP, "webconfig", "sm_address");

            // An empty or unparsable sm_address means the NSM has no System Manager IP, so the
            // sequence numbers are never compared.
            if (string.IsNullOrEmpty(attribute) || !IPAddress.TryParse(attribute, out ip))
            {
                logger.LogFatal("The NSM has not received the IP of the System Manager. Please verify that the System Manager is sending out Locator traffic on port 2901.");
                return DiagnosticOverallResult.Fail;
            }

            var nsmSequenceNumber = GetNsmSequenceNumber(nsmEP);
            var smSequenceNumber = GetSmSequenceNumber();

            if (nsmSequenceNumber == smSequenceNumber)
            {
                logger.Log("The NSM and SM sequence numbers are in sync.", Level.Debug);
                return DiagnosticOverallResult.Pass;
            }

            if (nsmSequenceNumber < smSequenceNumber)
            {
                var message = string.Format("The NSM sequence number({0}) is behind the SM Sequence number({1}). Please rerun this diagnostic. If you receive this error there may be a communication issue.", nsmSequenceNumber, smSequenceNumber);
                // The gap decides the severity. NSM 10 and SM 17 differ by 7, which is above 5, so
                // the level is Fatal; NSM 10 and SM 14 differ by 4, so it is Error.
                var level = smSequenceNumber - nsmSequenceNumber > 5 ? Level.Fatal : Level.Error;

                logger.Log(message, level);
                return DiagnosticOverallResult.Fail;
            }
            logger.LogError(string.Format("The NSM sequence number({0}) is AHEAD of the SM Sequence number({1}). Not sure what this means", nsmSequenceNumber, smSequenceNumber));
            return DiagnosticOverallResult.Fail;
        }

        private static int GetNsmSequenceNumber(IPEndPoint nsmEP)
        {
            // A missing attribute is read as 0, so that NSM compares as behind any positive SM
            // number; a non-numeric value makes int.Parse throw.
            return int.Parse(NsmActions.GetAttribute(nsmEP, "webconfig", "sequence") ?? "0");
        }

        private static int GetSmSequenceNumber()
        {
            // Only the SequenceNumber of the query response is used; the devices it lists are
            // ignored.
            return SystemManager.SmGetDevices(DeviceQuery.CreateUDNSearch("no-results")).SequenceNumber;
        }

        protected override DiagnosticOverallResult RunInternal(SshShell shell, RenvetecDevice device, ILogger log)
        {
            // Check to make sure this is an OS shell.
            var res = base.RunInternal(shell, device, log);
            if (res != DiagnosticOverallResult.Pass)
                return res;

            ShowCommand(shell, log, "netstat -g");
            var route = ShowCommand(shell, log, "route");
            // Only a route output containing the word default counts as having a gateway; its
            // absence is logged as fatal.
            if (!route.Contains("default"))
                log.LogFatal("No default gateway found");

            return DiagnosticOverallResult.Fail;
        }
        /// <summary>
        /// Sends the command, logs it, and returns the output.
        /// </summary>
        /// <returns>The output generated</returns>
        private string ShowCommand(SshShell shell, ILogger logger, string command)
        {
            logger.Log(string.Format("{0}:", command), Level.Debug);
            var str = SSH.SendCommand(shell, command);

            logger.Log(str, Level.Debug);
            return str;
        }
    }
}
