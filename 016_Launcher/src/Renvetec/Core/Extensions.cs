/*
 * Two extension helpers for diagnostics: a stopwatch checkpoint that writes the elapsed time to
 * Trace and then restarts timing, and a formatter that flattens an exception and its inner
 * exceptions into one multi-line text, which the error log's exception overloads use as the entry
 * message.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Renvetec.Core
{
    public static class Extensions
    {
        public static void Trace(this Stopwatch sw, string s)
        {
            System.Diagnostics.Trace.WriteLine(String.Format("'{0}' took {1}ms", s, sw.ElapsedMilliseconds));
            // Reset then Start makes each call measure only the span since the previous call, so
            // checkpoints reached at 120ms and 300ms report 120ms and 180ms.
            sw.Reset();
            sw.Start();
        }

        public static string GetFormattedException(this Exception ex, string message = null, Func<Exception, string> messageFormatter = null)
        {
            // Without a formatter, each exception is rendered with its own ToString.
            var formatException = messageFormatter ?? (exception => exception.ToString());

            var errorMsg = new StringBuilder();
            if (!String.IsNullOrEmpty(message))
            {
                errorMsg.AppendLine(message);
                errorMsg.AppendLine();
            }

            // Follows the InnerException chain, writing a separator and header before each next
            // exception, and ends once no inner exception is left.
            do
            {
                errorMsg.AppendLine(formatException(ex));

                // Check for inner exceptions
                if (ex is AggregateException)
                {
                    // We need to handle AggregateExceptions special, because they can have multiple inner exceptions we need to print as well
                    var aggEx = ex as AggregateException;
                    if (aggEx.InnerExceptions != null)
                    {
                        foreach (var innerException in aggEx.InnerExceptions)
                        {
                            if (ex != null)
                                ex = ex.InnerException;
                            errorMsg.AppendLine("===========================================");
                            errorMsg.AppendLine("Inner Exception: ");
                            errorMsg.AppendLine(formatException(innerException));
                        }
                    }
                }

                // Check the normal inner exception
                if (ex == null || ex.InnerException == null)
                    break;

                ex = ex.InnerException;
                errorMsg.AppendLine("===========================================");
                errorMsg.AppendLine("Inner Exception: ");
            }
            while (true);

            return errorMsg.ToString();
        }
    }
}
