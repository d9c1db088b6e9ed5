/*
 * SQL Server stand-in (Microsoft.SqlServer.Management.Smo): Server, its Databases, and a Database's
 * Tables and ExecuteWithResults, run against MariaDB through the ServerConnection stand-in. As in
 * SMO, looking up a missing database gives null, and a closed connection is opened on first use.
 */
using System;
using System.Data;
using Microsoft.SqlServer.Management.Common;
using MySqlConnector;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        /// <summary>
        /// The name is ignored, unlike SMO, where it names the instance to connect to; the MariaDB
        /// target comes only from ServerConnection's environment settings.
        /// </summary>
        public Server(string name)
        {
            ConnectionContext = new ServerConnection();
            Databases = new DatabaseCollection(ConnectionContext);
        }

        public ServerConnection ConnectionContext { get; }

        public DatabaseCollection Databases { get; }
    }

    public class DatabaseCollection
    {
        private readonly ServerConnection _connection;

        internal DatabaseCollection(ServerConnection connection)
        {
            _connection = connection;
        }

        public bool Contains(string name)
        {
            if (name.Equals(ServerConnection.MasterDatabase, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return Convert.ToInt32(Scalar(_connection,
                "SELECT COUNT(*) FROM information_schema.schemata WHERE schema_name = @schema", name, null)) > 0;
        }

        public Database this[string name] => Contains(name) ? new Database(_connection, name) : null;

        internal static object Scalar(ServerConnection connection, string sql, string schema, string table)
        {
            using (var command = new MySqlCommand(sql, connection.OpenConnection()))
            {
                command.Parameters.AddWithValue("@schema", schema);
                command.Parameters.AddWithValue("@table", table);
                return command.ExecuteScalar();
            }
        }
    }

    public class Database
    {
        private readonly ServerConnection _connection;

        internal Database(ServerConnection connection, string name)
        {
            _connection = connection;
            Name = name;
            Tables = new TableCollection(connection, name);
        }

        public string Name { get; }

        public TableCollection Tables { get; }

        /// <summary>Runs the batch in this database and returns each result set as a table.</summary>
        public DataSet ExecuteWithResults(string sqlCommand)
        {
            MySqlConnection connection = _connection.OpenConnection();
            if (!Name.Equals(ServerConnection.MasterDatabase, StringComparison.OrdinalIgnoreCase))
            {
                connection.ChangeDatabase(Name);
            }
            var results = new DataSet();
            using (var command = new MySqlCommand(sqlCommand, connection))
            using (var adapter = new MySqlDataAdapter(command))
            {
                adapter.Fill(results);
            }
            return results;
        }
    }

    public class TableCollection
    {
        private const string CountSql =
            "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = @schema AND table_type = 'BASE TABLE'";

        private readonly ServerConnection _connection;
        private readonly string _database;

        internal TableCollection(ServerConnection connection, string database)
        {
            _connection = connection;
            _database = database;
        }

        public int Count => Convert.ToInt32(DatabaseCollection.Scalar(_connection, CountSql, _database, null));

        public bool Contains(string name)
        {
            return Convert.ToInt32(DatabaseCollection.Scalar(_connection, CountSql + " AND table_name = @table", _database, name)) > 0;
        }
    }
}
