/*
 * The jobs that run through files and text alone: the config files, encryption, localization,
 * web.config, the driver check and the TCP port check.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml;
using InstallerUtilities.Localization;
using Microsoft.Win32;
using Xunit;

namespace InstallerUtilities.Tests
{
    /// <summary>
    /// Each test writes its inputs under Folder through PathIn, then checks the method's return
    /// code and the messages that Ui recorded; across these tests, success returns 1 and a refusal
    /// returns 0.
    /// </summary>
    public class FileJobTests : JobTest
    {
        /// <summary>
        /// Creates the named folder under the test folder with a web.config holding the given text,
        /// and returns the folder path, which the WebConfig methods take as their first field.
        /// </summary>
        private string WebConfig(string folderName, string contents)
        {
            string folder = PathIn(folderName);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "web.config"), contents);
            return folder;
        }

        private static string Read(string folder) => File.ReadAllText(Path.Combine(folder, "web.config"));

        [Fact]
        public void AppConfigFillsDatabaseAndLocalInstance()
        {
            File.WriteAllText(PathIn("DateFixerUtility.exe.config"), "db=%DATABASE_NAME%;server=%SQL_INSTANCE%");

            // The argument is "folder;database;instance". ".\SQLEXPRESS" is expected to become the
            // machine name plus "\SQLEXPRESS", so on a host named PC1 the result would be
            // "PC1\SQLEXPRESS".
            Assert.Equal(1, new AppConfig().SetDatabaseConnectionInfo(Folder + @";appdb;.\SQLEXPRESS"));
            Assert.Equal($@"db=appdb;server={Environment.MachineName}\SQLEXPRESS", File.ReadAllText(PathIn("DateFixerUtility.exe.config")));
        }

        [Fact]
        public void AppConfigWithMissingFolderShowsItsLocalizedMessage()
        {
            string missing = PathIn("missing");

            // A folder that does not exist gives 0 and one message, shown with the folder path as
            // its argument.
            Assert.Equal(0, new AppConfig().SetDatabaseConnectionInfo(missing + ";appdb;(local)"));
            Ui.AssertShown("KEY_MSG_DB_CONN_DATE_FIXER_ERROR", missing);
            // The message text must also include the localized title followed by ": ".
            Assert.Contains(L.Instance.__("KEY_TITLE_INSTALLER_UTILITIES") + ": ", Ui.Messages[0]);
        }

        [Fact]
        public void EncryptIsAes256CbcWithPbkdf2Sha512Key()
        {
            // Exact Base64 results are pinned, so any change in how the key, salt or IV is derived
            // or used makes this fail. The second call passes its own salt and IV, which gives a
            // different result.
            Assert.Equal("0yY2a1PGFw6c8OMkHYd58w==", Encryption.Encrypt("2026-01-01", "ABC"));
            Assert.Equal("w7Wp1lmP5LSyEr2MMmT+ZQ==", Encryption.Encrypt("2026-01-01", "ABC", "SALT_PLACEHOLDER", "IV_PLACEHOLDER16"));
        }

        [Fact]
        public void LocalizedStringsSubstituteTheirParameters()
        {
            // Only the first 54 characters are compared, so text after the substituted sentence
            // may change. With these arguments the path and number appear as given, and the unit
            // reads GB.
            Assert.Equal("The directory '/data' contains about 1234 GB of files.",
                L.Instance.EN__("KEY_MSG_ARCHIVE_LARGE_DIRECTORY", "/data", 1234L, Tuple.Create("MB", "GB")).Substring(0, 54));
            Assert.Equal("Port 80 is currently in use.", L.Instance.EN__("KEY_MSG_PORT_IN_USE", 80).Substring(0, 28));
            // An unknown key comes back as the key itself instead of throwing.
            Assert.Equal("KEY_NO_SUCH_KEY", L.Instance.__("KEY_NO_SUCH_KEY"));
        }

        [Fact]
        public void LocaleComesFromTheRegistry()
        {
            // The locale is read from the "Locale" value under this HKLM key, so the test needs
            // rights to write to HKLM.
            const string settings = @"SOFTWARE\Selmetra\InstallerUtilities\Settings";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(settings))
            {
                key.SetValue("Locale", "DE");
                key.Flush();
            }
            // Static fields belong to each AppDomain, so L.Instance in the new domain is built
            // afresh and reads the locale just written, while this domain's instance stays as it
            // was.
            var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(FileJobTests).Assembly.Location) };
            AppDomain domain = AppDomain.CreateDomain("locale", null, setup);
            try
            {
                // The callback runs inside the other domain, and its text comes back through
                // SetData and GetData.
                domain.DoCallBack(LocalizeInThisDomain);
                Assert.Equal("Auf diesem Computer ist bereits eine Freigabe mit dem Namen 'DATA' vorhanden. Wählen Sie für diese Freigabe einen anderen Namen aus.",
                    domain.GetData("text"));
            }
            finally
            {
                AppDomain.Unload(domain);
                // The key is removed even when the assertion fails, so later tests do not inherit
                // the DE locale.
                Registry.LocalMachine.DeleteSubKeyTree(settings);
            }
        }

        private static void LocalizeInThisDomain()
        {
            AppDomain.CurrentDomain.SetData("text", L.Instance.__("KEY_MSG_SHARE_EXISTS", "DATA"));
        }

        [Fact]
        public void SetCPSerialNumberReplacesThePlaceholder()
        {
            string site = WebConfig("cp", "<add key=\"serialNumber\" value=\"%SERIAL_NUMBER_GUID%\" />");

            // The input is "folder;serial"; the placeholder is replaced with the serial as given.
            Assert.Equal(1, new WebConfig().SetCPSerialNumber(site + ";SN-1"));
            Assert.Equal("<add key=\"serialNumber\" value=\"SN-1\" />", Read(site));
        }

        [Fact]
        public void SetCPSerialNumberRefusesBadInput()
        {
            var webConfig = new WebConfig();
            // Input with no semicolon is refused before any message is shown.
            Assert.Equal(0, webConfig.SetCPSerialNumber(Folder));
            Assert.Empty(Ui.Messages);

            // An empty serial is refused with a message naming the web.config path.
            Assert.Equal(0, webConfig.SetCPSerialNumber(Folder + ";"));
            Ui.AssertShown("KEY_MSG_NO_SERIAL_NUMBER", PathIn("web.config"));

            // Folder holds no web.config, yet the call still returns 1; it also shows the "cannot
            // locate" message for that path.
            Assert.Equal(1, webConfig.SetCPSerialNumber(Folder + ";SN-1"));
            Ui.AssertShown("KEY_MSG_CANNOT_LOCATE_CP_WEBCONFIG", PathIn("web.config"));
        }

        [Fact]
        public void SetSerialNumberGUIDReusesTheSavedSerialNumber()
        {
            const string placeholder = "<add key=\"serialNumber\" value=\"%SERIAL_NUMBER_GUID%\" />";
            string site = WebConfig("site", placeholder);
            string services = WebConfig("services", placeholder);
            string sessions = WebConfig("sessions", "<add key=\"serialNumber\" value=\"fixed\" />");
            File.WriteAllText(PathIn("serial_number.txt"), "SN-SAVED");
            string desktopCopy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "serial_number.txt");
            try
            {
                // The fields are site, services, the folder holding serial_number.txt, the serial,
                // and sessions. The serial is empty, so the saved text "SN-SAVED" is used and a
                // copy goes to the common desktop. Sessions has no placeholder and stays
                // unchanged.
                Assert.Equal(1, new WebConfig().SetSerialNumberGUID($"{site};{services};{Folder};;{sessions}"));

                Assert.Equal("<add key=\"serialNumber\" value=\"SN-SAVED\" />", Read(site));
                Assert.Equal("<add key=\"serialNumber\" value=\"SN-SAVED\" />", Read(services));
                Assert.Equal("<add key=\"serialNumber\" value=\"fixed\" />", Read(sessions));
                Assert.Equal("SN-SAVED", File.ReadAllText(desktopCopy));
            }
            finally
            {
                // The desktop copy lies outside the test folder, so it is removed here.
                File.Delete(desktopCopy);
            }
        }

        [Fact]
        public void SetSerialNumberGUIDMakesAndSavesANewGuid()
        {
            string site = WebConfig("site", "%SERIAL_NUMBER_GUID%");
            string none = PathIn("none");

            // A serial of a single space counts as empty here. With no serial_number.txt present,
            // a new GUID is saved to Folder and written into site. The "none" folders do not
            // exist, and the call still returns 1.
            Assert.Equal(1, new WebConfig().SetSerialNumberGUID($"{site};{none};{Folder}; ;{none}"));

            string saved = File.ReadAllText(PathIn("serial_number.txt"));
            Assert.True(Guid.TryParse(saved, out _));
            Assert.Equal(saved, Read(site));
        }

        [Fact]
        public void SetRegistrationEmailReplacesThePlaceholder()
        {
            string site = WebConfig("site", "<add key=\"registrationEmail\" value=\"%REGISTRATION_EMAIL%\" />");

            Assert.Equal(1, new WebConfig().SetRegistrationEmail(site + ";a@b.c"));
            Assert.Equal("<add key=\"registrationEmail\" value=\"a@b.c\" />", Read(site));
        }

        [Fact]
        public void SetDatabaseNameFillsDatabaseAndLocalInstance()
        {
            string site = WebConfig("site", "%DATABASE_NAME%@%SQL_INSTANCE%");

            // "(local)" becomes the bare machine name, unlike ".\SQLEXPRESS", which keeps its
            // instance suffix.
            Assert.Equal(1, new WebConfig().SetDatabaseName(site + ";appdb;(local)"));
            Assert.Equal("appdb@" + Environment.MachineName, Read(site));
        }

        [Fact]
        public void SetWinAuthSettingsFillsDomainAndAddress()
        {
            string site = WebConfig("site", "%FQDN%|%SERVER_AND_PORT%");
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;

            Assert.Equal(1, new WebConfig().SetWinAuthSettings(site + ";https://host:8443"));
            // When the machine has no DNS domain, %FQDN% is expected to become "my.domain.name".
            Assert.Equal((string.IsNullOrEmpty(domain) ? "my.domain.name" : domain) + "|https://host:8443", Read(site));
        }

        [Fact]
        public void WebConfigEditsOfAMissingFileShowTheirMessage()
        {
            string missing = PathIn("missing");
            var webConfig = new WebConfig();

            Assert.Equal(0, webConfig.SetRegistrationEmail(missing + ";a@b.c"));
            Assert.Equal(0, webConfig.SetDatabaseName(missing + ";appdb;(local)"));
            Assert.Equal(0, webConfig.SetWinAuthSettings(missing + ";https://host"));
            Ui.AssertShown("KEY_MSG_CANNOT_SET_EMAIL_ADDRESS", missing);
            Ui.AssertShown("KEY_MSG_CANNOT_SET_DB_CON_INFO", missing);
            // For the HTTPS setting, the message argument is the whole input rather than just the
            // folder.
            Ui.AssertShown("KEY_MSG_CANNOT_SET_HTTPS_URL", missing + ";https://host");
        }

        [Fact]
        public void MergeWebConfigContentsUpdatesAndAddsSettings()
        {
            string existing = PathIn("web.config");
            string merge = PathIn("merge.config");
            const string binding = "<runtime><assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\">";
            // The existing file has keys "a" and "keep" and an empty assemblyBinding in the asm.v1
            // namespace. The merge file changes "a", adds "b" and adds a dependentAssembly.
            File.WriteAllText(existing, "<configuration><appSettings><add key=\"a\" value=\"1\" /><add key=\"keep\" value=\"k\" /></appSettings>" + binding + "</assemblyBinding></runtime></configuration>");
            File.WriteAllText(merge, "<configuration><appSettings><add key=\"a\" value=\"2\" /><add key=\"b\" value=\"3\" /></appSettings>" + binding + "<dependentAssembly /></assemblyBinding></runtime></configuration>");

            Assert.Equal(1, new WebConfig().MergeWebConfigContents(existing + ";" + merge));

            var doc = new XmlDocument();
            doc.Load(existing);
            // Keys present in both files take the merge file's value, keys only in the existing
            // file stay, and new keys are added.
            Assert.Equal("2", doc.SelectSingleNode("//add[@key='a']/@value").Value);
            Assert.Equal("k", doc.SelectSingleNode("//add[@key='keep']/@value").Value);
            Assert.Equal("3", doc.SelectSingleNode("//add[@key='b']/@value").Value);
            // The added element must stay in the asm.v1 namespace and not fall into the empty
            // namespace.
            Assert.Equal("urn:schemas-microsoft-com:asm.v1", doc.SelectSingleNode("//*[local-name()='dependentAssembly']").NamespaceURI);
            // After a successful merge, the merge file is deleted.
            Assert.False(File.Exists(merge));
        }

        [Fact]
        public void MergeWebConfigContentsRefusesBadInput()
        {
            string existing = PathIn("web.config");
            File.WriteAllText(existing, "<configuration />");
            var webConfig = new WebConfig();

            Assert.Equal(0, webConfig.MergeWebConfigContents(existing));
            Assert.Equal(0, webConfig.MergeWebConfigContents(existing + ";" + PathIn("missing.config")));
            Assert.Equal(0, webConfig.MergeWebConfigContents(PathIn("missing.config") + ";" + existing));
            // None of the three refusals touches the existing file.
            Assert.Equal("<configuration />", File.ReadAllText(existing));
        }

        [Fact]
        public void TextFileReplacementsAppliesEachLineThenDeletesTheList()
        {
            string target = PathIn("app.txt");
            string replacements = PathIn("replacements.txt");
            File.WriteAllText(target, "alpha beta alpha");
            // Each line reads "find|||replace", and blank lines are skipped. "gamma" is not in the
            // text, so that line changes nothing. " beta|||" removes " beta" together with its
            // leading space: "alpha beta alpha" becomes "omega beta omega", then "omega omega".
            File.WriteAllLines(replacements, new[] { "alpha|||omega", "", "gamma|||delta", " beta|||" });

            Assert.Equal(1, new WebConfig().TextFileReplacements(target + ";" + replacements));
            Assert.Equal("omega omega", File.ReadAllText(target));
            Assert.False(File.Exists(replacements));
            // A single field with no list file is refused.
            Assert.Equal(0, new WebConfig().TextFileReplacements(target));
        }

        [Fact]
        public void BackUpWebConfigFileCopiesIntoTheBackupFolder()
        {
            string site = WebConfig("site", "original");

            Assert.Equal(1, new WebConfig().BackUpWebConfigFile(site));
            // The copy is named after today's date as yyyyMMdd plus "_web.config.old", inside a
            // Backup folder under the site.
            Assert.Equal("original", File.ReadAllText(Path.Combine(site, "Backup", DateTime.Now.ToString("yyyyMMdd") + "_web.config.old")));
            // A folder with no web.config gives 0.
            Assert.Equal(0, new WebConfig().BackUpWebConfigFile(PathIn("missing")));
        }

        [Fact]
        public void ReplaceWebConfigFileKeepsTheOldSettings()
        {
            // The old file carries the serial and the connection string that must survive the
            // replacement.
            string site = WebConfig("site",
                "<add key=\"serialNumber\" value=\"SN-OLD\" />\n" +
                "<add name=\"mettrack_dev\" connectionString=\"Data Source=old\" providerName=\"System.Data.SqlClient\" />\n");
            string source = WebConfig("new",
                "<add key=\"serialNumber\" value=\"%SERIAL%\" />\n" +
                "<add name=\"mettrack_dev\" connectionString=\"Data Source=new\" providerName=\"System.Data.SqlClient\" />\n" +
                "<add key=\"other\" value=\"new\" />\n" +
                "<add key=\"errorLogMaximumDays\" value=\"30\" />\n");

            Assert.Equal(1, new WebConfig().ReplaceWebConfigFile(site + ";" + source));

            // The old serial and old connection string are kept, and the kept connection string
            // gains ";TrustServerCertificate=True". Every other line comes from the new file,
            // including errorLogMaximumDays.
            Assert.Equal(new[]
            {
                "<add key=\"serialNumber\" value=\"SN-OLD\" />",
                "<add name=\"mettrack_dev\" connectionString=\"Data Source=old;TrustServerCertificate=True\" providerName=\"System.Data.SqlClient\" />",
                "<add key=\"other\" value=\"new\" />",
                "<add key=\"errorLogMaximumDays\" value=\"30\" />"
            }, File.ReadAllLines(Path.Combine(site, "web.config")));
            // The old web.config is backed up under today's date before it is replaced.
            Assert.True(File.Exists(Path.Combine(site, "Backup", DateTime.Now.ToString("yyyyMMdd") + "_web.config.old")));

            // Today's backup exists now: a second run replaces web.config all the same.
            File.WriteAllText(Path.Combine(source, "web.config"), "<add key=\"other\" value=\"newer\" />\n");
            Assert.Equal(1, new WebConfig().ReplaceWebConfigFile(site + ";" + source));
            // The new file has no serial or connection line, so only its own line remains.
            Assert.Equal(new[] { "<add key=\"other\" value=\"newer\" />" }, File.ReadAllLines(Path.Combine(site, "web.config")));

            // No new file: web.config stays in place and is backed up.
            string kept = WebConfig("kept", "<add key=\"serialNumber\" value=\"SN-KEPT\" />\n");
            Assert.Equal(1, new WebConfig().ReplaceWebConfigFile(kept + ";"));
            // With an empty second field, the existing web.config is left unchanged.
            Assert.Equal("<add key=\"serialNumber\" value=\"SN-KEPT\" />", File.ReadAllLines(Path.Combine(kept, "web.config")).Single());
            Assert.True(File.Exists(Path.Combine(kept, "Backup", DateTime.Now.ToString("yyyyMMdd") + "_web.config.old")));
        }

        [Fact]
        public void ReplaceWebConfigFileRefusesBadInput()
        {
            string site = WebConfig("site", "old");
            var webConfig = new WebConfig();

            // The calls are refused with no second field, with a missing site folder, and with a
            // missing source folder, and web.config keeps its text.
            Assert.Equal(0, webConfig.ReplaceWebConfigFile(site));
            Assert.Equal(0, webConfig.ReplaceWebConfigFile(PathIn("missing") + ";" + site));
            Assert.Equal(0, webConfig.ReplaceWebConfigFile(site + ";" + PathIn("missing")));
            Assert.Equal("old", Read(site));
        }

        [Fact]
        public void VerifyNIDriversInstalledReportsTheDriversFound()
        {
            // The check looks in GAC_MSIL under the Windows folder. The test stands up
            // NationalInstruments.Visa by copying an existing assembly there under that name and
            // version folder.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Microsoft.NET", "assembly", "GAC_MSIL");
            string visa = Path.Combine(root, "NationalInstruments.Visa", "v4.0_1.0.0.0");
            try
            {
                // With no driver folders the result is 0; once only the Visa folder exists, it is
                // 2.
                Assert.Equal(0, new NIUtilities().VerifyNIDriversInstalled());

                Directory.CreateDirectory(visa);
                File.Copy(typeof(NIUtilities).Assembly.Location, Path.Combine(visa, "NationalInstruments.Visa.dll"));
                Assert.Equal(2, new NIUtilities().VerifyNIDriversInstalled());
            }
            finally
            {
                // The folder is removed even when an assertion fails, so the next run starts
                // without it.
                Directory.Delete(Path.Combine(root, "NationalInstruments.Visa"), true);
            }
        }

        [Fact]
        public void IsTCPPortInUseFindsAListener()
        {
            // Port 0 lets the system pick a free port, so the listener never collides with one
            // already in use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                Assert.Equal(1, new Network().IsTCPPortInUse(port));
                // The port is passed twice and must fill every "%d" in the message, leaving none
                // unformatted.
                Ui.AssertShown("KEY_MSG_PORT_IN_USE", port, port);
                Assert.DoesNotContain("%d", Ui.Messages.Single());
            }
            finally
            {
                listener.Stop();
            }
            // Reset clears the recorded messages. Once the listener has stopped, the port is free,
            // which gives 0 and no message.
            Ui.Reset();
            Assert.Equal(0, new Network().IsTCPPortInUse(port));
            Assert.Empty(Ui.Messages);
        }
    }
}
