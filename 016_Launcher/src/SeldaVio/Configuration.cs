/*
 * Holds fixed folder paths for the utilities' data and scans install folders to list every
 * versioned install, newest first. Read-only Public and Private folders sit beside the running
 * executable, while writable ones live under the user's local application data.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SeldaVio
{
    public sealed partial class Configuration
    {
        public static readonly string UtilitiesAppData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "QuaviZa");
        public static readonly string UtilitiesApplication = Path.Combine(UtilitiesAppData, "Application");
        public static readonly string UtilitiesUserProfile = Path.Combine(UtilitiesAppData, "UserProfile");

        public static readonly string ReadOnlyPublicPath = Path.Combine(Application.StartupPath, "Public");
        public static readonly string ReadOnlyPrivatePath = Path.Combine(Application.StartupPath, "Private");
        public static readonly string PublicPath = Path.Combine(UtilitiesUserProfile, "Public");
        public static readonly string PrivatePath = Path.Combine(UtilitiesUserProfile, "Private");
        public static readonly string DeviceCachePath = Path.Combine(PrivatePath, "DeviceCache");

        public static readonly string ConfigPath = Path.Combine(PrivatePath, "Config.xml");

        /// <summary>
        /// Pairs an install directory with the version parsed from its folder name; both are set
        /// only in the constructor.
        /// </summary>
        public class UtilitiesInstall
        {
            public UtilitiesInstall(string directory, System.Version version)
            {
                Directory = directory;
                Version = version;
            }

            public string Directory { get; private set; }
            public System.Version Version { get; private set; }
        }

        public static IEnumerable<UtilitiesInstall> FindAllUtilities(bool includeSharedInstall = true)
        {
            var versionRegex = new Regex(@"^\d+\.\d+\.\d+(\.\d+)?$");
            // Starts empty so either location can be appended; if neither folder exists, the
            // result is empty.
            IEnumerable<DirectoryInfo> versionDirs = new DirectoryInfo[] { };

            if (Directory.Exists(UtilitiesApplication))
                versionDirs = versionDirs.Concat(new DirectoryInfo(UtilitiesApplication).GetDirectories());
            // The relative Application folder is resolved against the current working directory,
            // not the executable's folder.
            if (includeSharedInstall && Directory.Exists("Application"))
                versionDirs = versionDirs.Concat(new DirectoryInfo("Application").GetDirectories());

            return versionDirs
                .Where(version => versionRegex.IsMatch(version.Name))
                .Select(version => new { version = version, install = new UtilitiesInstall(version.FullName, new System.Version(version.Name)) })
                .OrderByDescending(e => e.install.Version)                
                .Select(e => e.install);
        }
    }
}
