/*
 * Works out once, on first use, whether the running application holds a usable license. Reading
 * License calls Initialize, which loads the license file using the entry assembly's Guid
 * attribute, retries with a trial key, and caches the result. IsLicensed only tests that cache for
 * null. An expired license is logged instead of thrown, so the cached license stays null.
 */
using SeldaVio;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using Renvetec.Core;

namespace UtilitiesBase
{
    internal class Licensing : ILicensing
    {
        private License _license;
        private bool _initialized;

        public bool IsLicensed { get { return (License != null); } }

        public License License
        {
            get
            {
                this.Initialize();
                return _license;
            }
        }

        private void Initialize()
        {
            lock (this)
            {
                if (_initialized) return;
                // The flag is set before loading, so a failed or throwing load is never retried
                // and later reads return the cached value.
                _initialized = true;
                try
                {
                    _license = CheckLocalLicense();
                }
                catch (LicenseException ex)
                {
                    // Expiry ends up here: the error is logged, _license stays null and IsLicensed
                    // reports false.
                    ErrorLog.WriteEntry(ex);
                }
            }
        }

        private static License CheckLocalLicense()
        {
            if (!File.Exists(AppConfig.LicenseFile))
                return null;
            // A normal load is tried first, then a load with the trial key; null from both means
            // there is no usable license.
            var license = License.Load(GetAssemblyGuid(), AppConfig.LicenseFile)
                ?? License.Load(License.GetTrialKey(), GetAssemblyGuid(), AppConfig.LicenseFile);
            if (license == null)
                return null;
            if (license.IsExpired)
                throw new LicenseException("Your license has expired.");
            return license;
        }

        private static string GetAssemblyGuid()
        {
            object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(GuidAttribute), false);
            // The entry assembly must carry a GuidAttribute, because the first element is read
            // without a length check.
            return ((GuidAttribute)attributes[0]).Value;
        }
    }
}
