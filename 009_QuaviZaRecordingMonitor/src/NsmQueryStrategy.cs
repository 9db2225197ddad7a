/*
 * Sends recorders that the provider reports as NSM to QueryNsm, which returns the full contents of
 * the recorder's NSM endpoint in one call. All other recorders take the NvrQueryStrategy path.
 * Subclasses override QueryNsm to split this single query.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;


namespace QuaviZa.RecordingMonitor
{
   internal class NsmQueryStrategy : NvrQueryStrategy
   {
      public NsmQueryStrategy(INsmActionProvider nsmActionProvider) : base(nsmActionProvider) { }

      protected override IEnumerable<NsmFileResult> QueryRecorder(RenvetecDevice device, IEnumerable<DevicePair> cameras)
      {
         return NsmActionProvider.IsNsm(device)
                   ? QueryNsm(device, cameras)
                   : base.QueryRecorder(device, cameras);
      }

      protected virtual IEnumerable<NsmFileResult> QueryNsm(RenvetecDevice recorder, IEnumerable<DevicePair> cameras)
      {
         var nsd = NsmActionProvider.GetNsmEndPoint(recorder);
         // The cameras argument is ignored here; the listing covers every source on the endpoint.
         var contents = NsmActionProvider.GetContents(nsd);
         Trace.WriteLine(string.Format("NSM {0} returned {1} contents entries.", nsd, contents.Count), GetType().ToString());
         return contents;
      }
   }
}
