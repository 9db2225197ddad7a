/*
 * A diagnostic that compares the device's online flag with the state string the SM attributes hold
 * for it. It passes when an online device pairs with on or an offline device pairs with off, and
 * fails otherwise.
 */
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class SmStateMatchesOnlineState : DiagnosticBase
    {
        private readonly ISmAttributes _smAttributes;

        public SmStateMatchesOnlineState(ISmAttributes smAttributes)
        {
            _smAttributes = smAttributes;
        }

        public override string Description
        {
            get { return "Ensures that the SM is reporting the same state as the device."; }
        }

        protected override DiagnosticOverallResult RunInternal(RenvetecDevice device, ILogger logger)
        {
            // A null device fails at once, before any attribute lookup or logging.
            if (device == null) return DiagnosticOverallResult.Fail;
            _smAttributes.GetSmAttribute(device, SmDeviceStateAccessor.DefaultAttribute);
            // If the fallback is used, the name of unknown matches neither on nor off, so the
            // result is Fail.
            var smState = _smAttributes.GetAttributeStringOrDefault(SmDeviceStateAccessor.DefaultAttribute, device.UDN, DeviceState.unknown.ToString());
            
            logger.Log(string.Format("SM State: {0}", smState), Level.Info);
            logger.Log(string.Format("Online: {0}", device.IsOnline), Level.Info);
            logger.Log(string.Format("Synched: {0}", device.IsSynced), Level.Info);

            // For example, an online device whose SM state reads off falls past both checks to
            // Fail.
            if (device.IsOnline && smState == DeviceState.on.ToString())
                return DiagnosticOverallResult.Pass;

            if (!device.IsOnline && smState == DeviceState.off.ToString())
                return DiagnosticOverallResult.Pass;

            // The blank error line separates the hint from the state values logged above.
            logger.LogError("");
            logger.LogError("Either the system manager was not found or you may need to reset sync/ security to resolve the issue.");
            return DiagnosticOverallResult.Fail;
        }
    }
}
