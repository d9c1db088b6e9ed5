/*
 * Appends each message as a timestamped, tab-separated line to one fixed-name log file in the temp
 * folder, opening and closing the file on every call.
 */
using System;
using System.IO;

namespace InstallerUtilities {
    class Logging {

        static string logFileName = "MTInstallerUtilities.log";
        static bool showMessage = false;

        public static readonly string LogFilePath = Path.GetTempPath();

        public static void UpdateLogFile(string message) {
            var logFile = Path.Combine(LogFilePath, logFileName);
            if (showMessage) {
                showMessage = false;
                Windows.ShowMessage("Log filename: " + logFile, null);
            }
            // Opening with append set keeps the lines from earlier calls and earlier runs.
            var sw = new StreamWriter(logFile, true);
            sw.WriteLine($"{DateTime.Now.ToString()}\t{message}");
            sw.Close();
        }
    }
}
