// Stand-in: the HockeyApp crash-report service is not rebuilt. HandleException writes the
// exception to the trace log that App sets up (System.Diagnostics.Trace; errors reach
// QuadaNorErr.log) instead of sending it.
using System;
using System.Diagnostics;

namespace QuadaNor.NuGetPackageService.HockeyApp
{
    public static class HockeyAppExceptionHandler
    {
        /// <summary>
        /// Records a handled exception with its type, message, inner exceptions and stack trace.
        /// </summary>
        public static void HandleException(Exception ex)
        {
            if (ex == null)
            {
                return;
            }
            Trace.TraceError("HockeyApp handled exception: {0}", ex.ToString());
        }
    }
}
