/*
 * Builds a one-page camera report with one row per camera device pair in the device list. Rows are
 * built in parallel: each takes the friendly name, camera number and recorder association from the
 * injected attribute source, the model, serial, address and capabilities from the device, and the
 * first two stream profiles from a live query of the camera. Rows are then added one at a time to
 * a collection keyed on the "UDN" column. The header uses the same column keys as the rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvetec.Core;
using Renvetec.Reporting;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase.Reporting;

namespace QuaviZa
{
    [UsedImplicitly]
    class CameraReport : ReportBase
    {
        /// <summary>
        /// Supplies friendly names, the "CameraNumber" attribute and the NVR association for each
        /// camera; it is read from several PLINQ worker threads at once during Generate.
        /// </summary>
        private readonly ISmAttributes _smAttributes;

        public CameraReport(ISmAttributes smAttributes)
        {
            _smAttributes = smAttributes;
        }

        /// <summary>
        /// The query is lazy, so rows are built only as the foreach pulls them; any exception
        /// thrown while building a row is raised from the enumeration itself and is not caught by
        /// the handlers below.
        /// </summary>
        public override Report Generate(IDeviceList list)
        {
            var rows = new ReportPageRowCollection("UDN");
            // PLINQ without AsOrdered does not keep source order, so rows arrive in whatever order
            // the workers finish; at most ten devices are queried at the same time.
            var cameraInfos = from dp in GetCameras(list).AsParallel().WithDegreeOfParallelism(10)
                              select DevicePairToCameraInfo(dp);

            foreach (var row in cameraInfos)
            {
                try
                {
                    rows.Add(row); // Add is done serially
                }
                catch (KeyNotFoundException e)
                {
                    // A KeyNotFoundException from Add is logged under event id 1275 and rethrown,
                    // which ends the whole report.
                    ErrorLog.WriteEntry(e.GetFormattedException("An error occurred while adding a camera to the report: " + row, null), EventLogEntryType.Error, 1275);
                    throw; // shouldn't happen
                }
                catch (ArgumentException e)
                {
                    // An ArgumentException from Add is logged under event id 3000 and only that
                    // row is dropped; the report carries on with the remaining cameras.
                    ErrorLog.WriteEntry(e.GetFormattedException("An error occurred while adding a camera to the report: " + row, null), EventLogEntryType.Error, 3000);
                }
            }

            // The page is keyed on "UDN" like the row collection, and its header keys must match
            // the row column keys so that cells line up.
            var page = new ReportPage("UDN") { Title = Name, Header = GetCameraInfoHeader(), Rows = rows };
            var report = new Report { Name = "Camera Report", Pages = new ReportPageCollection { page } };

            return report;
        }

        static IEnumerable<DevicePair> GetCameras(SeldaVio.IDeviceList list)
        {
            // Only device pairs of this device type are returned, so the report covers cameras
            // alone.
            return list.GetDevicePairs("urn:schemas-dranetia-com:device:Camera:1"); 
        }

        /// <summary>
        /// Returns the eight base columns plus whatever UpdateCameraConfig adds; IPAddress comes
        /// from the paired Renvetec device, not from the camera device.
        /// </summary>
        ReportPageRow DevicePairToCameraInfo(DevicePair dp)
        {
            var device = dp.Device;
            var friendlyName = _smAttributes.GetFriendlyName(device);
            var cameraNumber = GetCameraNumber(device);

            var row = new ReportPageRow{Columns = new ReportPageCellCollection
                {
                    {"Name", friendlyName},
                    {"Model", device.ModelName},
                    {"Number", cameraNumber.ToString()},
                    {"Serial", device.SerialNumber},
                    {"IP Address", dp.RenvetecDevice.IPAddress.ToString()},
                    {"PTZ", device.IsPtzDevice() ? "Yes" : "No"},
                    {"Audio", device.IsAudioDevice() ? "Yes" : "No"},
                    {"UDN", device.UDN}
                }};

            return UpdateCameraConfig(device, row);
        }

        int GetCameraNumber(IDevice device)
        {
            // A camera with no CameraNumber attribute is looked up with the default "0", so it
            // shows as number 0.
            var cameraNumber = _smAttributes.GetAttributeStringOrDefault("CameraNumber", device.UDN, "0");
            return Utilities.TryParse(cameraNumber, 0);
        }

        /// <summary>
        /// Profile 0 fills the "#1" columns and profile 1 fills the "#2" columns. Blank strings are
        /// written when a value cannot be read, so the header columns still have cells.
        /// </summary>
        ReportPageRow UpdateCameraConfig(IDevice camera, ReportPageRow cameraInfo)
        {
            var format = string.Empty;
            var framerate = string.Empty;
            var bitrate = string.Empty;
            var resolution = string.Empty;
            var format2 = string.Empty;
            var framerate2 = string.Empty;
            var bitrate2 = string.Empty;
            var resolution2 = string.Empty;
            // A camera with no NVR association gets an empty "Recorder UDN" cell instead of null.
            var recorder = _smAttributes.GetNvrAssociation(camera) ?? string.Empty;

            try
            {
                var query = camera.Query();
                // When the query returns no profiles, the row is returned without any of the nine
                // columns below, including Recorder UDN.
                if (query.Count < 1) return cameraInfo;

                var liveProfile = query[0];
                format = liveProfile.VideoQuality.Format;
                framerate = liveProfile.VideoQuality.Framerate.ToString();
                bitrate = liveProfile.VideoQuality.Bitrate.ToString();
                resolution = GetResolution(liveProfile);

                if (query.Count > 1)
                {
                    var recordProfile = query[1];
                    // The second profile is used only when its format is non-empty; otherwise all
                    // four "#2" columns stay blank.
                    if (!string.IsNullOrEmpty(recordProfile.VideoQuality.Format))
                    {
                        format2 = recordProfile.VideoQuality.Format;
                        framerate2 = recordProfile.VideoQuality.Framerate.ToString();
                        bitrate2 = recordProfile.VideoQuality.Bitrate.ToString();
                        resolution2 = GetResolution(recordProfile);
                    }
                }
            }
            catch (SoapException e)
            {
                // A SOAP failure is only traced, and any fields read before the failure are kept,
                // so the row may be partly filled.
                Trace.WriteLine(e);
            }

            cameraInfo.Columns.Add("Format", format);
            cameraInfo.Columns.Add("Framerate", framerate);
            cameraInfo.Columns.Add("Bitrate", bitrate);
            cameraInfo.Columns.Add("Resolution", resolution);
            cameraInfo.Columns.Add("Format2", format2);
            cameraInfo.Columns.Add("Framerate2", framerate2);
            cameraInfo.Columns.Add("Bitrate2", bitrate2);
            cameraInfo.Columns.Add("Resolution2", resolution2);
            cameraInfo.Columns.Add("Recorder UDN", recorder);

            return cameraInfo;
        }

        /// <summary>
        /// Tries three sources in order. Example: an empty Compatibility.Resolution with
        /// Compatibility width 1920 and height 1080 gives "1920x1080". If either compatibility
        /// dimension is 0, the custom width and height are tried next, and both must be non-zero.
        /// </summary>
        private static string GetResolution(StreamParameters streamParams)
        {
            // First, use the defined compatibilty resolution if possible
            var result = streamParams.Compatibility.Resolution;
            if (!string.IsNullOrEmpty(result)) return result;

            // Second, use the integer widths defined in the compatibility section
            if ((streamParams.Compatibility.Width != 0) && (streamParams.Compatibility.Height != 0))
            {
                return string.Format("{0}x{1}", streamParams.Compatibility.Width, streamParams.Compatibility.Height);
            }

            // Third, use the integer widths defined in the custom resolution section
            if ((streamParams.VideoQuality.CustomResWidth != 0) && (streamParams.VideoQuality.CustomResHeight != 0))
            {
                return string.Format("{0}x{1}", streamParams.VideoQuality.CustomResWidth, streamParams.VideoQuality.CustomResHeight);
            }

            // Give up
            return string.Empty;
        }

        /// <summary>
        /// Keys are the row column keys and values are the displayed titles, so for example
        /// "Serial" is shown as "Serial #".
        /// </summary>
        static ReportPageHeader GetCameraInfoHeader()
        {
            return new ReportPageHeader
                {

                    Columns = new ReportPageCellCollection
                        {
                            {"Name", "Name"},
                            {"Model", "Model"},
                            {"Number", "Number"},
                            {"Serial", "Serial #"},
                            {"IP Address", "IP Address"},
                            {"PTZ", "PTZ"},
                            {"Audio", "Audio"},
                            {"UDN", "UDN"},
                            {"Format", "Format #1"},
                            {"Framerate", "Framerate #1"},
                            {"Bitrate", "Bitrate #1"},
                            {"Resolution", "Resolution #1"},
                            {"Format2", "Format #2"},
                            {"Framerate2", "Framerate #2"},
                            {"Bitrate2", "Bitrate #2"},
                            {"Resolution2", "Resolution #2"},
                            {"Recorder UDN", "Recorder UDN"}
                        }
                };
        }
    }
}
