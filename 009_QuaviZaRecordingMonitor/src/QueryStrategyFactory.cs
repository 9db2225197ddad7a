/*
 * Turns a strategy key into an IQueryStrategy instance, with every strategy sharing one
 * INsmActionProvider.
 */
using SeldaVio.Renvetec.Nsm;
using System;

namespace QuaviZa.RecordingMonitor
{
    class QueryStrategyFactory : IQueryStrategyFactory
    {
        public IQueryStrategy GetStrategy(string strategy = null, INsmActionProvider nsmActionProvider = null)
        {
            // A null key falls back to the EU_RM_STRATEGY environment variable, then to "nsdt".
            strategy = strategy ?? Environment.GetEnvironmentVariable("EU_RM_STRATEGY") ?? "nsdt";
            // When no provider is passed in, each call creates a new NsmActionProvider.
            nsmActionProvider = nsmActionProvider ?? new NsmActionProvider();

            // The string switch compares keys case-sensitively, so "NSM" or any unknown key falls
            // to the default.
            switch (strategy)
            {
                case "nvr":
                    return new NvrQueryStrategy(nsmActionProvider);
                case "nsd":
                    return new NsdQueryStrategy(nsmActionProvider);
                case "nsdt":
                    return new BinaryQueryStrategy(nsmActionProvider);
                case "nsm":
                    return new NsmQueryStrategy(nsmActionProvider);
                default:
                    // Unknown keys get the same BinaryQueryStrategy as "nsdt".
                    return new BinaryQueryStrategy(nsmActionProvider);
            }
        }
    }
}
