// ReSharper disable RedundantUsingDirective

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using SeldaVio;
using UtilitiesBase;

using UsedImplicitlyAttribute = Renvetec.Core.UsedImplicitlyAttribute;

using Renvetec.Core;
using SeldaVio.Renvetec;
using Renvetec.Reporting;

namespace QuaviZa
{
    [UsedImplicitly]
    internal class CameraAndRolesReport : SystemManagerReportBase
    {
        #region fields and definitions
        private static TokenSets _tokenSets;

        private readonly ISmAttributes _smAttributes;

        #endregion //fields and definitions

        public CameraAndRolesReport(IUpdateAgent updateAgent, ISystemManagerDeviceList deviceList, ISmAttributes smAttributes) : base(updateAgent, deviceList)
        {
            // The token set lookup is static and is replaced each time a report object is created,
            // so all instances share the latest one.
            _tokenSets = new TokenSets();
            _smAttributes = smAttributes;
        }

        #region ProductSpecificReport Members
        /// <summary>
        /// This method generates a SystemManagerReport.Report
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public override Report Generate(IDeviceList list)
        {
            var report = new Report
                             {
                                 Name = this.Name
                             };

            // Only devices whose type is exactly this camera URN become rows; every page gets the
            // same camera list in the same order.
            var cameras = list.GetDevicePairs().Where(pair => pair.Device.DeviceType == "urn:schemas-dranetia-com:device:Camera:1").ToArray();

            foreach (string tokenSet in GetPermissionPages())
            {
                report.Pages.Add(CreateReportPage(tokenSet, cameras));
            }

            return report;
        }

        /// <summary>
        /// Get the list of all the permission pages. Definitions are hard coded in order to maintain sanity.
        /// As a result, this will not catch any manually created token sets.
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<string> GetPermissionPages()
        {
            yield return "MonitorLiveVideo";
            yield return "MonitorLiveAudio";
            yield return "ConfigCamera";
            yield return "PTZ";
            yield return "SearchPlayback";
        }

        private ReportPage CreateReportPage(string permissionPage, IEnumerable<DevicePair> cameras)
        {
            // Rows are keyed by their UDN column, which lets the include path look rows up by UDN.
            var page = new ReportPage("UDN")
                           {
                               Title = _tokenSets.GetName(permissionPage).Titleize(), Header = CreateCameraReportHeader()
                           };

            // The camera information
            foreach (DevicePair camera in cameras)
            {
                page.Rows.Add(CreateCameraReportEntry(camera));
            }

            // The role/camera relationship information
            var data1 = GetRolePermissionsForTokenSet(permissionPage);

            foreach (ReportPageRow row in data1.Rows)
            {
                string role = Convert.ToString(row["role"]);
                string extra = Convert.ToString(row["extra"]).Trim();
                // An empty or whitespace-only attribute expression means no include/exclude rules,
                // so the role covers every camera on the page.
                if (string.IsNullOrEmpty(extra))
                {
                    foreach (ReportPageRow entry in page.Rows)
                    {
                        AddRole(entry, role);
                    }
                }
                else
                {
                    ParseExtraData(role, extra, page);
                }
            }
            return page;
        }

        private static void AddRole(ReportPageRow entry, string role)
        {
            var cell = entry.Columns["roles"];
            if (cell.Text.Length == 0)
            {
                cell.Text = role;
            }
            else
            {
                // Roles accumulate as a comma-separated list in query order, which is sorted by
                // role name.
                cell.Text = cell.Text + ", " + role;
            }
        }

        private ReportPageRow CreateCameraReportEntry(DevicePair camera)
        {
            return new ReportPageRow
                       {
                           Columns = new ReportPageCellCollection
                                         {
                                             {"Camera", _smAttributes.GetFriendlyName(camera.Device)},
                                             {"Camera Number", _smAttributes.GetAttributeString("CameraNumber", camera.Device.UDN)},
                                             {"IP Address", camera.RenvetecDevice.IPAddress.ToString()},
                                             {"UDN", camera.Device.UDN},
                                             {"PTZ", camera.Device.IsPtzDevice() ? "Yes" : "No"},
                                             {"Roles", string.Empty}
                                         }
                       };
        }

        private static ReportPageHeader CreateCameraReportHeader()
        {
            return new ReportPageHeader
                       {
                           Columns = new ReportPageCellCollection
                                         {
                                             {"Camera", "Camera"},
                                             {"Camera Number", "Camera Number"},
                                             {"IP Address", "IP Address"},
                                             {"UDN", "UDN"},
                                             {"PTZ", "PTZ"},
                                             {"Roles", "Roles"}
                                         }
                       };
        }

        /// <summary>
        /// Parse the extra data stored in each entry of the permissions page.
        /// </summary>
        /// <param name="role"></param>
        /// <param name="extra"></param>
        /// <param name="page"></param>
        private void ParseExtraData(string role, string extra, ReportPage page)
        {
            // The extra data is expected to be XML; malformed text throws here and ends the whole
            // report.
            var doc = XDocument.Parse(extra);

            // terms: an array of inclusions/exclusions that affect a devices permissions, an include means to include a devices with a specified attribute
            var termsArray = GetTerms(doc).ToArray();

            // operations: an array of arrays...each operation consists of an operation type (exclude/include) and an array of index terms that address a term part in the terms array
            var opsArray = GetOps(doc, termsArray).ToArray();

            // extract terms for each type of operation
            var inclusions = GetTermsForOpType(opsArray, "1");     // include
            var exclusions = GetTermsForOpType(opsArray, "3");     // exclude

            var includedUdns = GetCameraUdnsForTerms(inclusions);
            var excludedUdns = GetCameraUdnsForTerms(exclusions);

            if (inclusions.Length == 0)
            {
                // With no include terms the role applies to every camera except the excluded ones.
                AddRoleForUnexcludedUdns(role, page, excludedUdns);
            }
            else
            {
                // With include terms the role applies only to included cameras, and an exclude
                // wins over an include for the same camera.
                AddRoleWhereNotExcluded(role, page, includedUdns, excludedUdns);
            }
        }

        /// <summary>
        /// Add the specified role to the list of roles for each role page row of an included udn that is not excluded.
        /// </summary>
        /// <param name="role"></param>
        /// <param name="page"></param>
        /// <param name="includedUdns"></param>
        /// <param name="excludedUdns"></param>
        private static void AddRoleWhereNotExcluded(string role, ReportPage page, IEnumerable<string> includedUdns, IEnumerable<string> excludedUdns)
        {
            // Included UDNs with no matching row on this page are skipped, so a term naming a
            // device that is not a listed camera adds nothing.
            foreach (ReportPageRow pageRow in from udn in includedUdns.Except(excludedUdns) where page.Rows.Contains(udn) select page.Rows[udn])
            {
                AddRole(pageRow, role);
            }
        }

        /// <summary>
        /// Add the specified role to the list of roles for each role page row not belonging to an excluded udn.
        /// </summary>
        /// <param name="role"></param>
        /// <param name="page"></param>
        /// <param name="excludedUdns"></param>
        private static void AddRoleForUnexcludedUdns(string role, ReportPage page, ICollection<string> excludedUdns)
        {
            foreach (var pageRow in page.Rows)
            {
                var udn = pageRow["udn"].Text;
                if (excludedUdns.Contains(udn))
                {
                    // The matched UDN is removed from the caller's list, so the list handed in is
                    // changed by this call.
                    excludedUdns.Remove(udn);
                }
                else
                    AddRole(pageRow, role);
            }
        }

        /// <summary>
        /// Extract the udn for devices that are specified by each term.
        /// </summary>
        /// <param name="inclusions"></param>
        /// <returns></returns>
        private List<string> GetCameraUdnsForTerms(IEnumerable<Term> inclusions)
        {
            // Distinct keeps a camera reached through several terms from being counted twice.
            return inclusions.SelectMany(term => GetCameraUdnsWithAttributeValue(term.Name, term.Value)).Distinct().ToList();
        }

        private static Term[] GetTermsForOpType(IEnumerable<Op> opsArray, string opType)
        {
            // Distinct here compares Term instances by reference, since Term does not override
            // equality, so equal name/value pairs from different ops are both kept.
            return opsArray.Where(op => op.Type == opType).SelectMany(op => op.Terms).Distinct().ToArray();
        }
        /// <summary>
        /// Extract the list of operations from the roles extra data.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="termsArray"></param>
        /// <returns></returns>
        private static IEnumerable<Op> GetOps(XContainer doc, IList<Term> termsArray)
        {
            return doc.Descendants("ops").SelectMany(opsCollection => opsCollection.Descendants("op"), (opsCollection, op) => new { opsCollection, op })
                .Select(c => new { c, typeNode = c.op.Descendants("type").FirstOrDefault() })
                .Select(c => new { c, termsNode = c.c.op.Descendants("terms") })
                .Where(c => c.c.typeNode != null)
                .Select(c => new Op()
                {
                    Type = c.c.typeNode.Value,
                    Terms = c.termsNode.Descendants("term").Select(term => new { term, childValue = int.Parse(term.Value) - 1 })
                        .Where(childTerm => childTerm.childValue >= 0).Select(t => new { termIndex = t, realTerm = termsArray[t.childValue] })
                        .Select(indexed => new Term() { Name = indexed.realTerm.Name, Value = indexed.realTerm.Value }).ToArray()
                });
        }

        /// <summary>
        /// Extract the list of terms defined in the role's extra permissions data.
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        private static IEnumerable<Term> GetTerms(XContainer doc)
        {
            return doc.Descendants("terms")
                .SelectMany(termCollection => termCollection.Descendants("tpTerm"), (termCollection, term) => new { termCollection, term })
                .Select(c => new { c, nameNode = c.term.Descendants("name").FirstOrDefault() })
                .Select(c => new { c, valueNode = c.c.term.Descendants("value").FirstOrDefault() })
                .Where(c => c.c.nameNode != null && c.valueNode != null)
                .Select(c => new Term()
                {
                    Name = c.c.nameNode.Value,
                    Value = c.valueNode.Value
                });
        }

        private class Op
        {
            public string Type { get; set; }

            public Term[] Terms { get; set; }
        }

        private class Term
        {
            public string Name { get; set; }

            public string Value { get; set; }
        }

        /// <summary>
        /// Returns the set of udns to operate upon with this permission predicate.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private IEnumerable<string> GetCameraUdnsWithAttributeValue(string type, string value)
        {
            // Only device, group and location terms select cameras; any other term name yields no
            // UDNs.
            switch (type)
            {
                case "SYS_PERM_DeviceUdn":
                    // A device term names its UDN directly, so it is returned without checking
                    // that such a camera exists.
                    yield return value;
                    break;
                case "SYS_PERM_Group":
                    foreach (var groupUdn in CameraUdnsForCamerasWithAttribute("SYS_PERM_Group", value))
                    {
                        yield return groupUdn;
                    }
                    break;
                case "SYS_PERM_Location":
                    foreach (var locationUdn in CameraUdnsForCamerasWithAttribute("SYS_PERM_Location", value))
                    {
                        yield return locationUdn;
                    }
                    break;
            }
        }

        /// <summary>
        /// Given a camera attribute name and value return the set of matching camera udns.
        /// </summary>
        /// <param name="attributeName"></param>
        /// <param name="attributeValue"></param>
        /// <returns></returns>
        private IEnumerable<string> CameraUdnsForCamerasWithAttribute(string attributeName, string attributeValue)
        {
            return from kv in GetAttributePairs(attributeName) where kv.Value == attributeValue select kv.Key;
        }

        protected IEnumerable<KeyValuePair<string, string>> GetAttributePairs(string attributeName)
        {
            var attributePairs = GenerateAttributePairTable(attributeName);
            if (attributePairs != null)
            {
                foreach (var row in attributePairs.Rows)
                {
                    var udn = Convert.ToString(row["udn"]);
                    var values = Convert.ToString(row["values"]);
                    // A single attribute value can hold several entries separated by '/', and each
                    // yields its own pair, e.g. "A/B" for one UDN gives (udn, "A") and (udn, "B").
                    foreach (var objType in values.Split('/'))
                    {
                        yield return new KeyValuePair<string, string>(udn, objType);
                    }
                }
            }
        }

        protected ReportPage GetRolePermissionsForTokenSet(string tokenSetName)
        {
            var result = QuerySm("Role Permissions",
                string.Format(
                    @"select	distinct a.name as Role, c.attrexpr as Extra
                    from	role a inner join
                            permission c on a.dbid = c.roledbid left join
                            permtokenset d on c.tokensetdbid = d.dbid or a.dbid = 1
                    where       d.name = '{0}'
                    order by a.name;", (tokenSetName ?? string.Empty).Replace("'", "''")), "role");

            // The caller reads the "role" and "extra" columns by name, so a result without both is
            // rejected here rather than failing later.
            if (result.Header != null && result.Header["role"] != null && result.Header["extra"] != null)
                return result;
            throw new ArgumentException("Unexpected or invalid data returned.");
        }
    }
    #endregion //ProductSpecificReport Members
}
