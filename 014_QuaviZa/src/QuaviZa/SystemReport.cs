/*
 * Builds a multi-page report of every Renvetec device in the device list. The first page holds the
 * search settings and overall totals. It is followed by one page per device model, each with a row
 * per device whose SM registration and sync state come from the injected registration info.
 * Devices are read once into an array, and that array feeds both the totals page and the grouping
 * by model.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Renvetec.Core;
using Renvetec.Reporting;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase;
using UtilitiesBase.Reporting;

namespace QuaviZa
{
    /// <summary>
    /// Class for generating a report of all known network devices, grouped by model
    /// </summary>
    class SystemReport : ReportBase
    {
        /// <summary>
        /// Supplies the search TTL and timeout that are shown on the settings page.
        /// </summary>
        readonly ISettings _settings;
        /// <summary>
        /// Supplies the friendly name and the SM state, registration and sync flags for each device
        /// row.
        /// </summary>
        private readonly ISmRegistrationInfo _registrationInfo;

        public SystemReport(ISettings settings, ISmRegistrationInfo registrationInfo)
        {
            _settings = settings;
            _registrationInfo = registrationInfo;
        }

        /// <summary>
        /// Generate a report containing a list of all known devices
        /// </summary>
        /// <param name="list">device list to scan for devices</param>
        /// <returns>the completed report</returns>
        public override Report Generate(IDeviceList list)
        {
            var report = new Report {Name = Name};

            // ToArray reads the device list once; the totals page and the GroupBy below then work
            // on the same snapshot rather than enumerating the list twice.
            var devices = list.GetRenvetecDevices().ToArray();
            report.Pages.Add(GetSettingsAndTitlePage(devices));

            // GroupBy keeps the order in which each model first appears, so model pages follow the
            // order of the device list.
            foreach (var group in devices.GroupBy(d => d.Model))
            {
                report.Pages.Add(GetModelGroupReportPage(group.Key, group.ToArray()));
            }

            return report; // report completed
        }

        ReportPage GetModelGroupReportPage(string model, RenvetecDevice[] devices)
        {
            var rows = new ReportPageRowCollection("UDN");
            foreach (var row in GetDeviceRows(devices))
            {
                try
                {
                    // even though we may be using the UDN for the key
                    // it is possible that the attribute has been missing in a device
                    // which will cause a problem with adding because blank keys are
                    // not allowed, and duplicate keys are not allowed.
                    rows.Add(row);
                }
                catch (ArgumentException e)
                {
                    // The failing row is logged under event id 3000 and dropped, and the page is
                    // still produced with the other devices.
                    ErrorLog.WriteEntry(
                        e.GetFormattedException("Error while adding row with UDN of: " + row, null), 
                        EventLogEntryType.Error,
                        3000);
                }
            }

            // The first header cell carries the group totals; for example, five devices of which
            // three are SmVerified give "Friendly Name (Device Count 5, SM Count 3)". The last
            // column has an empty key and title and holds each device's DIACAP compliance flag.
            var page = new ReportPage("UDN")
            {
                Title = model,
                Header = new ReportPageHeader 
                { 
                    Columns = new ReportPageCellCollection
                    {
                        {"Friendly Name", string.Format("Friendly Name (Device Count {0:N0}, SM Count {1:N0})", 
                            devices.Length, devices.Count(ed => ed.SmVerified))},
                        {"IP Address", "IP Address"},
                        {"MAC Address", "MAC Address"},
                        {"Version", "Version"},
                        {"Serial #", "Serial #"},
                        {"SM State", "SM State"},
                        {"SM Registered", "SM Registered"},
                        {"SM Synced", "SM Synced"},
                        {"UDN", "UDN"},
                        {"", ""},
                    }
                },
                Rows = rows
            };

            return page;
        }

        System.Collections.Generic.IEnumerable<ReportPageRow> GetDeviceRows(System.Collections.Generic.IEnumerable<RenvetecDevice> devices)
        {
            // ToArray forces the parallel query to finish before rows are returned, so all
            // registration-info calls run concurrently here. The array's order is unspecified. The
            // serial cell is blank when the device has no underlying Device.
            return devices.AsParallel().Select(
                device => new ReportPageRow
                    {
                        Columns = new ReportPageCellCollection
                        {
                            {"Friendly Name", _registrationInfo.GetFriendlyName(device)},
                            {"IP Address", device.IPAddress.ToString()},
                            {"MAC Address", device.Mac},
                            {"Version", device.Version},
                            {"Serial #", device.Device != null ? device.Device.SerialNumber : string.Empty},
                            {"SM State", _registrationInfo.GetDeviceState(device).ToString()},
                            {"SM Registered", _registrationInfo.IsSmRegistered(device).ToString()},
                            {"SM Synced", _registrationInfo.IsSmSynced(device).ToString()},
                            {"UDN", device.UDN},
                            {"", device.IsDiacapCompliant().ToString()}
                        }
                    }).ToArray();
        }

        /// <summary>
        /// Holds a single row keyed on "Device Count", which contains the search settings and the
        /// totals across all devices.
        /// </summary>
        private ReportPage GetSettingsAndTitlePage(RenvetecDevice[] devices)
        {
            // special page handling for report setup information
            var settingsPage = new ReportPage("Device Count")
            {
                Title = "Settings and Totals",
                Header = new ReportPageHeader
                {
                    Columns = new ReportPageCellCollection
                    {
                        {"Search Ttl", "Search Ttl"},
                        {"Search Timeout", "Search Timeout"},
                        {"Device Count", "Device Count"},
                        {"SM Count", "SM Count"},
                    }
                }
            };

            // add settings information
            settingsPage.Rows = new ReportPageRowCollection("Device Count")
                {
                    new ReportPageRow
                    {
                        // The SM Count here counts SmVerified devices across all models, while
                        // each model page counts only its own group.
                        Columns = new ReportPageCellCollection
                        {
                            {"Search Ttl", _settings.SearchTtl.ToString()},
                            {"Search Timeout", _settings.SearchTimeout.ToString()},
                            {"Device Count", devices.Length.ToString()},
                            {"SM Count", devices.Count(d => d.SmVerified).ToString()},
                        }
                    }
                };

            return settingsPage;
        }
    }
}
