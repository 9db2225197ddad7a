/*
 * Keeps three TTL settings, each defaulting to 10, in an XML file under the private configuration
 * path, and reports whether the license includes the ManageAssociations feature. LoadSettings and
 * SaveSettings share one lock per instance around file access. Both log any exception and then
 * rethrow it, and both close their reader or writer in finally. Loaded values go through the
 * property setters, so they pass the same check as values set by callers.
 */
using System;
using System.IO;
using System.Xml;
using Renvetec.Core;
using SeldaVio;

namespace QuaviZa.Layer3
{
    /// <summary>
    /// Layer3 utility settings.
    /// </summary>
    public class Settings : ISettings
    {
        /// <summary>
        /// Computed once when the type is first used.
        /// </summary>
        public static readonly string SettingsPath = Path.Combine(Configuration.PrivatePath, "Layer3.Settings.xml");

        private readonly UtilitiesBase.ILicensing _licensing;
        /// <summary>
        /// Only serialises calls made through this instance; another Settings object has its own
        /// lock.
        /// </summary>
        private readonly object _fileLock = new object();
        /// <summary>
        /// These defaults remain when the file or an element is absent.
        /// </summary>
        private int _smTtl = 10;
        private int _upnpTtl = 10;
        private int _videoTtl = 10;

        public Settings(UtilitiesBase.ILicensing licensing)
        {
            _licensing = licensing;
        }

        public void LoadSettings()
        {
            XmlTextReader reader = null;
            try
            {
                lock (_fileLock)
                {
                    string settingsFile = SettingsPath;
                    // A missing file is not an error: the current values stay and finally sees a
                    // null reader.
                    if (!File.Exists(settingsFile))
                        return;

                    reader = new XmlTextReader(File.OpenRead(settingsFile));
                    // DTDs are ignored and no resolver is set, so the reader does not fetch
                    // external resources.
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    reader.XmlResolver = null;
                    while (reader.Read())
                    {
                        // Every node is matched by local name and unknown names are skipped. If
                        // int.Parse throws partway through, the values read before it have already
                        // been applied.
                        switch (reader.LocalName)
                        {
                            case "SmTtl": SMTtl = int.Parse(reader.ReadString()); break;
                            case "UPnPTtl": UPnPTtl = int.Parse(reader.ReadString()); break;
                            case "VideoTtl": VideoTtl = int.Parse(reader.ReadString()); break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteEntry(ex);
                // Rethrown so the caller still sees the failure after it is logged.
                throw;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        public void SaveSettings()
        {
            XmlTextWriter writer = null;
            try
            {
                lock (_fileLock)
                {
                    // Given a path, the writer creates the file or overwrites an existing one.
                    writer = new XmlTextWriter(SettingsPath, System.Text.Encoding.UTF8);
                    writer.Formatting = Formatting.Indented;
                    // LoadSettings never checks this root name, only the child element names.
                    writer.WriteStartElement("Settings");
                    writer.WriteElementString("SmTtl", SMTtl.ToString());
                    writer.WriteElementString("UPnPTtl", UPnPTtl.ToString());
                    writer.WriteElementString("VideoTtl", VideoTtl.ToString());
                    writer.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteEntry(ex);
                throw;
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        public int SMTtl
        {
            get { return _smTtl; }
            set
            {
                // A value of 0 is checked against the bound 0 before the field is changed.
                ArgHelper.AssertGreaterThan(value, "SMTtl", 0);
                _smTtl = value;
            }
        }

        public int UPnPTtl
        {
            get { return _upnpTtl; }
            set
            {
                ArgHelper.AssertGreaterThan(value, "UPnPTtl", 0);
                _upnpTtl = value;
            }
        }

        public int VideoTtl
        {
            get { return _videoTtl; }
            set
            {
                ArgHelper.AssertGreaterThan(value, "VideoTtl", 0);
                _videoTtl = value;
            }
        }

        public bool IsLicensed
        {
            // Read from the license on each access, not cached.
            get { return _licensing.License.HasFeature(LicenseFeature.ManageAssociations); }
        }
    }
}
