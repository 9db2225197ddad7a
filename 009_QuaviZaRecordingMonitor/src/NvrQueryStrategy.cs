/*
 * Base strategy: runs QueryRecorder for each recorder through a TaskQueue and combines the file
 * results. A non-NSM recorder is answered by one unfiltered query. An NSM recorder that reaches
 * this class is queried once per camera's VideoOutput service. A SOAP fault gives an empty result
 * for that recorder or camera rather than failing the whole run. Subclasses share the provider
 * field and override QueryRecorder.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvetec.Threading;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;


namespace QuaviZa.RecordingMonitor
{
   internal class NvrQueryStrategy : IQueryStrategy
   {
      protected readonly INsmActionProvider NsmActionProvider;

      public NvrQueryStrategy(INsmActionProvider nsmActionProvider) { NsmActionProvider = nsmActionProvider; }

      public virtual IEnumerable<NsmFileResult> GetRecorderFileResults(IEnumerable<RenvetecDevice> nvrs, IEnumerable<DevicePair> cameras)
      {
         var queue = new TaskQueue(10);
         var results = queue.StartParallelTask(nvrs, nvr => QueryRecorder(nvr, cameras));
         return results;
      }

      protected virtual IEnumerable<NsmFileResult> QueryRecorder(RenvetecDevice nvr, IEnumerable<DevicePair> cameras)
      {
         // NsmQueryStrategy diverts NSM recorders before calling this method, so in that subclass
         // only the first branch runs.
         if(!NsmActionProvider.IsNsm(nvr))
         {
            var entries = new NsmFileResults();
            try
            {
               var results = RenvetecCommon.Query(nvr.Device);
               entries.AddRange(NsmFileResult.FromNvrQuery(nvr.Device, results));
            }
            catch(SoapException)
            {
               // The warning is logged and the empty list is returned.
               Trace.TraceWarning("RecordingMonitor: Unable to retrieve FileResults from nvr {0}", nvr);
            }
            return entries;
         }

         var results2 = cameras.SelectMany(camera =>
         {
            var vodService = camera.Device.GetService("urn:schemas-dranetia-com:service:VideoOutput:1");
            // A camera without a VideoOutput service adds nothing.
            if(vodService == null) return new NsmFileResults();
            // The source URI is the camera UDN and the service id joined by a plain '/'.
            var query = new StreamQuery {SourceUri = camera.Device.UDN + @"/" + vodService.ServiceId, EventUrn = @"AllRecord"};
            try
            {
               var results = RenvetecCommon.Query(nvr.Device, query);
               return NsmFileResult.FromNvrQuery(nvr.Device, results);
            }
            catch(SoapException)
            {
               return new NsmFileResults();
            }
         });
         // ToArray runs the per-camera queries inside this call instead of leaving them to whoever
         // enumerates the result.
         return results2.ToArray();
      }
   }
}
