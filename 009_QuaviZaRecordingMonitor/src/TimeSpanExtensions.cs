using System;
using Humanizer;
using Humanizer.Localisation;

namespace QuaviZa.RecordingMonitor
{
   internal static class TimeSpanExtensions
   {
      /// <summary>
      /// Every unit from days down to seconds, e.g. "2 days, 3 hours, 5 seconds".
      /// </summary>
      public static string ToLongString(this TimeSpan span)
      {
         return span.Humanize(4, maxUnit: TimeUnit.Day, minUnit: TimeUnit.Second);
      }
   }
}
