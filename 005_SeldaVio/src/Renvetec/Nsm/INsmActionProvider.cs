using System;
using System.Collections.Generic;
using System.Net;
using Renvetec.Core.Tasks;

namespace SeldaVio.Renvetec.Nsm
{
    public interface INsmActionProvider
    {
        IPEndPoint GetNsmEndPoint(RenvetecDevice recorder);
        /// <summary>
        /// A null source or time means that criterion is not applied.
        /// </summary>
        IList<NsmFileResult> GetContents(IPEndPoint ep, string sourceId = null, DateTime? startTime = null, DateTime? endTime = null);
        IEnumerable<IPEndPoint> GetMemberEndpoints(IPEndPoint ep);
        /// <summary>
        /// Tells whether the device is networked storage and so can be queried for contents.
        /// </summary>
        bool IsNsm(RenvetecDevice device);
    }
}
