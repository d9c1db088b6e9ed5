/*
 * SQL Server stand-in (Microsoft.SqlServer.Management.Common, from SMO's connection assembly):
 * ServerConnection takes SQL Server's connection string and keeps its database, user and password,
 * but connects to the MariaDB server that the setting INSTALLERUTILITIES_MARIADB_SERVER names
 * (default: this machine) through MySqlConnector. Windows authentication (Integrated Security)
 * becomes the OS account that the process runs as, logged in through MariaDB's Unix socket, whose
 * path the setting INSTALLERUTILITIES_MARIADB_SOCKET gives (default /run/mysqld/mysqld.sock).
 * SQL Server's always-present master database needs no MariaDB database of that name.
 */
using System;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public const string ServerSetting = "INSTALLERUTILITIES_MARIADB_SERVER";
        public const string SocketSetting = "INSTALLERUTILITIES_MARIADB_SOCKET";
        internal const string MasterDatabase = "master";

        internal MySqlConnection Connection { get; private set; }

        public string ConnectionString { get; set; }

        public bool IsOpen => Connection != null && Connection.State == ConnectionState.Open;

        public void Connect()
        {
            var given = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            var target = new MySqlConnectionStringBuilder();

            string database = given.TryGetValue("Database", out object value) ? value.ToString() : string.Empty;
            if (!database.Equals(MasterDatabase, StringComparison.OrdinalIgnoreCase))
            {
                target.Database = database;
            }

            if (given.ContainsKey("Integrated Security"))
            {
                target.Server = Environment.GetEnvironmentVariable(SocketSetting) ?? "/run/mysqld/mysqld.sock";
                target.ConnectionProtocol = MySqlConnectionProtocol.UnixSocket;
                target.UserID = Environment.UserName;
            }
            else
            {
                target.Server = Environment.GetEnvironmentVariable(ServerSetting) ?? "localhost";
                target.UserID = given.TryGetValue("User Id", out value) ? value.ToString() : string.Empty;
                target.Password = given.TryGetValue("Password", out value) ? value.ToString() : string.Empty;
            }

            Connection = new MySqlConnection(target.ConnectionString);
            Connection.Open();

            // SQL Server reads a backslash in a string literal as itself; so must MariaDB.
            using (var command = new MySqlCommand("SET SESSION sql_mode = CONCAT(@@sql_mode, ',NO_BACKSLASH_ESCAPES')", Connection))
            {
                command.ExecuteNonQuery();
            }
        }

        public void Disconnect()
        {
            Connection?.Dispose();
            Connection = null;
        }

        internal MySqlConnection OpenConnection()
        {
            if (!IsOpen)
            {
                Connect();
            }
            return Connection;
        }
    }

    public delegate void ServerMessageEventHandler(object sender, ServerMessageEventArgs e);

    public class ServerMessageEventArgs : EventArgs
    {
        public Exception Error { get; }
    }
}
