/*
 * SQL Server stand-in (Microsoft.SqlServer.Management.Smo): the backup and restore members that
 * SQLServer.cs uses, in their plainest form. MariaDB can neither write nor read SQL Server backups,
 * so SqlBackup and SqlRestore refuse.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum BackupActionType { Database, Log }

    public enum RestoreActionType { Database, Log }

    public enum DeviceType { File }

    public enum BackupCompressionOptions { On }

    public delegate void PercentCompleteEventHandler(object sender, PercentCompleteEventArgs e);

    public class PercentCompleteEventArgs : EventArgs
    {
        public int Percent { get; }
    }

    public class BackupDeviceList : List<KeyValuePair<string, DeviceType>>
    {
        public void AddDevice(string name, DeviceType deviceType)
        {
            Add(new KeyValuePair<string, DeviceType>(name, deviceType));
        }
    }

    public abstract class BackupRestoreBase
    {
        public string Database { get; set; }
        public BackupDeviceList Devices { get; } = new BackupDeviceList();
        public event PercentCompleteEventHandler PercentComplete;
        public event ServerMessageEventHandler Complete;

        /// <summary>
        /// SqlBackup and SqlRestore both end here with NotSupportedException, unlike SMO, which
        /// runs the backup or restore on the server, so the PercentComplete and Complete events are
        /// never raised.
        /// </summary>
        protected static void Refuse(string what)
        {
            throw new NotSupportedException(what + ": MariaDB cannot read or write SQL Server backups.");
        }
    }

    public class Backup : BackupRestoreBase
    {
        public BackupActionType Action { get; set; }
        public string BackupSetName { get; set; }
        public string BackupSetDescription { get; set; }
        public DateTime ExpirationDate { get; set; }
        public bool Initialize { get; set; }
        public bool Incremental { get; set; }
        public BackupCompressionOptions CompressionOption { get; set; }

        public void SqlBackup(Server server)
        {
            Refuse("Backup");
        }
    }

    public class Restore : BackupRestoreBase
    {
        public RestoreActionType Action { get; set; }
        public bool ReplaceDatabase { get; set; }
        public bool NoRecovery { get; set; }

        public void SqlRestore(Server server)
        {
            Refuse("Restore");
        }
    }
}
