/*
 * Fills in database connection placeholders in DateFixerUtility.exe.config during install, taking
 * its folder, database name and SQL instance from one semicolon-separated custom action data
 * string. Local instance names are first rewritten to use the machine name. The file is then read,
 * edited in memory and written back. Returns 1 on success, or 0 after logging the exception and
 * showing a localized error.
 */
using InstallerUtilities.Localization;
using System;

namespace InstallerUtilities
{
    public class AppConfig
    {
        public int SetDatabaseConnectionInfo(string customActionData)
        {
            Logging.UpdateLogFile("** SetDatabaseConnectionInfo() **");
            Logging.UpdateLogFile(string.Format("args: '{0}'", customActionData));

            // Fields are positional: folder, database name, then SQL instance. Fewer than three
            // fields throws on the indexing below, before the try block, so that error is not
            // caught here.
            string[] args = customActionData.Split(';');

            Logging.UpdateLogFile(string.Format("DateFixerUtility.exe.config folder: '{0}'", args[0]));
            Logging.UpdateLogFile(string.Format("Database name: '{0}'", args[1]));
            Logging.UpdateLogFile(string.Format("SQL instance: '{0}'", args[2]));

            string sqlInstance = args[2];
            string computerName = System.Environment.MachineName;
            Logging.UpdateLogFile(string.Format("Computer name: '{0}'", computerName));

            // Local aliases become the machine name, e.g. ".\SQLEXPRESS" on machine PC1 gives
            // "PC1\SQLEXPRESS". Replace is case-sensitive, so spellings such as "(LOCAL)" pass
            // through unchanged.
            sqlInstance = sqlInstance.Replace(@".\", computerName + @"\");
            sqlInstance = sqlInstance.Replace(@"(local)", computerName);
            Logging.UpdateLogFile(string.Format("New SQL instance: '{0}'", sqlInstance));

            string filePath = System.IO.Path.Combine(args[0], "DateFixerUtility.exe.config");
            Logging.UpdateLogFile(string.Format("DateFixerUtility.exe.config file: '{0}'", filePath));

            try
            {
                Logging.UpdateLogFile("Reading file contents...");
                string fileContents = System.IO.File.ReadAllText(filePath);
                Logging.UpdateLogFile("Performing replace...");

                fileContents = fileContents.Replace("%DATABASE_NAME%", args[1]);
                fileContents = fileContents.Replace("%SQL_INSTANCE%", sqlInstance);

                Logging.UpdateLogFile("Writing file contents...");
                System.IO.File.WriteAllText(filePath, fileContents);
            }
            catch (Exception exc)
            {
                Logging.UpdateLogFile(string.Format("EXCEPTION: {0}", Windows.GetExceptionMessages(exc)));
                Windows.ShowMessage(L.Instance.__("KEY_MSG_DB_CONN_DATE_FIXER_ERROR", args[0]) + " " + Windows.GetExceptionMessages(exc), null);
                return 0;
            }

            return 1;
        }
    }
}
