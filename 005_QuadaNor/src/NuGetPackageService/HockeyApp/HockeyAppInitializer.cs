// Stand-in: the HockeyApp crash-report service is not rebuilt. Init only records in the trace
// log that crash reports stay local; App's trace listeners (QuadaNorErr.log and the trace file)
// carry what HockeyAppExceptionHandler writes.
using System.Diagnostics;

namespace QuadaNor.NuGetPackageService.HockeyApp
{
    public static class HockeyAppInitializer
    {
        /// <summary>
        /// Called once at the very start of App.OnStartup, before the trace listeners are set up,
        /// so this line reaches only the default listener.
        /// </summary>
        public static void Init()
        {
            Trace.TraceInformation("HockeyApp: no crash-report service; exceptions are written to the trace log.");
        }
    }
}
