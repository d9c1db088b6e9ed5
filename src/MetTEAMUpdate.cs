/*
 * Appends messages to an update log file whose path comes from a registry value under the local
 * machine hive and is cached in a static field after the first successful read. Progress and
 * failures of that lookup and of each write go to the separate Logging helper. Also declares a
 * plain holder for certificate details.
 */
using Microsoft.Win32;
using System;
using System.DirectoryServices;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Xml.Serialization;
using Microsoft.Web.Administration;
using Microsoft.SqlServer.Management.Smo;
using System.Data.SqlClient;
using System.Data;
using System.Xml.Schema;
using System.Net.Sockets;
using System.Windows.Forms;
using System.DirectoryServices.AccountManagement;
namespace InstallerUtilities
{
    public class CertificateInfo
    {
        public string Subject { get; set; }
        public string FriendlyName { get; set; }
        public string DateExpires { get; set; }
        public string StoreName { get; set; }
        public string Thumbprint { get; set; }
    }
    public static class UpdateLogFile
    {
        private const string regKeyMetteamSettings = @"SOFTWARE\Fluke\METTEAM\MySettings";
        private const string propUpdateLogFileName = "UPDATE_LOG_FILE_NAME";
        /// <summary>
        /// An empty or null value means the path is not yet known, so the registry is read again on
        /// the next call.
        /// </summary>
        private static string _updateLogFileName = "";
        internal static void WriteToUpdateLogFile(string message, bool prefixBlankLine)
        {
            // Because this may be called before update log file has been set,
            // get update log file name from the registry if not already populated.
            if (string.IsNullOrEmpty(_updateLogFileName))
            {
                Logging.UpdateLogFile("Getting update log filename from registry...");
                // CreateSubKey opens the key, creating it if absent. A missing value yields null,
                // which leaves the cache unset.
                _updateLogFileName = (string)Registry.LocalMachine.CreateSubKey(regKeyMetteamSettings).GetValue(propUpdateLogFileName);
                Logging.UpdateLogFile(string.Format("Update log filename: {0}", _updateLogFileName));
            }
            try
            {
                // Messages are only appended to a file that already exists. The file is never
                // created here, and a null path counts as missing.
                if (System.IO.File.Exists(_updateLogFileName))
                {
                    // The true argument opens the file in append mode, keeping earlier entries.
                    StreamWriter updateLogFileWriter = new StreamWriter(_updateLogFileName, true);
                    if (prefixBlankLine)
                    {
                        updateLogFileWriter.WriteLine("");
                    }
                    updateLogFileWriter.WriteLine(message);
                    updateLogFileWriter.Close();
                }
                else
                {
                    Logging.UpdateLogFile("Unable to append to update log file - file does not exist!");
                }
            }
            catch (Exception err)
            {
                // Write errors are caught and logged instead of being passed to the caller.
                Logging.UpdateLogFile("Error appending update log file: " + Windows.GetExceptionMessages(err));
            }
        }
    }
}
