/*
 * Turns an NSM recorder into its member endpoints and gathers each member's full contents listing
 * through a TaskQueue. QueryNsmMembers is the override point that the subclass replaces with its
 * splitting logic.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using Renvetec.Threading;


namespace QuaviZa.RecordingMonitor
{
   internal class NsdQueryStrategy : NsmQueryStrategy
   {
      public NsdQueryStrategy(INsmActionProvider nsmActionProvider) : base(nsmActionProvider) { }

      protected override IEnumerable<NsmFileResult> QueryNsm(RenvetecDevice recorder, IEnumerable<DevicePair> cameras)
      {
         var nsd = NsmActionProvider.GetNsmEndPoint(recorder);
         var members = NsmActionProvider.GetMemberEndpoints(nsd);
         // ToList runs every member query now, so the total can be traced and later enumeration
         // does not query again.
         var entries = QueryNsmMembers(members, cameras).ToList();
         Trace.WriteLine(string.Format("NSM {0} returned {1} contents entries from all members.", nsd, entries.Count), GetType().ToString());
         return entries;
      }

      protected virtual IEnumerable<NsmFileResult> QueryNsmMembers(IEnumerable<IPEndPoint> nsds, IEnumerable<DevicePair> cameras)
      {
         var queue = new TaskQueue(5);
         var tasks = queue.StartParallelTask(nsds, nsd =>
         {
            // The listing is unfiltered: the cameras argument is not used in this version.
            var contents = NsmActionProvider.GetContents(nsd);
            Trace.WriteLine(string.Format("NSM Member {0} returned {1} contents entries.", nsd, contents.Count), GetType().ToString());
            return contents;
         });
         return tasks;
      }
   }
}
