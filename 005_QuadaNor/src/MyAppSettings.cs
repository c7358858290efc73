using System;
using System.Configuration;
using System.Diagnostics;

namespace QuadaNor
{
    /// <summary>
    /// Switches for the whole installation, read at first use from the appSettings section of
    /// QuadaNor.exe.config (unlike Properties.Settings, which are per user). A missing key or a
    /// value that does not parse keeps the default given here.
    /// </summary>
    public static class MyAppSettings
    {
        public static bool UseGoogleAnalytics = getBool("UseGoogleAnalytics", true);

        /// <summary>
        /// Seconds between analytics send cycles after a successful send, and after a failure or
        /// without network.
        /// </summary>
        public static int GoogleAnalyticsInterval1 = getInt("GoogleAnalyticsInterval1", 60);
        public static int GoogleAnalyticsInterval2 = getInt("GoogleAnalyticsInterval2", 300);

        /// <summary>
        /// Seconds between the working-time checks of the analytics windows.
        /// </summary>
        public static int GoogleAnalyticsWorkingCheckInterval = getInt("GoogleAnalyticsWorkingCheckInterval", 60);

        /// <summary>
        /// Off leaves the trace file out; any other level writes TraceFile from the start.
        /// </summary>
        public static SourceLevels TraceLevel = getEnum("TraceLevel", SourceLevels.Off);

        /// <summary>
        /// Environment variables such as %USERPROFILE% are expanded. The default sits in the
        /// default work folder (Documents\IxranexWork).
        /// </summary>
        public static string TraceFile = getString("TraceFile", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\IxranexWork\\QuadaNor.log");

        /// <summary>
        /// Shows the debug tab of the settings dialog.
        /// </summary>
        public static bool DebugTab = getBool("DebugTab", false);

        /// <summary>
        /// Also marks drop targets that refuse the dragged item, with a red border.
        /// </summary>
        public static bool ShowRedDandD = getBool("ShowRedDandD", false);

        private static string getString(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            return Environment.ExpandEnvironmentVariables(value);
        }

        private static bool getBool(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(ConfigurationManager.AppSettings[key], out value) ? value : defaultValue;
        }

        private static int getInt(string key, int defaultValue)
        {
            int value;
            return int.TryParse(ConfigurationManager.AppSettings[key], out value) ? value : defaultValue;
        }

        private static SourceLevels getEnum(string key, SourceLevels defaultValue)
        {
            SourceLevels value;
            return Enum.TryParse(ConfigurationManager.AppSettings[key], true, out value) ? value : defaultValue;
        }
    }
}
