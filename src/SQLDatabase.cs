/*
 * Runs SQL Server setup and verification steps through SMO, each as a public method that reports
 * its outcome as an int status: 1 for success or a match, 0 otherwise. Most methods take one
 * semicolon-separated string with fixed field positions: the server instance, the database name,
 * method-specific values, then the authentication type, user name and password. The table-count,
 * table-existence and edition checks and the two version wrappers take separate arguments instead.
 * Every method builds a connection string from one of two templates, connects, runs T-SQL through
 * ExecuteWithResults or reads SMO collections, and in a finally block disconnects and restores the
 * cursor. Values spliced into T-SQL pass through the two escaping helpers, and failures are logged
 * and, in most methods, also shown to the user as localized messages.
 */
using System;
using System.Data;
using System.Text;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Windows.Forms;
using System.IO;
using InstallerUtilities.Localization;
using Microsoft.Win32;
using System.Collections.Generic;

namespace InstallerUtilities
{
    /// <summary>
    /// Has no instance fields; each public method creates, connects and disconnects its own Server,
    /// so no connection is shared between calls and they can be made independently.
    /// </summary>
    public class SQLDatabase
    {
        #region Private constants
        /// <summary>
        /// Template for Windows authentication: {0} is the server instance and {1} the database. It
        /// is used whenever the auth type is anything other than the exact string "1", including
        /// null or empty.
        /// </summary>
        private const string trustedConnectionString =
          @"Server={0};Database={1};Integrated Security=SSPI;Trusted_Connection=True";

        /// <summary>
        /// Template for a SQL Server login: {0} server instance, {1} database, {2} user id, {3}
        /// password. It is selected only when the auth type equals "1".
        /// </summary>
        private const string standardConnectionString =
            @"Server={0};Database={1};User Id={2};Password={3}";
        #endregion

        #region Private methods
        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' or N'...' T-SQL literal,
        /// e.g. it's becomes it''s. A null input comes back as null through the ?. operator.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Doubles every closing bracket so the value can sit inside [...] as a T-SQL identifier,
        /// e.g. a]b becomes a]]b, which the templates then wrap as [a]]b]. A null input comes back
        /// as null.
        /// </summary>
        private static string EscapeSqlIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }

        /// <summary>
        /// Replaces the semicolon-separated field at passwordIndex with asterisks so the string can
        /// be logged, e.g. S;D;V;1;u;secret with index 5 gives S;D;V;1;u;********. A null or empty
        /// input, or one with too few fields, is returned unchanged; all other fields, including
        /// empty ones, are rejoined in place.
        /// </summary>
        private static string MaskPassword(string customActionData, int passwordIndex)
        {
            if (string.IsNullOrEmpty(customActionData))
                return customActionData;

            var parts = customActionData.Split(';');
            if (parts.Length > passwordIndex)
                parts[passwordIndex] = "********";

            return string.Join(";", parts);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Returns the number of tables in databaseName on serverInstance, or 0 when the database
        /// is absent or a step fails. It logs in to master rather than the target database, so a
        /// missing target shows up as a false Contains check instead of a login error.
        /// </summary>
        public int GetDatabaseTableCount(string serverInstance, string databaseName, string authType, string userName, string password)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** GetDatabaseTableCount() **");
            Logging.UpdateLogFile($"Server instance: {serverInstance} Database name: {databaseName}");
            Logging.UpdateLogFile($"Auth type: '{authType}' User name: '{userName}' Password: '********'");

            // Stays 0 on every failure path, so a return of 0 covers both an empty database and an
            // error; the log tells them apart.
            int tableCount = 0;

            try
            {
                Server server = null;
                try
                {
                    Logging.UpdateLogFile($"Database: '{databaseName}'\nInstance: '{serverInstance}'");

                    // The wait cursor stays up for the whole operation; the finally block resets
                    // it to the default whichever way the method leaves.
                    Cursor.Current = Cursors.WaitCursor;
                    Logging.UpdateLogFile("Connecting to server instance...");
                    // Creating the Server object does not open a connection; Connect below does.
                    server = new Server(serverInstance);

                    Logging.UpdateLogFile("Logging in to server...");
                    // Only the exact string "1" selects the SQL login with the supplied user and
                    // password; any other value uses the current Windows identity.
                    if (authType == "1")
                        server.ConnectionContext.ConnectionString = string.Format(standardConnectionString,
                            serverInstance, "master", userName, password);
                    else
                        server.ConnectionContext.ConnectionString = string.Format(trustedConnectionString,
                            serverInstance, "master");

                    // A connection failure is shown to the user here but not rethrown, so
                    // execution continues to the database lookup below.
                    try {
                        Logging.UpdateLogFile("Connecting to the server...");
                        server.ConnectionContext.Connect();
                    }
                    catch (Exception connEx)
                    {
                        Windows.ShowMessage(
                            $"{L.Instance.__("KEY_MSG_CANNOT_GET_SQL_TABLE_COUNT", databaseName, serverInstance)} {Windows.GetExceptionMessages(connEx)}");
                    }

                    if (server != null)
                    {
                        // Contains is evaluated twice, once for this log line and once for the
                        // branch below.
                        Logging.UpdateLogFile($"Database {databaseName} exists: {server.Databases.Contains(databaseName)}");
                        if (server.Databases.Contains(databaseName))
                        {
                            Logging.UpdateLogFile("Getting database...");
                            tableCount = server.Databases[databaseName].Tables.Count;
                            Logging.UpdateLogFile($"Database tables: {tableCount}");
                        }
                        else
                        {
                            Logging.UpdateLogFile($"Unable to locate database - Tables: {tableCount}");
                        }
                    }
                    else
                    {
                        Logging.UpdateLogFile($"Unable to connect to database - Tables: {tableCount}");
                    }
                }
                catch (Exception ex)
                {
                    Windows.ShowMessage(
                        $"{L.Instance.__("KEY_MSG_CANNOT_GET_SQL_TABLE_COUNT", databaseName, serverInstance)} {Windows.GetExceptionMessages(ex)}");
                }
                finally
                {
                    // Disconnects only if a connection was actually opened, so a failure before
                    // Connect leaves nothing to close.
                    if (server != null && server.ConnectionContext.IsOpen)
                    {
                        server.ConnectionContext.Disconnect();
                    }

                    Cursor.Current = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                // The inner catch handles everything thrown inside its try, so this catch only
                // sees exceptions from the inner catch or finally blocks, such as a failing
                // message box or Disconnect; its message key still names server instantiation.
                Windows.ShowMessage(
                    $"{L.Instance.__("KEY_MSG_CANNOT_INSTANTIATE_SERVER")} {Windows.GetExceptionMessages(ex)}");
            }

            return tableCount;
        }

        /// <summary>
        /// Returns 1 when the named database has a table called SystemDefaults and 0 otherwise. It
        /// connects directly to databaseName, so a missing database or bad credentials fail at
        /// Connect and are reported by the inner catch, leaving found at 0.
        /// </summary>
        public int VerifyMetTeamDatabase(string serverInstance, string databaseName, string authType, string userName, string password)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** VerifyMetTeamDatabase() **");
            Logging.UpdateLogFile($"Server instance: {serverInstance} Database name: {databaseName}");
            Logging.UpdateLogFile($"Auth type: '{authType}' User name: '{userName}' Password: '********'");
            int found = 0;

            try
            {
                Server server = null;
                try
                {
                    Logging.UpdateLogFile($"Database: '{databaseName}'\nInstance: '{serverInstance}'");

                    Cursor.Current = Cursors.WaitCursor;
                    Logging.UpdateLogFile("Connecting to server instance...");
                    server = new Server(serverInstance);

                    Logging.UpdateLogFile("Logging in to server...");
                    if (authType == "1")
                        server.ConnectionContext.ConnectionString = string.Format(standardConnectionString,
                            serverInstance, databaseName, userName, password);
                    else
                        server.ConnectionContext.ConnectionString = string.Format(trustedConnectionString,
                            serverInstance, databaseName);

                    Logging.UpdateLogFile("Connecting...");
                    server.ConnectionContext.Connect();
                    
                    Logging.UpdateLogFile("Getting database...");
                    Database db = server.Databases[databaseName];

                    Logging.UpdateLogFile("Getting SystemDefaults table...");
                    // Only the table's presence is tested; its columns and rows are not examined.
                    if (db.Tables.Contains("SystemDefaults"))
                    {
                        found = 1;
                        Logging.UpdateLogFile("Database has a SystemDefaults table.");
                    }
                    else
                    {
                        Logging.UpdateLogFile("Database does not have a SystemDefaults table.");
                    }
                }
                catch (Exception ex)
                {
                    Windows.ShowMessage(
                        $"{L.Instance.__("KEY_MSG_CANNOT_LOCATE_SYSDEF_TABLE", databaseName, serverInstance)} {Windows.GetExceptionMessages(ex)}");
                }
                finally
                {
                    // Same cleanup rule as the other methods: disconnect only an open connection,
                    // then restore the default cursor.
                    if (server != null && server.ConnectionContext.IsOpen)
                    {
                        server.ConnectionContext.Disconnect();
                    }
                
                    Cursor.Current = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                Windows.ShowMessage(
                    $"{L.Instance.__("KEY_MSG_CANNOT_INSTANTIATE_SERVER")} {Windows.GetExceptionMessages(ex)}");
            }

            return found;
        }

        /// <summary>
        /// Restores a backup file over a database and returns 1 on success, 0 when parsing,
        /// connecting or the RESTORE fails. Fields: 0 server instance, 1 database name, 2 backup
        /// folder, 3 backup file name, 4 auth type, 5 user, 6 password, and an optional 7 for the
        /// logical file name prefix. The database's existing physical data and log paths are looked
        /// up first so that the restore can MOVE the backup's files onto them.
        /// </summary>
        public int RestoreDatabase(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** RestoreDatabase() **");

            // Declared before the try so the catch at the end can put the backup path, database
            // and instance into its message, even if parsing failed partway and some are still
            // empty.
            string commandText = "";
            string path = "";
            string backup = "";
            string databaseName = "";
            string serverInstance = "";
            // Default prefix for the logical file names inside the backup, used when field 7 is
            // absent.
            string logicalFilenamePrefix = "METTEAM";

            try
            {
                Server server = null;
                try
                {
                    // Fewer than seven fields makes one of the indexes below throw
                    // IndexOutOfRangeException, which the inner catch reports before returning 0.
                    var data = customActionData.Split(';');
                    serverInstance = data[0];
                    databaseName = data[1];
                    path = data[2];
                    backup = data[3];
                    Logging.UpdateLogFile($"Path: '{path}' Backup: '{backup}' Database: '{databaseName}' Instance: '{serverInstance}'");

                    var authType = data[4];
                    var userName = data[5];
                    var password = data[6];
                    Logging.UpdateLogFile($"Auth type: '{authType}' User name: '{userName}' Password: '********'");

                    // Field 7 is optional; an eighth field overrides the default prefix even when
                    // it is empty.
                    if (data.Length >= 8)
                    {
                        logicalFilenamePrefix = data[7];
                    }

                    // The Replace call binds only to the second literal, which holds both
                    // <filename> placeholders, so the prefix is substituted now and string.Format
                    // fills {0} to {3} later. With prefix PFX the clause becomes MOVE N'PFX_Data'
                    // TO N'{2}', MOVE N'PFX_Log' TO N'{3}'. The prefix is literal-escaped because
                    // it ends up inside N'...'.
                    commandText = @"RESTORE DATABASE [{0}] FROM DISK = N'{1}'" 
                                  + @" WITH REPLACE, MOVE N'<filename>_Data' TO N'{2}', MOVE N'<filename>_Log' TO N'{3}';"
                                      .Replace("<filename>", EscapeSqlLiteral(logicalFilenamePrefix));

                    Cursor.Current = Cursors.WaitCursor;
                    Logging.UpdateLogFile("Connecting to server instance...");
                    // The connection below targets master, because a database cannot be restored
                    // while the session is using it, and the target may not exist yet.
                    server = new Server(serverInstance);

                    Logging.UpdateLogFile("Logging in to server...");
                    if (authType == "1")
                        server.ConnectionContext.ConnectionString = string.Format(standardConnectionString,
                            serverInstance, "master", userName, password);
                    else
                        server.ConnectionContext.ConnectionString = string.Format(trustedConnectionString,
                            serverInstance, "master");

                    Logging.UpdateLogFile("Connecting to the server...");
                    server.ConnectionContext.Connect();

                    Logging.UpdateLogFile("Getting master database...");
                    var masterDb = server.Databases["master"];

                    // Looks up the physical path whose logical file name equals the database name
                    // in sys.master_files, which lists files of every database on the instance;
                    // e.g. database Sales matches the row named Sales.
                    var mdfTextCommand = $"SELECT physical_name FROM sys.master_files WHERE name = N'{EscapeSqlLiteral(databaseName)}';";
                    var mdfFilepath = "";
                    try
                    {
                        Logging.UpdateLogFile("Getting data filename: " + mdfTextCommand);
                        var dataSet = masterDb.ExecuteWithResults(mdfTextCommand);

                        // Only the first row's first column is read. If the result has no rows,
                        // Rows[0] throws and the catch below reports it, leaving mdfFilepath
                        // empty; execution continues either way.
                        if (dataSet.Tables.Count > 0)
                        {
                            mdfFilepath = dataSet.Tables[0].Rows[0][dataSet.Tables[0].Columns[0]].ToString();
                            Logging.UpdateLogFile("Result: " + mdfFilepath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                        Windows.ShowMessage(
                            $"{L.Instance.__("KEY_MSG_CANNOT_EXECUTE_COMMAND", mdfTextCommand)} {Windows.GetExceptionMessages(ex)}");
                    }

                    // The log file is looked up under the logical name databaseName_log, e.g.
                    // Sales_log; the same first-row reading and fallback to an empty path apply.
                    var ldfTextCommand = $"SELECT physical_name FROM sys.master_files WHERE name = N'{EscapeSqlLiteral(databaseName)}_log';";
                    var ldfFilepath = "";
                    try
                    {
                        Logging.UpdateLogFile("Getting log filename: " + ldfTextCommand);
                        var dataSet = masterDb.ExecuteWithResults(ldfTextCommand);

                        if (dataSet.Tables.Count > 0)
                        {
                            ldfFilepath = dataSet.Tables[0].Rows[0][dataSet.Tables[0].Columns[0]].ToString();
                            Logging.UpdateLogFile("Result: " + ldfFilepath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                        Windows.ShowMessage(
                            $"{L.Instance.__("KEY_MSG_CANNOT_EXECUTE_COMMAND", ldfTextCommand)} {Windows.GetExceptionMessages(ex)}");
                    }

                    // Restore the database
                    commandText = string.Format(commandText, EscapeSqlIdentifier(databaseName), EscapeSqlLiteral(Path.Combine(path, backup)),
                        EscapeSqlLiteral(mdfFilepath), EscapeSqlLiteral(ldfFilepath));
                    // By this point commandText has {0} filled with the bracket-escaped database
                    // name and {1} to {3} with quote-escaped paths, e.g. folder C:\Bak and file
                    // db.bak give DISK = N'C:\Bak\db.bak'. WITH REPLACE lets the restore overwrite
                    // an existing database of the same name.
                    try
                    {
                        Logging.UpdateLogFile("Restoring database: " + commandText);
                        // The Tables.Count guard skips the result log when the statement returns
                        // no result set.
                        var restoreDataSet = masterDb.ExecuteWithResults(commandText);

                        if (restoreDataSet.Tables.Count > 0)
                        {
                            DataRow row = restoreDataSet.Tables[0].Rows[0];
                            Logging.UpdateLogFile("Result: " + row[restoreDataSet.Tables[0].Columns[0]].ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile("Restore failed: " + Windows.GetExceptionMessages(ex));
                        Windows.ShowMessage(
                            $"{L.Instance.__("KEY_MSG_CANNOT_EXECUTE_COMMAND", commandText)} {Windows.GetExceptionMessages(ex)}");
                        // A failed restore returns 0 at once; the finally block below still
                        // disconnects and resets the cursor.
                        return 0;
                    }

                    Logging.UpdateLogFile("Database restore complete!");
                }
                catch (Exception ex)
                {
                    // Reached for parse, connect or database lookup failures outside the
                    // individual command blocks; path and backup may still be empty if parsing
                    // stopped early.
                    Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_RESTORE_DATABASE", Path.Combine(path, backup), databaseName, serverInstance)}  {Windows.GetExceptionMessages(ex)}");
                    return 0;
                }
                finally
                {
                    if (server != null && server.ConnectionContext.IsOpen)
                    {
                        server.ConnectionContext.Disconnect();
                    }
                    Cursor.Current = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_INSTANTIATE_SERVER")} {Windows.GetExceptionMessages(ex)}");
            }

            // Also reached after the outer catch has handled an exception from the inner catch or
            // finally blocks.
            return 1;
        }

        /// <summary>
        /// Sets two report directory entries in the SystemDefaults table of the target database,
        /// both under one root folder. Fields: 0 server instance, 1 database, 2 root path, 3 auth
        /// type, 4 user, 5 password. Returns 0 only when parsing or connecting fails; a failed
        /// individual UPDATE is shown to the user but the method still ends with 1.
        /// </summary>
        public int UpdateReportPaths(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** UpdateReportPaths() **");

            // Declared before the try so the inner catch can name the database and instance in its
            // message.
            string databaseName = string.Empty;
            string serverInstance = string.Empty;
            string reportRootPath = string.Empty;
            Dictionary<string, string> dataToUpdate = new Dictionary<string, string>();
            string commandText = "";

            try
            {
                Server server = null;

                try
                {
                    // Fewer than six fields makes an index below throw, which the inner catch
                    // reports before returning 0.
                    string[] data = customActionData.Split(';');
                    serverInstance = data[0];
                    databaseName = data[1];
                    reportRootPath = data[2];
                    Logging.UpdateLogFile(string.Format("Server instance: {0} Database name: {1} Root path: {2}", serverInstance, databaseName, reportRootPath));
                    string authType = data[3];                    
                    string userName = data[4];
                    string password = data[5];
                    Logging.UpdateLogFile($"Auth type: '{authType}' User name: '{userName}' Password: '********'");
                    Cursor.Current = Cursors.WaitCursor;

                    server = new Server(serverInstance);

                    if (authType == "1")
                        server.ConnectionContext.ConnectionString = string.Format(standardConnectionString, serverInstance, databaseName, userName, password);
                    else
                        server.ConnectionContext.ConnectionString = string.Format(trustedConnectionString, serverInstance, databaseName);

                    Logging.UpdateLogFile("Connecting...");
                    server.ConnectionContext.Connect();
                    Database db = server.Databases[databaseName];

                    // Each key is a cProperty value and each value the new cValue; with root
                    // D:\Rpt the entries become D:\Rpt\Reports and D:\Rpt\System. The root is
                    // joined with a literal backslash, so a root that already ends in one yields a
                    // doubled backslash.
                    dataToUpdate.Add("Reports - Default Reports directory", reportRootPath + "\\Reports");
                    dataToUpdate.Add("Reports - Default System directory", reportRootPath + "\\System");

                    foreach (KeyValuePair<string, string> item in dataToUpdate)
                    {
                        try
                        {
                            // The value is quote-escaped; the key is used as it stands because it
                            // comes from the constants above. lActive is set to -1, the same value
                            // the version query uses to pick the active Version row.
                            commandText = $"UPDATE SystemDefaults SET cValue='{EscapeSqlLiteral(item.Value)}', lActive=-1 WHERE cProperty='{item.Key}';";
                            Logging.UpdateLogFile("Executing: " + commandText);
                            // An UPDATE that matches no row is not an error in SQL Server, so a
                            // missing cProperty entry changes nothing and raises nothing.
                            var dataSet = db.ExecuteWithResults(commandText);

                            if (dataSet.Tables.Count > 0)
                            {
                                DataRow row = dataSet.Tables[0].Rows[0];
                                Logging.UpdateLogFile("Result: " + row[dataSet.Tables[0].Columns[0]].ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure here is reported for this entry only and the loop moves on
                            // to the next one.
                            Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                            Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_EXECUTE_COMMAND", commandText)} {Windows.GetExceptionMessages(ex)}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                    Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_UPDATE_REPORT_PROPS", databaseName, serverInstance)} {Windows.GetExceptionMessages(ex)}");
                    return 0;
                }
                finally
                {
                    // Cleanup runs on every exit, including the return 0 above.
                    if (server != null && server.ConnectionContext.IsOpen)
                    {
                        server.ConnectionContext.Disconnect();
                    }

                    Cursor.Current = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_INSTANTIATE_SERVER")} {Windows.GetExceptionMessages(ex)}");
            }

            return 1;
        }

        /// <summary>
        /// Same field layout and flow as UpdateReportPaths, but writes the two customer portal
        /// entries; with root D:\Rpt their values become D:\Rpt\Customer Portal and D:\Rpt\System.
        /// </summary>
        public int UpdateCustomerPortalReportPaths(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** UpdateCustomerPortalReportPaths() **");

            string databaseName = string.Empty;
            string serverInstance = string.Empty;
            string reportRootPath = string.Empty;
            Dictionary<string, string> dataToUpdate = new Dictionary<string, string>();
            string commandText = "";

            try
            {
                Server server = null;

                try
                {
                    string[] data = customActionData.Split(';');
                    serverInstance = data[0];
                    databaseName = data[1];
                    reportRootPath = data[2];
                    Logging.UpdateLogFile(string.Format("Server instance: {0} Database name: {1} Root path: {2}", serverInstance, databaseName, reportRootPath));
                    string authType = data[3];
                    string userName = data[4];
                    string password = data[5];
                    Logging.UpdateLogFile($"Auth type: '{authType}' User name: '{userName}' Password: '********'");
                    Cursor.Current = Cursors.WaitCursor;

                    server = new Server(serverInstance);

                    if (authType == "1")
                        server.ConnectionContext.ConnectionString = string.Format(standardConnectionString, serverInstance, databaseName, userName, password);
                    else
                        server.ConnectionContext.ConnectionString = string.Format(trustedConnectionString, serverInstance, databaseName);

                    Logging.UpdateLogFile("Connecting...");
                    server.ConnectionContext.Connect();
                    Database db = server.Databases[databaseName];

                    dataToUpdate.Add("Reports - Customer Portal reports directory", reportRootPath + "\\Customer Portal");
                    // Both this method and UpdateReportPaths write root\System, each under its own
                    // cProperty key.
                    dataToUpdate.Add("Reports - Customer Portal system directory", reportRootPath + "\\System");

                    foreach (KeyValuePair<string, string> item in dataToUpdate)
                    {
                        try
                        {
                            // Same statement shape as in UpdateReportPaths: escaped value,
                            // constant key, lActive set to -1.
                            commandText = $"UPDATE SystemDefaults SET cValue='{EscapeSqlLiteral(item.Value)}', lActive=-1 WHERE cProperty='{item.Key}';";
                            Logging.UpdateLogFile("Executing: " + commandText);
                            DataSet dataSet = db.ExecuteWithResults(commandText);

                            if (dataSet.Tables.Count > 0)
                            {
                                DataRow row = dataSet.Tables[0].Rows[0];
                                Logging.UpdateLogFile("Result: " + row[dataSet.Tables[0].Columns[0]].ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed entry is reported and the loop continues, so the method can
                            // still return 1 after a failed update.
                            Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                            Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_EXECUTE_COMMAND", commandText)} {Windows.GetExceptionMessages(ex)}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                    Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_UPDATE_REPORT_PROPS", databaseName, serverInstance)} {Windows.GetExceptionMessages(ex)}");
                    return 0;
                }
                finally
                {
                    if (server != null && server.ConnectionContext.IsOpen)
                    {
                        server.ConnectionContext.Disconnect();
                    }

                    Cursor.Current = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_INSTANTIATE_SERVER")} {Windows.GetExceptionMessages(ex)}");
            }

            return 1;
        }

        /// <summary>
        /// Writes three folder paths into one row of the MobileConfig table. Fields: 0 server
        /// instance, 1 database, 2 check-out root, 3 check-in root, 4 shared-files UNC path, 5 auth
        /// type, 6 user, 7 password. Returns 0 on a parse or connect failure; a failed UPDATE is
        /// shown to the user but the method still ends with 1.
        /// </summary>
        public int UpdateMobilePaths(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** UpdateMobilePaths() **");
            try
            {
                Server server = null;
                string databaseName = string.Empty;
                string serverInstance = string.Empty;

                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    // Fewer than eight fields makes an index below throw, which the inner catch
                    // reports before returning 0.
                    string[] data = customActionData.Split(';');
                    serverInstance = data[0];
                    databaseName = data[1];
                    string checkOutPath = data[2];
                    string checkInpath = data[3];
                    string metCalShare = data[4];
                    Logging.UpdateLogFile("Server instance: " + serverInstance + " Database name: " + databaseName);
                    Logging.UpdateLogFile("Check Out path: " + checkOutPath);
                    Logging.UpdateLogFile("Check In path: " + checkInpath);
                    Logging.UpdateLogFile("MET/CAL shared UNC path: " + metCalShare);
                    string authType = data[5];
                    string userName = data[6];
                    string password = data[7];
                    Logging.UpdateLogFile("Auth type: '" + authType + "' User name: '" + userName + "' Password: '********'");

                    // Appends a Mobile subfolder and normalises to exactly one trailing backslash,
                    // e.g. C:\Out\ and C:\Out both become C:\Out\Mobile\. The shared path only
                    // gets the trailing-backslash normalisation, e.g. \\srv\share becomes
                    // \\srv\share\.
                    checkOutPath = Path.Combine(checkOutPath, "Mobile").TrimEnd('\\') + "\\";
                    checkInpath = Path.Combine(checkInpath, "Mobile").TrimEnd('\\') + "\\";
                    metCalShare = metCalShare.TrimEnd('\\') + "\\";

                    server = new Server(serverInstance);
                    // Same rule as elsewhere: "1" selects the SQL login template, anything else
                    // integrated security.
                    server.ConnectionContext.ConnectionString = authType == "1" 
                        ? string.Format(standardConnectionString, serverInstance, databaseName, userName, password) 
                        : string.Format(trustedConnectionString, serverInstance, databaseName);

                    Logging.UpdateLogFile("Connecting...");
                    server.ConnectionContext.Connect();
                    Database db = server.Databases[databaseName];
                    string commandText = string.Empty;

                    try
                    {
                        // The table name and the row identifier are fixed format arguments, so
                        // only the three paths are escaped. The WHERE clause targets a single
                        // configuration row by its fixed identifier; if no row has it, nothing
                        // changes and no error is raised.
                        commandText = string.Format("UPDATE {0} SET cCheckOutDirectory='{1}',cCheckInDirectory='{2}', cMetCalSharedFilesDirectory='{3}' WHERE nMobileConfigUID='{4}';", "MobileConfig", EscapeSqlLiteral(checkOutPath), EscapeSqlLiteral(checkInpath), EscapeSqlLiteral(metCalShare), "B4934890-7950-41B3-B093-4BFC6D4B4A51");
                        Logging.UpdateLogFile("Executing: " + commandText);
                        var dataSet = db.ExecuteWithResults(commandText);

                        if (dataSet.Tables.Count > 0)
                        {
                            DataRow row = dataSet.Tables[0].Rows[0];
                            Logging.UpdateLogFile(string.Format("Result: {0}", row[dataSet.Tables[0].Columns[0]]));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                        Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_EXECUTE_COMMAND", commandText)} {Windows.GetExceptionMessages(ex)}");
                    }
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                    Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_UPDATE_MOBILE_PROPS", databaseName, serverInstance)} {Windows.GetExceptionMessages(ex)}");
                    return 0;
                }
                finally
                {
                    // Cleanup runs on every exit, including the return 0 in the catch above.
                    if (server != null && server.ConnectionContext.IsOpen)
                    {
                        server.ConnectionContext.Disconnect();
                    }

                    Cursor.Current = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_INSTANTIATE_SERVER")} {Windows.GetExceptionMessages(ex)}");
            }

            return 1;
        }

        /// <summary>
        /// Sets the import data and import files directories in SystemDefaults. Fields: 0 server
        /// instance, 1 database, 2 root path, 3 auth type, 4 user, 5 password. With root D:\App the
        /// values become D:\App\Import\Data and D:\App\Import\Files; return rules match
        /// UpdateReportPaths.
        /// </summary>
        public int UpdateImportPaths(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** UpdateImportPaths() **");

            string databaseName = string.Empty;
            string serverInstance = string.Empty;
            string reportRootPath = string.Empty;
            Dictionary<string, string> dataToUpdate = new Dictionary<string, string>();
            string commandText = "";

            try
            {
                Server server = null;
                try
                {
                    var data = customActionData.Split(';');
                    serverInstance = data[0];
                    databaseName = data[1];
                    reportRootPath = data[2];
                    Logging.UpdateLogFile($"Server instance: {serverInstance} Database name: {databaseName}");
                    Logging.UpdateLogFile($"Import path: {reportRootPath}");
                    var authType = data[3];
                    var userName = data[4];
                    var password = data[5];
                    Logging.UpdateLogFile($"Auth type: '{authType}' User name: '{userName}' Password: '********'");
                    Cursor.Current = Cursors.WaitCursor;

                    server = new Server(serverInstance);

                    if (authType == "1")
                        server.ConnectionContext.ConnectionString = string.Format(standardConnectionString,
                            serverInstance, databaseName, userName, password);
                    else
                        server.ConnectionContext.ConnectionString = string.Format(trustedConnectionString,
                            serverInstance, databaseName);

                    Logging.UpdateLogFile("Connecting...");
                    server.ConnectionContext.Connect();
                    Database db = server.Databases[databaseName];

                    dataToUpdate.Add("Import - Data Directory", reportRootPath + "\\Import\\Data");
                    dataToUpdate.Add("Import - Files Directory", reportRootPath + "\\Import\\Files");

                    foreach (KeyValuePair<string, string> item in dataToUpdate)
                    {
                        try
                        {
                            // Same statement shape as the report path updates: escaped value,
                            // constant key, lActive set to -1.
                            commandText = $"UPDATE SystemDefaults SET cValue='{EscapeSqlLiteral(item.Value)}', lActive=-1 WHERE cProperty='{item.Key}';";
                            Logging.UpdateLogFile("Executing: " + commandText);
                            var dataSet = db.ExecuteWithResults(commandText);

                            if (dataSet.Tables.Count > 0)
                            {
                                DataRow row = dataSet.Tables[0].Rows[0];
                                Logging.UpdateLogFile("Result: " + row[dataSet.Tables[0].Columns[0]].ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed entry is reported and the loop continues with the other
                            // one.
                            Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                            Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_EXECUTE_COMMAND", commandText)} {Windows.GetExceptionMessages(ex)}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                    Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_UPDATE_IMPORT_PROPS", databaseName, serverInstance)} {Windows.GetExceptionMessages(ex)}");
                    return 0;
                }
                finally
                {
                    if (server != null && server.ConnectionContext.IsOpen)
                    {
                        server.ConnectionContext.Disconnect();
                    }

                    Cursor.Current = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_INSTANTIATE_SERVER")} {Windows.GetExceptionMessages(ex)}");
            }

            return 1;
        }

        /// <summary>
        /// Stores a serial number and an encrypted install date on the active rows of the Servers
        /// table, first copying the previous serial number into another column. Fields: 0 server
        /// instance, 1 database, 2 serial number, 3 auth type, 4 user, 5 password. A failure of the
        /// final UPDATE, of parsing or connecting, or one reaching the outer catch returns 0; a
        /// failure of the copy step does not.
        /// </summary>
        public int UpdateServerSerialNumberAndInstallDate(string customActionData)
        {
            Logging.UpdateLogFile("**********************************************");
            Logging.UpdateLogFile("** UpdateServerSerialNumberAndInstallDate() **");

            string databaseName = string.Empty;
            string serverInstance = string.Empty;
            string serialNumber = string.Empty;
            string installDate = string.Empty;

            try
            {
                Server server = null;

                try
                {
                    string[] data = customActionData.Split(';');
                    serverInstance = data[0];
                    databaseName = data[1];
                    // The serial is upper-cased before use, so it is stored and passed to Encrypt
                    // in upper case; e.g. ab12 becomes AB12.
                    serialNumber = data[2].ToUpper();
                    // Today's date is taken from the UTC clock and formatted yyyy-MM-dd, so near
                    // midnight it can differ from the local date; the upper-cased serial is passed
                    // as Encrypt's second argument.
                    installDate = Encryption.Encrypt(DateTime.UtcNow.ToString("yyyy-MM-dd"), serialNumber, "SALT_PLACEHOLDER", "IV_PLACEHOLDER16");
                    // The serial number and the encrypted date are written to the log in full.
                    Logging.UpdateLogFile("Server instance: " + serverInstance + " Database name: " + databaseName + " Serial number: " + serialNumber + " InstallDate: " + installDate);
                    string authType = data[3];
                    string userName = data[4];
                    string password = data[5];
                    Logging.UpdateLogFile("Auth type: '" + authType + "' User name: '" + userName + "' Password: '********'");
                    Cursor.Current = Cursors.WaitCursor;

                    server = new Server(serverInstance);

                    if (authType == "1")
                        server.ConnectionContext.ConnectionString = string.Format(standardConnectionString, serverInstance, databaseName, userName, password);
                    else
                        server.ConnectionContext.ConnectionString = string.Format(trustedConnectionString, serverInstance, databaseName);

                    Logging.UpdateLogFile("Connecting...");
                    server.ConnectionContext.Connect();
                    Database db = server.Databases[databaseName];
                    // Reads the current serial before overwriting it; this copy must run before
                    // the final UPDATE or the old value would be lost.
                    string commandText = @"SELECT cReferenceNumber FROM Servers WHERE cStatus='Active'";

                    try
                    {
                        Logging.UpdateLogFile("Getting current value: " + commandText);
                        var dataSet = db.ExecuteWithResults(commandText);

                        // Only the first active row is read. If no row has cStatus='Active',
                        // Rows[0] throws, the catch below reports it, and the method still goes on
                        // to the final UPDATE.
                        if (dataSet.Tables.Count > 0)
                        {
                            DataRow row = dataSet.Tables[0].Rows[0];
                            var currentSerialNumber = row[dataSet.Tables[0].Columns[0]].ToString();
                            Logging.UpdateLogFile("Result: " + currentSerialNumber);

                            // A NULL current serial reads as an empty string through
                            // DBNull.ToString, so NULL and empty both skip the copy and
                            // cExportAction keeps its previous contents.
                            if (!string.IsNullOrEmpty(currentSerialNumber))
                            {
                                // Updates every row with cStatus='Active', not only the row read
                                // above.
                                commandText = "UPDATE Servers SET cExportAction='" + EscapeSqlLiteral(currentSerialNumber) + "' WHERE cStatus='Active';";

                                try
                                {
                                    Logging.UpdateLogFile("Executing: " + commandText);
                                    var updateDs = db.ExecuteWithResults(commandText);

                                    if (updateDs.Tables.Count > 0)
                                    {
                                        DataRow updateRow = updateDs.Tables[0].Rows[0];
                                        Logging.UpdateLogFile("Result: " + updateRow[updateDs.Tables[0].Columns[0]].ToString());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                                    Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_EXECUTE_COMMAND", commandText)} {Windows.GetExceptionMessages(ex)}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                        Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_EXECUTE_COMMAND", commandText)} {Windows.GetExceptionMessages(ex)}");
                    }

                    // Writes the new serial to cReferenceNumber and the encrypted date to
                    // cExportLocation on every active row.
                    commandText = "UPDATE Servers SET cReferenceNumber='" + EscapeSqlLiteral(serialNumber) + "', cExportLocation='" + EscapeSqlLiteral(installDate) + "' WHERE cStatus='Active';";

                    try
                    {
                        Logging.UpdateLogFile("Executing: " + commandText);
                        var dataSet = db.ExecuteWithResults(commandText);

                        if (dataSet.Tables.Count > 0)
                        {
                            DataRow row = dataSet.Tables[0].Rows[0];
                            Logging.UpdateLogFile(string.Format("Result: {0}", row[dataSet.Tables[0].Columns[0]]));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                        Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_EXECUTE_COMMAND", commandText)} {Windows.GetExceptionMessages(ex)}");
                        // A failure of this final update returns 0, while failures of the read and
                        // copy steps above only report and continue.
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                    Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_UPDATE_SERNUM_DATE_PROPS", databaseName, serverInstance)} {Windows.GetExceptionMessages(ex)}");
                    return 0;
                }
                finally
                {
                    if (server != null && server.ConnectionContext.IsOpen)
                    {
                        server.ConnectionContext.Disconnect();
                    }

                    Cursor.Current = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_INSTANTIATE_SERVER")} {Windows.GetExceptionMessages(ex)}");
                // Unlike the other update methods, an exception reaching this outer catch returns
                // 0 here.
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Packs the arguments into the semicolon layout that VerifyMetTeamDatabaseVersion parses
        /// and returns its result both as the return value and through result. An argument
        /// containing a semicolon shifts every later field.
        /// </summary>
        public int VerifyMetTeamDatabaseVersion3(string server, string database, string version, string auth, string userName, string password, out int result)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** VerifyMetTeamDatabaseVersion3() **");
            result = VerifyMetTeamDatabaseVersion($"{server};{database};{version};{auth};{userName};{password}");
            return result;
        }

        /// <summary>
        /// Same packing as VerifyMetTeamDatabaseVersion3 without the out parameter; the password
        /// travels inside the packed string, which the callee logs only after MaskPassword.
        /// </summary>
        public int VerifyMetTeamDatabaseVersion2(string server, string database, string version, string auth, string userName, string password)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** VerifyMetTeamDatabaseVersion2() **");
            return VerifyMetTeamDatabaseVersion($"{server};{database};{version};{auth};{userName};{password}");
        }

        /// <summary>
        /// Compares the active row of the Version table with an expected version string and returns
        /// 1 on a match, else 0. Fields: 0 server instance, 1 database, 2 expected version, 3 auth
        /// type, 4 user, 5 password. Query and connection failures are only logged, not shown, and
        /// the result is then written to the registry whether or not the check succeeded.
        /// </summary>
        public int VerifyMetTeamDatabaseVersion(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** VerifyMetTeamDatabaseVersion() **");
            // Field 5 is the password, so it is masked before the whole string is logged.
            Logging.UpdateLogFile($"customActionData: {MaskPassword(customActionData, 5)}");
            int result = 0;

            try
            {
                // Declared outside the inner try so its catch can name the database and instance
                // in the log line.
                Server server = null;
                Database db;
                DataSet dataSet;
                string serverInstance = "";
                string databaseName = "";
                string expectedVersion = "";

                try
                {
                    var data = customActionData.Split(';');
                    serverInstance = data[0];
                    databaseName = data[1];
                    expectedVersion = data[2];
                    Logging.UpdateLogFile($"Database: '{databaseName}' Instance: '{serverInstance}' Expected version: '{expectedVersion}'");

                    var authType = data[3];
                    var userName = data[4];
                    var password = data[5];
                    Logging.UpdateLogFile($"Auth type: '{authType}' User name: '{userName}' Password: '********'");

                    Cursor.Current = Cursors.WaitCursor;
                    Logging.UpdateLogFile("Connecting to server instance...");
                    server = new Server(serverInstance);

                    Logging.UpdateLogFile("Logging in to server...");
                    if (authType == "1")
                        server.ConnectionContext.ConnectionString = string.Format(standardConnectionString,
                            serverInstance, databaseName, userName, password);
                    else
                        server.ConnectionContext.ConnectionString = string.Format(trustedConnectionString,
                            serverInstance, databaseName);

                    Logging.UpdateLogFile("Connecting...");
                    server.ConnectionContext.Connect();

                    Logging.UpdateLogFile("Getting database...");
                    db = server.Databases[databaseName];

                    try
                    {
                        Logging.UpdateLogFile("Querying active version record...");
                        // Only the first row with lActive=-1 is used when several match; the query
                        // has no ORDER BY, so which row comes first is up to the server.
                        dataSet = db.ExecuteWithResults("SELECT cVersion FROM Version WHERE lActive=-1;");

                        if (dataSet.Tables.Count > 0)
                        {
                            DataTable table = dataSet.Tables[0];

                            // Each level of the result is checked before indexing, so an empty
                            // result is logged and result stays 0 instead of throwing.
                            if (table.Rows.Count > 0)
                            {
                                DataRow row = table.Rows[0];
                                if (row.Table.Columns.Count > 0)
                                {
                                    DataColumn col = row.Table.Columns[0];
                                    var databaseVersion = row[col].ToString();
                                    Logging.UpdateLogFile($"Database version: {databaseVersion}");
                                    Logging.UpdateLogFile($"Expected version: {expectedVersion}");
                                    // OrdinalIgnoreCase compares characters without culture rules,
                                    // so 3.1a matches 3.1A, but 3.1 does not match 3.1.0 or a
                                    // value with trailing spaces.
                                    var isMatch = databaseVersion.Equals(expectedVersion,
                                        StringComparison.OrdinalIgnoreCase);
                                    Logging.UpdateLogFile($"Match: {isMatch}");
                                    result = isMatch ? 1 : 0;
                                }
                                else
                                {
                                    Logging.UpdateLogFile("There were no columns in the query result!");
                                }
                            }
                            else
                            {
                                Logging.UpdateLogFile("There were no rows in the query result!");
                            }
                        }
                        else
                        {
                            Logging.UpdateLogFile("There were no tables in the query result!");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile($"Unable to execute the query 'SELECT cVersion FROM Version WHERE lActive=-1;': {Windows.GetExceptionMessages(ex)}");
                    }
                }
                catch (Exception ex)
                {
                    // Catches parse, connect and database lookup failures; result stays 0 and is
                    // still written to the registry below.
                    Logging.UpdateLogFile($"Unable to locate the Version table in database '{databaseName}' in the SQL Server instance '{serverInstance}': {Windows.GetExceptionMessages(ex)}");
                }
                finally
                {
                    if (server != null && server.ConnectionContext.IsOpen)
                    {
                        server.ConnectionContext.Disconnect();
                    }

                    Cursor.Current = Cursors.Default;
                }

                // Store the result in the registry
                try
                {                    
                    Logging.UpdateLogFile("Writing result to 'SOFTWARE\\Fluke\\METTEAM\\MySettings' key in the registry...");
                    // Runs after the finally above, so the database connection is already closed.
                    // CreateSubKey opens or creates the key under HKEY_LOCAL_MACHINE, which needs
                    // write access there; a failure is only logged. The value is stored as the
                    // string "1" or "0".
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Fluke\\METTEAM\\MySettings"))
                    {
                        key.SetValue("DB_VERSION_RESULT", $"{result}");
                    }
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile($"Unable to write result to the 'SOFTWARE\\Fluke\\METTEAM\\MySettings' key in the registry: {Windows.GetExceptionMessages(ex)}");
                }
            }
            catch (Exception ex)
            {
                // Only exceptions from the inner catch or finally blocks reach here, since both
                // inner tries handle their own.
                Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_INSTANTIATE_SERVER")} {Windows.GetExceptionMessages(ex)}");
            }

            // The returned value matches what was written to the registry when that write
            // succeeded.
            Logging.UpdateLogFile($"Returning: {result}");
            return result;
        }

        /// <summary>
        /// Makes a Windows account db_owner of a database, creating its server login and database
        /// user when they are missing. Fields: 0 server instance, 1 database, 2 owner account, 3
        /// computer name, 4 auth type, 5 user, 6 password. When SQL Server runs on another machine,
        /// built-in local accounts are first mapped to accounts that machine can resolve. Returns 0
        /// for a blank owner, an unparsable account name, or a parse or connect failure.
        /// </summary>
        public int SetDatabaseOwner(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** SetDatabaseOwner() **");
            Logging.UpdateLogFile("customActionData: " + MaskPassword(customActionData, 6));

            string db = string.Empty;
            string inst = string.Empty;
            string textCommand = string.Empty;
            StringBuilder sb = new StringBuilder();
            // The placeholders are {0}, the owner as a quoted literal, {1}, the database as a
            // bracketed identifier, and {2}, the owner as a bracketed identifier; each gets its
            // own escaping when formatted. The login check reads master's syslogins by three-part
            // name, so it works from any current database.
            sb.Append(@"IF NOT EXISTS (SELECT loginname FROM [master].[dbo].[syslogins] WHERE loginname = N'{0}')" + Environment.NewLine);
            sb.Append("BEGIN" + Environment.NewLine);
            sb.Append(@"CREATE LOGIN [{2}] FROM WINDOWS WITH DEFAULT_DATABASE=[master]" + Environment.NewLine);
            sb.Append("END" + Environment.NewLine);

            // USE switches to the target database before the user check, since
            // sys.database_principals is per database. The user and the db_owner membership are
            // created together, so an existing user with that name gets no role change.
            sb.Append(@"USE [{1}];" + Environment.NewLine);
            sb.Append(@"IF NOT EXISTS (SELECT * FROM [sys].[database_principals] WHERE name = N'{0}')" + Environment.NewLine);
            sb.Append("BEGIN" + Environment.NewLine);
            sb.Append(@"CREATE USER [{2}] FOR LOGIN [{2}]" + Environment.NewLine);
            sb.Append(@"EXEC sp_addrolemember N'db_owner', N'{0}'" + Environment.NewLine);
            sb.Append("END" + Environment.NewLine);

            textCommand = sb.ToString();
            Logging.UpdateLogFile("Raw command: " + textCommand);

            try
            {
                Server server = null;
                try
                {
                    // Fewer than seven fields makes an index below throw, which the inner catch
                    // reports before returning 0.
                    string[] data = customActionData.Split(';');
                    inst = data[0];
                    db = data[1];
                    string owner = data[2];
                    string computerName = data[3];
                    Logging.UpdateLogFile("Server instance: " + inst);
                    Logging.UpdateLogFile("Database name: " + db);
                    Logging.UpdateLogFile("Owner name: " + owner);
                    Logging.UpdateLogFile("Computer name: " + computerName);
                    string authType = data[4];
                    string userName = data[5];
                    string password = data[6];
                    Logging.UpdateLogFile("Auth type: '" + authType + "' User name: '" + userName + "' Password: '********'");

                    // A blank or whitespace owner stops here with 0, before any account lookup or
                    // connection.
                    if (string.IsNullOrWhiteSpace(owner))
                    {
                        Logging.UpdateLogFile("Error: No owner specified!!");
                        Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_SET_DB_OWNER_NONE")}");
                        return 0;
                    }

                    // SQL Server must be able map the specified user
                    // to the respective SID on Server
                    if (!inst.Contains(computerName))
                    {
                        // Reached when the instance string does not contain the computer name;
                        // e.g. instance PC1\SQLEXPRESS with computer PC1 counts as the same
                        // machine and skips this block. The test is a case-sensitive substring
                        // check, so an instance given by address or in different letter case also
                        // lands here.
                        Logging.UpdateLogFile("MET/TEAM and SQL Server are on different machines!");

                        // Determine the machine account names
                        // Get the LOCAL SERVICE account name
                        var translatedId = Windows.TranslateSecurityIdentifier("NT AUTHORITY\\LOCAL SERVICE");
                        // Each translated name is split at the backslash and must give exactly two
                        // parts; anything else returns 0 without connecting. The first part of the
                        // LOCAL SERVICE name becomes domainName, used below to recognise built-in
                        // accounts in the owner string.
                        var localServiceParts = translatedId.Split('\\');
                        if (localServiceParts.Length != 2)
                        {
                            Logging.UpdateLogFile("Error: Unable to parse LOCAL SERVICE account: " + translatedId);
                            return 0;
                        }
                        string domainName = localServiceParts[0];
                        string machineNameLocalService = localServiceParts[1];

                        // Get the LOCAL SYSTEM account name
                        translatedId = Windows.TranslateSecurityIdentifier("NT AUTHORITY\\SYSTEM");
                        var localSystemParts = translatedId.Split('\\');
                        if (localSystemParts.Length != 2)
                        {
                            Logging.UpdateLogFile("Error: Unable to parse LOCAL SYSTEM account: " + translatedId);
                            return 0;
                        }
                        string machineNameLocalSystem = localSystemParts[1];

                        // Get the NETWORK SERVICE account name
                        translatedId = Windows.TranslateSecurityIdentifier("NT AUTHORITY\\NETWORK SERVICE");
                        var networkServiceParts = translatedId.Split('\\');
                        if (networkServiceParts.Length != 2)
                        {
                            Logging.UpdateLogFile("Error: Unable to parse NETWORK SERVICE account: " + translatedId);
                            return 0;
                        }
                        string machineNameNetworkService = networkServiceParts[1];

                        // Only owners containing that authority part or IIS APPPOOL are remapped;
                        // any other owner passes unchanged to the translation below.
                        if (owner.Contains(domainName) || owner.Contains("IIS APPPOOL"))
                        {
                            // Get the ANONYMOUS account name
                            if (owner.Contains(machineNameLocalService))
                            {
                                // Checked before the SYSTEM and NETWORK SERVICE branch, so an
                                // owner containing the LOCAL SERVICE account name takes this
                                // branch even if it also contains another name.
                                translatedId = Windows.TranslateSecurityIdentifier("NT AUTHORITY\\ANONYMOUS LOGON");
                                owner = translatedId;
                            }
                            // Get the LOCAL SYSTEM and NETWORK SERVICE account names
                            else if (owner.Contains(machineNameLocalSystem) || owner.Contains("IIS APPPOOL") || owner.Contains(machineNameNetworkService))
                            {
                                // Get the domain name
                                Logging.UpdateLogFile("Getting domain name...");
                                // These accounts act on the network as the computer account,
                                // written domain\computer$; e.g. domain CORP and computer PC1 give
                                // CORP\PC1$.
                                var userDomainName = Environment.UserDomainName;
                                Logging.UpdateLogFile("Domain: " + userDomainName);
                                owner = $"{userDomainName}\\{computerName}$";
                            }
                        }
                    }

                    // Convert the identifier into an account name
                    owner = Windows.TranslateSecurityIdentifier(owner);
                    Logging.UpdateLogFile("New owner name: " + owner);

                    Cursor.Current = Cursors.WaitCursor;
                    // Fills the template: {0} gets the owner with quotes doubled, {1} the database
                    // and {2} the owner with closing brackets doubled; e.g. owner CORP\PC1$ gives
                    // N'CORP\PC1$' and [CORP\PC1$].
                    textCommand = string.Format(textCommand, EscapeSqlLiteral(owner), EscapeSqlIdentifier(db), EscapeSqlIdentifier(owner));
                    Logging.UpdateLogFile("Final command: " + textCommand);
                    // The connection targets the database itself; the script still reaches master
                    // through its three-part name.
                    server = new Server(inst);

                    if (authType == "1")
                        server.ConnectionContext.ConnectionString = string.Format(standardConnectionString,
                            inst, db, userName, password);
                    else
                        server.ConnectionContext.ConnectionString = string.Format(trustedConnectionString,
                            inst, db);

                    Logging.UpdateLogFile("Connecting...");
                    server.ConnectionContext.Connect();
                    Database sqldb = server.Databases[db];

                    try
                    {
                        Logging.UpdateLogFile("Executing: " + textCommand);
                        // The whole script runs as one batch; a failure is shown but not rethrown,
                        // so the method still returns 1.
                        var ds = sqldb.ExecuteWithResults(textCommand);

                        if (ds.Tables.Count > 0)
                        {
                            DataRow row = ds.Tables[0].Rows[0];
                            Logging.UpdateLogFile($"Result: {row[ds.Tables[0].Columns[0]]}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                        Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_EXECUTE_COMMAND", textCommand)} {Windows.GetExceptionMessages(ex)}");
                    }
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Failed: " + Windows.GetExceptionMessages(ex));
                    Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_SET_DB_OWNER", db, inst)} {Windows.GetExceptionMessages(ex)}");
                    return 0;
                }
                finally
                {
                    // Cleanup runs on every exit, including the early returns of 0 above.
                    if (server != null && server.ConnectionContext.IsOpen)
                    {
                        server.ConnectionContext.Disconnect();
                    }

                    Cursor.Current = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_INSTANTIATE_SERVER")} {Windows.GetExceptionMessages(ex)}");
            }

            return 1;
        }

        public int CheckSqlServerEdition(string serverInstance, string expectedEdition, string authType, string userName, string password)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** CheckSqlServerEdition() **");
            int result = 0;

            try
            {
                Server server = null;
                Database db;
                DataSet dataSet;
                // Fixed to master, which exists on every instance, so only the login itself must
                // succeed.
                var databaseName = "master";                

                Logging.UpdateLogFile($"Server: '{serverInstance}' Expected edition: '{expectedEdition}'");
                Logging.UpdateLogFile($"Auth type: '{authType}' User name: '{userName}' Password: '********'");

                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    Logging.UpdateLogFile("Connecting to server instance...");
                    server = new Server(serverInstance);

                    Logging.UpdateLogFile("Logging in to server...");
                    if (authType == "1")
                        server.ConnectionContext.ConnectionString = string.Format(standardConnectionString,
                            serverInstance, databaseName, userName, password);
                    else
                        server.ConnectionContext.ConnectionString = string.Format(trustedConnectionString,
                            serverInstance, databaseName);

                    Logging.UpdateLogFile("Connecting...");
                    server.ConnectionContext.Connect();

                    Logging.UpdateLogFile("Getting database...");
                    db = server.Databases[databaseName];

                    try
                    {
                        Logging.UpdateLogFile("Querying edition information...");
                        dataSet = db.ExecuteWithResults("SELECT @@Version;");

                        if (dataSet.Tables.Count > 0)
                        {
                            DataTable table = dataSet.Tables[0];

                            if (table.Rows.Count > 0)
                            {
                                DataRow row = table.Rows[0];
                                if (row.Table.Columns.Count > 0)
                                {
                                    DataColumn col = row.Table.Columns[0];
                                    var databaseEdition = row[col].ToString();
                                    Logging.UpdateLogFile($"Database edition: {databaseEdition}");
                                    Logging.UpdateLogFile($"Comparison edition: {expectedEdition}");
                                    // Both sides are upper-cased before a substring test; e.g.
                                    // expected express matches text containing Express Edition.
                                    var isMatch = databaseEdition.ToUpper().Contains(expectedEdition.ToUpper());
                                    Logging.UpdateLogFile($"Match: {isMatch}");
                                    result = isMatch ? 1 : 0;
                                }
                                else
                                {
                                    Logging.UpdateLogFile("There were no columns in the query result!");
                                }
                            }
                            else
                            {
                                Logging.UpdateLogFile("There were no rows in the query result!");
                            }
                        }
                        else
                        {
                            Logging.UpdateLogFile("There were no tables in the query result!");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile($"Unable to execute the query 'SELECT @@Version;': {Windows.GetExceptionMessages(ex)}");
                    }
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile($"Unable to locate the table in database '{serverInstance}' in the SQL Server instance '{serverInstance}': {Windows.GetExceptionMessages(ex)}");
                }
                finally
                {
                    if (server != null && server.ConnectionContext.IsOpen)
                    {
                        server.ConnectionContext.Disconnect();
                    }

                    Cursor.Current = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                Windows.ShowMessage($"{L.Instance.__("KEY_MSG_CANNOT_INSTANTIATE_SERVER")} {Windows.GetExceptionMessages(ex)}");
            }

            // Logged and returned whether the check matched, did not match or failed outright;
            // every outcome except a match gives 0.
            Logging.UpdateLogFile($"Returning: {result}");
            return result;
        }

        #endregion
    }
}
