/*
 * Wraps SQL Server Management Objects to write full, differential, transaction-log and compressed
 * full backups of a database to a file, and to restore a database or a log from such a file. Each
 * public method builds a new Backup or Restore object, points it at one file device, sets the
 * options for its kind and runs it against the given server. All of them except the compressed
 * backup attach the shared console handlers, so progress and completion messages appear on the
 * console. Only the Name of the passed Database is read.
 */
using System;
using Microsoft.SqlServer.Management.Smo;

namespace InstallerUtilities
{
    static class SQLServer
    {
        /// <summary>
        /// Label stamped on every backup set these methods write, so sets of all kinds in one file
        /// share this name.
        /// </summary>
        static string BackupSetName = "VELLAVAN Installer Utilities database backup";
        public static void BackupDatabaseFull(Microsoft.SqlServer.Management.Smo.Server myServer, Database myDatabase, String backupFileName)
        {
            Backup bu = new Backup();
            bu.Action = BackupActionType.Database;
            bu.Database = myDatabase.Name;
            bu.Devices.AddDevice(backupFileName, DeviceType.File);
            bu.BackupSetName = BackupSetName;


            bu.BackupSetDescription = "Full Backup";
            // DateTime.Today is midnight, so a backup taken at 23:00 expires after about nine days
            // and one hour, not a full ten days.
            bu.ExpirationDate = DateTime.Today.AddDays(10);
            // False appends this set to the file instead of overwriting the sets already in it, so
            // repeated backups to one path accumulate.
            bu.Initialize = false;
            bu.PercentComplete += new PercentCompleteEventHandler(CompletionStatusInPercent);
            bu.Complete += new Microsoft.SqlServer.Management.Common.ServerMessageEventHandler(Backup_Completed);
            // The progress and completion handlers fire while this call is running.
            bu.SqlBackup(myServer);
        }

        public static void BackupDatabaseDifferential(Microsoft.SqlServer.Management.Smo.Server myServer, Database myDatabase, String backupFileName)
        {
            Backup bu = new Backup();
            bu.Action = BackupActionType.Database;
            bu.Database = myDatabase.Name;
            bu.Devices.AddDevice(backupFileName, DeviceType.File);
            bu.BackupSetName = BackupSetName;
            bu.BackupSetDescription = "Differential Backup";
            bu.ExpirationDate = DateTime.Today.AddDays(10);
            bu.Initialize = false;
            // Incremental turns the database action into a differential backup, holding only
            // changes since the last full backup, so a full backup must exist first.
            bu.Incremental = true;
            bu.PercentComplete += new PercentCompleteEventHandler(CompletionStatusInPercent);
            bu.Complete += new Microsoft.SqlServer.Management.Common.ServerMessageEventHandler(Backup_Completed);
            bu.SqlBackup(myServer);
        }

        public static void BackupDatabaseLog(Microsoft.SqlServer.Management.Smo.Server myServer, Database myDatabase, String backupFileName)
        {
            Backup bu = new Backup();
            // The log action backs up the transaction log, which requires the database to use the
            // full or bulk-logged recovery model.
            bu.Action = BackupActionType.Log;
            bu.Database = myDatabase.Name;
            bu.Devices.AddDevice(backupFileName, DeviceType.File);
            bu.BackupSetName = BackupSetName;
            bu.BackupSetDescription = "Log Backup";
            bu.ExpirationDate = DateTime.Today.AddDays(10);
            bu.Initialize = false;
            bu.PercentComplete += new PercentCompleteEventHandler(CompletionStatusInPercent);
            bu.Complete += new Microsoft.SqlServer.Management.Common.ServerMessageEventHandler(Backup_Completed);
            bu.SqlBackup(myServer);
        }

        public static void BackupDatabaseFullWithCompression(Microsoft.SqlServer.Management.Smo.Server myServer, Database myDatabase, String backupFileName)
        {
            Backup bu = new Backup();
            bu.Action = BackupActionType.Database;
            bu.Database = myDatabase.Name;
            // Only this variant turns compression on. It sets no expiration, leaves Initialize at
            // its default and attaches no handlers, so it reports nothing to the console.
            bu.CompressionOption = BackupCompressionOptions.On;
            bu.Devices.AddDevice(backupFileName, DeviceType.File);
            bu.BackupSetName = BackupSetName;
            bu.BackupSetDescription = "Full Backup with Compression";
            bu.SqlBackup(myServer);
        }

        private static void CompletionStatusInPercent(object sender, PercentCompleteEventArgs args)
        {
            // Clearing the console before each update keeps a single progress line on screen
            // instead of a growing list.
            Console.Clear();
            Console.WriteLine("Percent completed: {0}%.", args.Percent);
        }
        private static void Backup_Completed(object sender, Microsoft.SqlServer.Management.Common.ServerMessageEventArgs args)
        {
            Console.WriteLine("Hurray...Backup completed.");
            // Prints the message text the server sent with the completion event.
            Console.WriteLine(args.Error.Message);
        }

        private static void Restore_Completed(object sender, Microsoft.SqlServer.Management.Common.ServerMessageEventArgs args)
        {
            Console.WriteLine("Hurray...Restore completed.");
            Console.WriteLine(args.Error.Message);
        }

        public static void RestoreDatabase(Microsoft.SqlServer.Management.Smo.Server myServer, Database myDatabase, String backupFileName)
        {
            Restore rs = new Restore();
            rs.Database = myDatabase.Name;
            rs.Action = RestoreActionType.Database;
            rs.Devices.AddDevice(backupFileName, DeviceType.File);
            // ReplaceDatabase lets the restore overwrite an existing database of the same name.
            rs.ReplaceDatabase = true;
            // With NoRecovery false, the database is recovered and brought online after this
            // restore, so no later log backups can be applied to it.
            rs.NoRecovery = false;
            rs.PercentComplete += new PercentCompleteEventHandler(CompletionStatusInPercent);
            rs.Complete += new Microsoft.SqlServer.Management.Common.ServerMessageEventHandler(Restore_Completed);
            rs.SqlRestore(myServer);
        }

        public static void RestoreDatabaseLog(Microsoft.SqlServer.Management.Smo.Server myServer, Database myDatabase, String backupFileName)
        {
            Restore rs = new Restore();
            rs.Database = myDatabase.Name;
            rs.Action = RestoreActionType.Log;
            rs.Devices.AddDevice(backupFileName, DeviceType.File);
            // Recovers the database after this log, which ends the restore sequence at this file.
            rs.NoRecovery = false;
            rs.PercentComplete += new PercentCompleteEventHandler(CompletionStatusInPercent);
            rs.Complete += new Microsoft.SqlServer.Management.Common.ServerMessageEventHandler(Restore_Completed);
            rs.SqlRestore(myServer);
        }
    }
}
