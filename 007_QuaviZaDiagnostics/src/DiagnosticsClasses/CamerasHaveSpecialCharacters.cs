/*
 * Warns about cameras whose friendly names contain characters that have meaning in markup.
 * RunInternal takes each Camera subdevice under the device, resolves its friendly name through the
 * injected ISmRegistrationInfo, filters the names with HasSpecialCharacters and logs each match.
 * The result is Warn if any name matched and Pass otherwise, never Fail.
 */
using System.Collections.Generic;
using SeldaVio.Renvetec;
using Renvetec.Core;
using Renvetec.UPnP;
using System.Linq;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    public class CamerasHaveSpecialCharacters : DiagnosticBase
    {
        private readonly ISmRegistrationInfo _regInfo;

        public CamerasHaveSpecialCharacters(ISmRegistrationInfo regInfo)
        {
            _regInfo = regInfo;
        }

        public override string Description
        {
            get { return "Gives a warning when a camera uses a special character."; }
        }

        public override bool IsApplicable(RenvetecDevice device)
        {
            if (!base.IsApplicable(device)) return false;

            if (device == null || device.Device == null) return false;
            return Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:Camera:1") != null;
        }

        protected override DiagnosticOverallResult RunInternal(RenvetecDevice device, ILogger logger)
        {
            var cameras = Common.GetDevices(device.Device, "urn:schemas-dranetia-com:device:Camera:1");
            int count = 0;

            // Names are resolved lazily during enumeration with an empty string as the fallback;
            // an empty name contains none of the characters and passes.
            foreach( var camera in FriendlyNames(cameras).Where(HasSpecialCharacters))
            {
                logger.LogWarn(string.Format("Camera '{0}' has special characters.",camera));
                count++;
            }

            // An info message is logged in both cases, with advice only when count is above zero.
            string message = count > 0
                ? "Your NSM may not add this camera to your system. If you see a problem with your camera appearing in the NSM you may want to change the name to not include special characters. Or Update your NSM to the latest version."
                : "No errors were found.";
            logger.Log(message, Level.Info);

            return count > 0 ? DiagnosticOverallResult.Warn : DiagnosticOverallResult.Pass;
        }

        private IEnumerable<string> FriendlyNames( IEnumerable<IDevice> cameras )
        {
            return cameras.Select( x => _regInfo.GetFriendlyName( x, "" ) );
        }

        /// <summary>
        /// Plain substring search over &amp;, &lt;, &gt;, ' and ", so "Lobby &amp; Exit" matches on
        /// "&amp;" while "Lobby-Exit" does not.
        /// </summary>
        private static bool HasSpecialCharacters( string name )
        {
            string[] specialCharacters = new[] { "&", "<", ">", "'", "\"" };
            return specialCharacters.Any( character => name.IndexOf( character ) >= 0 );
        }
    }
}
