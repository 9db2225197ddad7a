namespace QuaviZa
{
    using System;
    using System.Collections.Generic;

    using Renvetec.Reporting;
    using UtilitiesBase;

    using SeldaVio;
    using SeldaVio.Renvetec;

    /// <summary>
    /// A base class for report page generators that depend on data stored from the System Manager.
    /// </summary>
    internal abstract class SystemManagerReportBase : DatabaseReportBase
    {
        #region Fields

        /// <summary>
        /// A cache dictionary for the attribute pair query results.
        /// </summary>
        private readonly Dictionary<string, ReportPage> _attributeSets = new Dictionary<string, ReportPage>();

        /// <summary>
        /// The <see cref="ISystemManagerDeviceList"/> interface instance used for accessing pertinent devices.
        /// </summary>
        private readonly ISystemManagerDeviceList _deviceList;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemManagerReportBase"/> class.
        /// </summary>
        /// <param name="updateAgent">
        /// The update agent.
        /// </param>
        /// <param name="deviceList">
        /// The device list.
        /// </param>
        protected SystemManagerReportBase(IUpdateAgent updateAgent, ISystemManagerDeviceList deviceList)
            :
                base(updateAgent, "DeviceManager")
        {
            // The device list is stored as given; a null list makes every query fail on first
            // access.
            this._deviceList = deviceList;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The Query the manager backing the SystemManagerReportBase class instance, synchronously.
        /// </summary>
        /// <param name="pageTitle">
        /// The page title.
        /// </param>
        /// <param name="query">
        /// The SQL Query.
        /// </param>
        /// <param name="rowKey">
        /// The row key.
        /// </param>
        /// <returns>
        /// The <see cref="ReportPage"/>.
        /// </returns>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the System Manager is null.
        /// </exception>
        protected ReportPage QuerySm(string pageTitle, string query, string rowKey)
        {
            // The System Manager is read on every call rather than at construction, so a manager
            // that becomes available later is picked up.
            var sm = this._deviceList.SystemManager;
            // An unavailable manager fails loudly here instead of surfacing as a null reference
            // inside the query.
            if (sm == null) throw new InvalidOperationException("System Manager not available.");
            return this.Query(sm, pageTitle, query, rowKey);
        }

        /// <summary>
        /// The generate the attribute pair table.  Cache results in <see cref="_attributeSets"/>.
        /// </summary>
        /// <param name="attributeName">
        /// The attribute name.
        /// </param>
        /// <returns>
        /// The <see cref="ReportPage"/>.
        /// </returns>
        protected ReportPage GenerateAttributePairTable(string attributeName)
        {
            // Results are cached per attribute name for the life of this instance, so repeated
            // calls for the same name run the query only once. The lookup is case-sensitive, so
            // names differing only in case are queried and cached separately.
            if (this._attributeSets.ContainsKey(attributeName)) return this._attributeSets[attributeName];

            // Attributes are indexed value and devicedbid.  Need to correlate dbid to upnpudn.

            var table = this.QuerySm(
                @"Attribute Pairs",
                string.Format(
                    @"select a.value as values, d.upnpudn as Udn
                                  from deviceattribute a 
                                  inner join device d on d.dbid = a.devicedbid  
                                  where a.name = '{0}' and a.value <> '';", 
                    attributeName.Replace("'", "''")), 
                "udn");

            // A page is cached only when its header has both the "values" and "udn" columns;
            // otherwise null is returned and nothing is stored, so the same attribute is queried
            // again on the next call.
            if (table.Header == null || table.Header["values"] == null || table.Header["udn"] == null)
                return null;

            // cache results.

            return this._attributeSets[attributeName] = table;
        }

        #endregion
    }
}
