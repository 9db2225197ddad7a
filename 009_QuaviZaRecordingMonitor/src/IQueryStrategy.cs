using System.Collections.Generic;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;

namespace QuaviZa.RecordingMonitor
{
   /// <summary>
   /// One way of asking the recorders which recordings they hold for the given cameras.
   /// </summary>
   public interface IQueryStrategy
   {
      IEnumerable<NsmFileResult> GetRecorderFileResults(IEnumerable<RenvetecDevice> nvrs, IEnumerable<DevicePair> cameras);
   }

   /// <summary>
   /// Gives the query strategy named "nvr", "nsm", "nsd" or "nsdt".
   /// </summary>
   public interface IQueryStrategyFactory
   {
      IQueryStrategy GetStrategy(string strategy = null, INsmActionProvider nsmActionProvider = null);
   }
}
