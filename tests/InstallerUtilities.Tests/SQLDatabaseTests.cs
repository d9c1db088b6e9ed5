/*
 * The SQL Server jobs, through SQLDatabase and the SQL Server stand-in
 * (stubs/SqlManagementObjects) against MariaDB, where .ci/run creates the account used here.
 * Each test starts from a fresh database loaded from src/Schema.sql.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using MySqlConnector;
using Xunit;

namespace InstallerUtilities.Tests
{
    /// <summary>
    /// The constructor drops and reloads the database before every test, so changes made by one
    /// test cannot reach another.
    /// </summary>
    public class SQLDatabaseTests : JobTest
    {
        private const string Database = "installerutilities_test";
        private const string User = "installer";
        private const string Password = "installer-pw";
        /// <summary>
        /// This instance name is what SQLDatabase receives and what its messages quote. The helpers
        /// below connect to localhost directly.
        /// </summary>
        private static readonly string Instance = Environment.MachineName + @"\SQLEXPRESS";
        private static readonly string Login = $"1;{User};{Password}";

        public SQLDatabaseTests()
        {
            string schema = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(SQLDatabaseTests).Assembly.Location), "Schema.sql"));
            // A null database connects without a default database, which the drop needs because
            // the target database may not exist yet.
            Execute(null, $"DROP DATABASE IF EXISTS {Database}; CREATE DATABASE {Database};");
            Execute(Database, schema);
        }

        /// <summary>
        /// Each call opens its own connection, binds the named parameters and returns the first
        /// column of the first row, or null when no row comes back.
        /// </summary>
        private static object Execute(string database, string sql, params (string Name, object Value)[] parameters)
        {
            var builder = new MySqlConnectionStringBuilder { Server = "localhost", UserID = User, Password = Password, Database = database ?? "" };
            using (var connection = new MySqlConnection(builder.ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                foreach (var (name, value) in parameters)
                {
                    command.Parameters.AddWithValue(name, value);
                }
                return command.ExecuteScalar();
            }
        }

        private static object Value(string sql, params (string, object)[] parameters) => Execute(Database, sql, parameters);

        private static string Default(string property) =>
            (string)Value("SELECT CONCAT(cValue, '|', lActive) FROM SystemDefaults WHERE cProperty = @p", ("@p", property));

        [Fact]
        public void GetDatabaseTableCountCountsTheTables()
        {
            var sql = new SQLDatabase();
            // The schema creates 4 tables. An unknown database quietly returns 0; a failed login
            // also returns 0 but shows a message naming the database and instance.
            Assert.Equal(4, sql.GetDatabaseTableCount(Instance, Database, "1", User, Password));
            Assert.Equal(4, sql.GetDatabaseTableCount(Instance, Database, "2", "", ""));
            Assert.Equal(0, sql.GetDatabaseTableCount(Instance, "no_such_db", "1", User, Password));
            Assert.Empty(Ui.Messages);

            Assert.Equal(0, sql.GetDatabaseTableCount(Instance, Database, "1", User, "wrong"));
            Ui.AssertShown("KEY_MSG_CANNOT_GET_SQL_TABLE_COUNT", Database, Instance);
        }

        [Fact]
        public void VerifyMetTeamDatabaseLooksForSystemDefaults()
        {
            var sql = new SQLDatabase();
            // A database that exists but lacks SystemDefaults returns 0 with no message. Only an
            // unreachable database shows a message.
            Assert.Equal(1, sql.VerifyMetTeamDatabase(Instance, Database, "1", User, Password));

            Value("DROP TABLE SystemDefaults");
            Assert.Equal(0, sql.VerifyMetTeamDatabase(Instance, Database, "1", User, Password));
            Assert.Empty(Ui.Messages);

            Assert.Equal(0, sql.VerifyMetTeamDatabase(Instance, "no_such_db", "1", User, Password));
            Ui.AssertShown("KEY_MSG_CANNOT_LOCATE_SYSDEF_TABLE", "no_such_db", Instance);
        }

        [Fact]
        public void RestoreDatabaseReportsWhatTheServerRefuses()
        {
            // The argument has the form "instance;database;folder;file;login". The server refuses
            // the statements, and the messages quote them: the sys.master_files lookup and the
            // RESTORE that moves the logical data file, with the folder and file joined by
            // Path.Combine.
            Assert.Equal(0, new SQLDatabase().RestoreDatabase($"{Instance};{Database};/backups;app.bak;{Login}"));
            Assert.Contains(Ui.Messages, m => m.Contains("SELECT physical_name FROM sys.master_files"));
            Assert.Contains(Ui.Messages, m => m.Contains($"RESTORE DATABASE [{Database}] FROM DISK = N'{Path.Combine("/backups", "app.bak")}' WITH REPLACE, MOVE N'METTEAM_Data'"));

            Ui.Reset();
            Assert.Equal(0, new SQLDatabase().RestoreDatabase($"{Instance};{Database};/backups;app.bak;1;{User}"));
            // Without a password the restore stops and shows the database, instance and backup
            // path.
            Ui.AssertShown("KEY_MSG_CANNOT_RESTORE_DATABASE", Path.Combine("/backups", "app.bak"), Database, Instance);
        }

        [Fact]
        public void UpdateReportPathsSetsBothRows()
        {
            // The root is joined to Reports and System with a backslash on every platform, and
            // both rows are marked active with -1.
            Assert.Equal(1, new SQLDatabase().UpdateReportPaths($"{Instance};{Database};/srv/reports;{Login}"));
            Assert.Equal(@"/srv/reports\Reports|-1", Default("Reports - Default Reports directory"));
            Assert.Equal(@"/srv/reports\System|-1", Default("Reports - Default System directory"));
            Assert.Empty(Ui.Messages);
        }

        [Fact]
        public void PathUpdatesReportAMissingFieldOrLogin()
        {
            var sql = new SQLDatabase();
            Assert.Equal(0, sql.UpdateReportPaths($"{Instance};{Database};/srv/reports;1;{User}"));
            Ui.AssertShown("KEY_MSG_CANNOT_UPDATE_REPORT_PROPS", Database, Instance);
            Assert.Equal(0, sql.UpdateImportPaths($"{Instance};{Database};/srv;1;{User};wrong"));
            Ui.AssertShown("KEY_MSG_CANNOT_UPDATE_IMPORT_PROPS", Database, Instance);
            Assert.Equal(0, sql.UpdateMobilePaths($"{Instance};{Database};/out;/in"));
            Ui.AssertShown("KEY_MSG_CANNOT_UPDATE_MOBILE_PROPS", Database, Instance);
            Assert.Equal("|0", Default("Reports - Default Reports directory"));
        }

        [Fact]
        public void UpdateCustomerPortalReportPathsSetsBothRows()
        {
            Assert.Equal(1, new SQLDatabase().UpdateCustomerPortalReportPaths($"{Instance};{Database};/srv/reports;{Login}"));
            Assert.Equal(@"/srv/reports\Customer Portal|-1", Default("Reports - Customer Portal reports directory"));
            Assert.Equal(@"/srv/reports\System|-1", Default("Reports - Customer Portal system directory"));
        }

        [Fact]
        public void UpdateMobilePathsSetsTheMobileFolders()
        {
            // The C# literal passes two trailing backslashes, and one is saved. The out and in
            // folders get Mobile appended by Path.Combine, plus a trailing backslash.
            Assert.Equal(1, new SQLDatabase().UpdateMobilePaths($"{Instance};{Database};/out;/in;/share\\\\;{Login}"));
            Assert.Equal(Path.Combine("/out", "Mobile") + @"\|" + Path.Combine("/in", "Mobile") + @"\|/share\",
                Value("SELECT CONCAT_WS('|', cCheckOutDirectory, cCheckInDirectory, cMetCalSharedFilesDirectory) FROM MobileConfig"));
        }

        [Fact]
        public void UpdateImportPathsSetsBothRows()
        {
            Assert.Equal(1, new SQLDatabase().UpdateImportPaths($"{Instance};{Database};/srv;{Login}"));
            Assert.Equal(@"/srv\Import\Data|-1", Default("Import - Data Directory"));
            Assert.Equal(@"/srv\Import\Files|-1", Default("Import - Files Directory"));
        }

        [Fact]
        public void UpdateServerSerialNumberAndInstallDateKeepsThePreviousNumber()
        {
            Value("UPDATE Servers SET cReferenceNumber = 'OLD-1'");

            // The serial is uppercased ("abc-2" becomes "ABC-2"), and the previous reference
            // number moves to cExportAction. cExportLocation gets today's UTC date, encrypted with
            // the new serial as the key.
            Assert.Equal(1, new SQLDatabase().UpdateServerSerialNumberAndInstallDate($"{Instance};{Database};abc-2;{Login}"));
            string installDate = Encryption.Encrypt(DateTime.UtcNow.ToString("yyyy-MM-dd"), "ABC-2", "SALT_PLACEHOLDER", "IV_PLACEHOLDER16");
            Assert.Equal($"ABC-2|OLD-1|{installDate}",
                Value("SELECT CONCAT_WS('|', cReferenceNumber, cExportAction, cExportLocation) FROM Servers WHERE cStatus = 'Active'"));

            // A login field without credentials returns 0 with a message.
            Assert.Equal(0, new SQLDatabase().UpdateServerSerialNumberAndInstallDate($"{Instance};{Database};abc-3;1"));
            Ui.AssertShown("KEY_MSG_CANNOT_UPDATE_SERNUM_DATE_PROPS", Database, Instance);
        }

        [Fact]
        public void VerifyMetTeamDatabaseVersionComparesTheActiveVersion()
        {
            // Only the row with lActive -1 counts as the current version, so 2.1 matches and 1.0
            // does not.
            Value("INSERT INTO Version (cVersion, lActive) VALUES ('1.0', 0), ('2.1', -1)");
            var sql = new SQLDatabase();
            string Stored() => (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fluke\METTEAM\MySettings").GetValue("DB_VERSION_RESULT");

            // All three forms return 1 on a match and store "1" or "0" under DB_VERSION_RESULT. An
            // unreachable database stores "0" too. The third form also reports the result through
            // its out parameter.
            Assert.Equal(1, sql.VerifyMetTeamDatabaseVersion($"{Instance};{Database};2.1;{Login}"));
            Assert.Equal("1", Stored());
            Assert.Equal(0, sql.VerifyMetTeamDatabaseVersion2(Instance, Database, "1.0", "1", User, Password));
            Assert.Equal("0", Stored());
            Assert.Equal(1, sql.VerifyMetTeamDatabaseVersion3(Instance, Database, "2.1", "1", User, Password, out int result));
            Assert.Equal(1, result);
            Assert.Equal(0, sql.VerifyMetTeamDatabaseVersion($"{Instance};no_such_db;2.1;{Login}"));
            Assert.Equal("0", Stored());
        }

        [Fact]
        public void SetDatabaseOwnerNeedsALoginAndReportsTheServersAnswer()
        {
            var sql = new SQLDatabase();
            // An owner given as a single space counts as none, so the call returns 0 with a
            // message.
            Assert.Equal(0, sql.SetDatabaseOwner($"{Instance};{Database}; ;{Environment.MachineName};{Login}"));
            Ui.AssertShown("KEY_MSG_CANNOT_SET_DB_OWNER_NONE");

            foreach (string auth in new[] { Login, "2;;" })
            {
                Ui.Reset();
                // With either login, the call returns 1 and shows exactly one message, which
                // quotes the CREATE LOGIN statement the server was sent.
                Assert.Equal(1, sql.SetDatabaseOwner($"{Instance};{Database};svc;{Environment.MachineName};{auth}"));
                Assert.Contains("CREATE LOGIN [svc] FROM WINDOWS", Ui.Messages.Single());
            }
        }

        [Fact]
        public void CheckSqlServerEditionMatchesTheVersionText()
        {
            var sql = new SQLDatabase();
            // The result is 1 when the given text appears in the server's version text. Text that
            // does not appear, or a failed login, returns 0.
            Assert.Equal(1, sql.CheckSqlServerEdition(Instance, "mariadb", "1", User, Password));
            Assert.Equal(0, sql.CheckSqlServerEdition(Instance, "Express Edition", "1", User, Password));
            Assert.Equal(0, sql.CheckSqlServerEdition(Instance, "MariaDB", "1", User, "wrong"));
        }
    }
}
