/*
 * Collects recording file results from the members of an NSM recorder, and breaks a query into
 * smaller ones whenever a reply reaches MaxNsmEntires entries, since such a reply may be cut
 * short. Each member's full listing is fetched in parallel. Members whose listing hits the cap go
 * into a shared, locked list and are then queried once per camera. A per-camera reply that also
 * hits the cap is replaced by date-range queries, which are halved recursively until every piece
 * comes back under the cap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;



namespace QuaviZa.RecordingMonitor
{
   internal class BinaryQueryStrategy : NsdQueryStrategy
   {
      /// <summary>
      /// A reply with this many entries or more is treated as possibly cut short and is queried
      /// again in smaller parts.
      /// </summary>
      private static readonly int MaxNsmEntires = 100000;

      public BinaryQueryStrategy(INsmActionProvider nsmActionProvider) : base(nsmActionProvider) { }

      /// <summary>
      /// The query is passed as a delegate so that it runs only when the results reached the cap.
      /// </summary>
      protected IEnumerable<NsmFileResult> ResultsOrQuery(IList<NsmFileResult> results, Func<IEnumerable<NsmFileResult>> query)
      {
         return results.Count < MaxNsmEntires ? results : query();
      }

      protected override IEnumerable<NsmFileResult> QueryNsmMembers(IEnumerable<IPEndPoint> nsds, IEnumerable<DevicePair> cameras)
      {
         var truncatedEntries = new List<IPEndPoint>();

         var results1 = nsds.AsParallel(5).SelectMany(nsd =>
         {
            try
            {
               var contents = NsmActionProvider.GetContents(nsd);
               if(contents.Count < MaxNsmEntires)
               {
                  Trace.WriteLine(string.Format("NSM Member {0} returned {1} contents entries.", nsd, contents.Count), GetType().ToString());
                  return contents;
               }
               // The lambda runs for several members at once, so adding to the shared list has to
               // be locked.
               lock(truncatedEntries)
                  truncatedEntries.Add(nsd);
            }
            catch(Exception ex)
            {
               ex.ToString();
            }
            // Both failed members and capped members give an empty result here; the capped ones
            // are queried again per camera below.
            return new NsmFileResults();
         }).ToArray();

         // Reuses the array when cameras already is one, because the sequence is read once for
         // each truncated member.
         var devicePairs = cameras is DevicePair[] ? (DevicePair[])cameras : cameras.ToArray();
         // The earlier ToArray has already run every member query, so truncatedEntries is complete
         // here. Each truncated member is paired with every camera: for example, 2 members and 3
         // cameras give 6 per-camera queries.
         var results2 = 
            truncatedEntries.SelectMany(nsd => devicePairs, (nsd, camera) => new { NSD = nsd, Camera = camera })
               .AsParallel()
               .SelectMany(obj => QueryNsdForCamera(obj.NSD, obj.Camera));

         return results1.Concat(results2);
      }

      protected virtual IEnumerable<NsmFileResult> QueryNsdForCamera(IPEndPoint recorder, DevicePair camera)
      {
         var vodService = camera.Device.GetService("urn:schemas-dranetia-com:service:VideoOutput:1");
         if(vodService == null) return new NsmFileResults();

         // The device UDN and the service id are joined with '%2f', the URL-encoded form of '/'.
         var sourceId = camera.Device.UDN + @"%2f" + vodService.ServiceId;
         var contents = NsmActionProvider.GetContents(recorder, sourceId);
         // The fallback covers a fixed start date up to one year after now.
         return ResultsOrQuery(contents, () => QueryByDateRange(recorder, sourceId, new DateTime(2009, 1, 1), DateTime.Now.AddYears(1)));
      }

      private IEnumerable<NsmFileResult> QueryByDateRange(IPEndPoint recorder, string sourceId, DateTime startDate, DateTime endDate, int nestLevel = 0)
      {
         var contents = NsmActionProvider.GetContents(recorder, sourceId, startDate, endDate);
         // Halves the span in whole minutes; for example, a 10-day range is 14400 minutes, so the
         // midpoint falls 7200 minutes after the start.
         var durationMins = (long)((endDate - startDate).TotalMinutes / 2d);
         var midPoint = startDate.AddMinutes(durationMins);

         // The line is indented with one tab per nesting level, so the trace shows the tree of
         // splits.
         Trace.WriteLine(string.Format("{0} {1}: [{2} - {3}] {4}", new string('\t', nestLevel), contents.Count, startDate, endDate, (endDate - startDate).ToString(@"ddddd\:hh\:mm\:ss")), GetType().Name);

         // The lower half ends at the midpoint, where the upper half begins; recursion has no depth
         // limit and stops only once a range returns fewer than
         // MaxNsmEntires entries.
         return ResultsOrQuery(contents, () => QueryByDateRange(recorder, sourceId, startDate, midPoint, nestLevel + 1)
                                                  .Concat(QueryByDateRange(recorder, sourceId, midPoint, endDate, nestLevel + 1)));
      }
   }
}
