using System;
using System.Collections.Generic;
using System.Net;

namespace SeldaVio.Renvetec.Nsm
{
    /// <summary>
    /// Instance wrapper over the static NsmActions so callers can work through INsmActionProvider.
    /// </summary>
    public class NsmActionProvider:INsmActionProvider
    {
        #region INsmActionProvider Members
        public IPEndPoint GetNsmEndPoint(RenvetecDevice recorder)
        {
            return NsmActions.GetNsmEndPoint(recorder);
        }
        public IList<NsmFileResult> GetContents(IPEndPoint ep, string sourceId = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            return NsmActions.GetContents(ep, sourceId, startDate, endDate);
        }
        public IEnumerable<IPEndPoint> GetMemberEndpoints(IPEndPoint ep)
        {
            return NsmActions.GetMemberEndpoints(ep);
        }
        public bool IsNsm(RenvetecDevice device)
        {
            return NsmActions.IsNsm(device);
        }
        #endregion
    }  
}
