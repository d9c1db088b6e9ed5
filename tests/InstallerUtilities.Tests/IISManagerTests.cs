/*
 * The IIS jobs, through IISManager and the IIS stand-in (stubs/WebAdministration), which
 * keeps its state in the applicationHost.config file that INSTALLERUTILITIES_IIS_CONFIG names.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace InstallerUtilities.Tests
{
    /// <summary>
    /// Each test starts from a freshly written applicationHost.config that IISManager reads and
    /// writes through the environment variable set below. The properties that follow reload that
    /// file on every use, so each assertion sees what the last IISManager call saved.
    /// </summary>
    public class IISManagerTests : JobTest
    {
        private const string Site = "Default Web Site";
        private const string Pool = "DefaultAppPool";
        private const string Thumbprint = "6882BEB5EDB5EFE857F2C575B1CBE661CBDB837C";
        /// <summary>
        /// The constructor stores this path in the UPDATE_LOG_FILE_NAME registry value and empties
        /// the file, so the start, stop and recycle tests see only their own log lines.
        /// </summary>
        private static readonly string UpdateLog = Path.Combine(Path.GetTempPath(), "installerutilities-update.log");
        /// <summary>
        /// The file is read from a TestData folder beside the test assembly and opens with the
        /// password "pfx-pw".
        /// </summary>
        private static readonly string Pfx = Path.Combine(Path.GetDirectoryName(typeof(IISManagerTests).Assembly.Location), "TestData", "test.pfx");

        public IISManagerTests()
        {
            // The file holds one pool and one site with an http and an https binding. Later counts
            // rely on this: three protocols after one binding is added, and IsWebsiteSecure
            // returning 1 until https is removed.
            File.WriteAllText(PathIn("applicationHost.config"),
                "<configuration><system.applicationHost>" +
                "<applicationPools><add name=\"DefaultAppPool\" /></applicationPools>" +
                "<sites><site name=\"Default Web Site\" id=\"1\"><bindings>" +
                "<binding protocol=\"http\" bindingInformation=\"*:80:\" /><binding protocol=\"https\" bindingInformation=\"*:443:\" />" +
                "</bindings></site></sites>" +
                "</system.applicationHost></configuration>");
            // The environment variable is process-wide and points at this test's config. It is set
            // after the file is written, so IISManager never finds the path without the file.
            Environment.SetEnvironmentVariable("INSTALLERUTILITIES_IIS_CONFIG", PathIn("applicationHost.config"));
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Fluke\METTEAM\MySettings").SetValue("UPDATE_LOG_FILE_NAME", UpdateLog);
            File.WriteAllText(UpdateLog, "");
        }

        public override void Dispose()
        {
            // Clearing the variable keeps code that runs later in the same process from reading
            // this test's config.
            Environment.SetEnvironmentVariable("INSTALLERUTILITIES_IIS_CONFIG", null);
            base.Dispose();
        }

        /// <summary>
        /// Reloading the file on each access, rather than keeping one copy, is what lets an
        /// assertion observe a change made after the property was last read.
        /// </summary>
        private XElement Config => XElement.Load(PathIn("applicationHost.config"));

        /// <summary>
        /// Single fails the test if any call ever writes a second site element.
        /// </summary>
        private XElement SiteElement => Config.Descendants("site").Single();

        private XElement PoolElement => Config.Descendants("applicationPools").Single().Element("add");

        private string[] Protocols => SiteElement.Descendants("binding").Select(b => (string)b.Attribute("protocol")).ToArray();

        [Fact]
        public void CertificateImportAndBindingToIt()
        {
            // A missing file or a wrong password yields an empty string rather than an exception.
            Assert.Equal(Thumbprint, IISManager.GetThumbprintFromCertificateFile(Pfx, "pfx-pw"));
            Assert.Equal("", IISManager.GetThumbprintFromCertificateFile(PathIn("missing.pfx"), "pfx-pw"));
            Assert.Equal("", IISManager.GetThumbprintFromCertificateFile(Pfx, "wrong"));
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                // The store is opened for writing so that the finally block can remove the
                // imported certificate.
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    Assert.Equal(0, IISManager.ImportCertificateFromFile(Pfx + ";pfx-pw"));
                    Assert.Equal(0, IISManager.ImportCertificateFromFile(Pfx + ";;My"));
                    Assert.Equal(-1, IISManager.ImportCertificateFromFile(PathIn("missing.pfx") + ";pfx-pw;My"));
                    Assert.Equal(-100, IISManager.ImportCertificateFromFile(Pfx + ";wrong;My"));
                    Assert.Equal(1, IISManager.ImportCertificateFromFile(Pfx + ";pfx-pw;My"));

                    // The argument has the form "site;ip;port;host;protocol;thumbprint". "HTTPS"
                    // is saved as "https", and certificateStoreName is written as "My" even though
                    // no store is passed.
                    Assert.Equal(1, IISManager.AddWebsiteBinding($"{Site};*;8443;;HTTPS;{Thumbprint}"));
                    XElement binding = SiteElement.Descendants("binding").Last();
                    // bindingInformation is built as ip:port:host, so the empty host leaves a
                    // trailing colon.
                    Assert.Equal("*:8443:", (string)binding.Attribute("bindingInformation"));
                    Assert.Equal("https", (string)binding.Attribute("protocol"));
                    Assert.Equal(Thumbprint, (string)binding.Attribute("certificateHash"));
                    Assert.Equal("My", (string)binding.Attribute("certificateStoreName"));
                }
                finally
                {
                    // Every certificate with this thumbprint is removed even if an assertion
                    // failed, so the next run's import meets the same store.
                    store.Certificates.Find(X509FindType.FindByThumbprint, Thumbprint, false).Cast<X509Certificate2>().ToList().ForEach(store.Remove);
                }
            }
        }

        [Fact]
        public void AddWebsiteBindingWithoutACertificate()
        {
            // An empty thumbprint field adds a binding with no certificateHash attribute.
            Assert.Equal(1, IISManager.AddWebsiteBinding($"{Site};127.0.0.1;8080;app.example;http;"));
            XElement binding = SiteElement.Descendants("binding").Last();
            Assert.Equal("127.0.0.1:8080:app.example", (string)binding.Attribute("bindingInformation"));
            Assert.Null(binding.Attribute("certificateHash"));

            Assert.Equal(0, IISManager.AddWebsiteBinding($"{Site};*;8080"));
            Assert.Equal(-1, IISManager.AddWebsiteBinding("No Site;*;8080;;http;"));
            Ui.AssertShown("KEY_MSG_ISSUE_ADDING_BINDING", "No Site");
            Assert.Equal(3, Protocols.Length);
        }

        [Fact]
        public void SetWebsiteRequireSslSetsTheSitesAccessSection()
        {
            // Both local functions reload the config, so each call reads the latest sslFlags.
            // Single also shows that the second call reused the same location element instead of
            // adding another.
            XElement Location() => Config.Elements("location").Single();
            string SslFlags() => (string)Location().Element("system.webServer").Element("security").Element("access").Attribute("sslFlags");

            // The argument has the form "site;flag". It writes a location element whose path is
            // the site name, with sslFlags set to "Ssl" for true and "None" for false.
            Assert.Equal(1, IISManager.SetWebsiteRequireSsl(Site + ";true"));
            Assert.Equal(Site, (string)Location().Attribute("path"));
            Assert.Equal("Ssl", SslFlags());
            Assert.Equal(1, IISManager.SetWebsiteRequireSsl(Site + ";false"));
            Assert.Equal("None", SslFlags());

            Assert.Equal(-1, IISManager.SetWebsiteRequireSsl("No Site;true"));
            // With the flag field missing the call returns 0, while an unknown site returns -1.
            Assert.Equal(0, IISManager.SetWebsiteRequireSsl(Site));
        }

        [Fact]
        public void RemoveWebsiteBindingsAndIsWebsiteSecure()
        {
            // The result is 1 while an https binding exists and -1 for an unknown site.
            Assert.Equal(1, IISManager.IsWebsiteSecure(Site));
            Assert.Equal(-1, IISManager.IsWebsiteSecure("No Site"));
            // Removing a protocol the site lacks, or giving no protocol, returns 0 and removes
            // nothing. An unknown site returns -1.
            Assert.Equal(0, IISManager.RemoveWebsiteBindings(Site + ";ftp"));
            Assert.Equal(0, IISManager.RemoveWebsiteBindings(Site));
            Assert.Equal(-1, IISManager.RemoveWebsiteBindings("No Site;https"));

            // The protocol matches without regard to case: "HTTPS" removes the https binding and
            // leaves only http, after which IsWebsiteSecure returns 0.
            Assert.Equal(1, IISManager.RemoveWebsiteBindings(Site + ";HTTPS"));
            Assert.Equal(new[] { "http" }, Protocols);
            Assert.Equal(0, IISManager.IsWebsiteSecure(Site));
        }

        [Fact]
        public void SetAppPoolEnable32BitApplications()
        {
            // "True" is saved as "true".
            Assert.Equal(1, IISManager.SetAppPoolEnable32BitApplications(Pool + ";True"));
            Assert.Equal("true", (string)PoolElement.Attribute("enable32BitAppOnWin64"));

            Assert.Equal(0, IISManager.SetAppPoolEnable32BitApplications(Pool + ";yes"));
            Assert.Equal(0, IISManager.SetAppPoolEnable32BitApplications("No Pool;false"));
            Assert.Equal(0, IISManager.SetAppPoolEnable32BitApplications(Pool));
            Assert.Equal("true", (string)PoolElement.Attribute("enable32BitAppOnWin64"));
        }

        [Fact]
        public void StopAndStartWebSiteAreLogged()
        {
            // Start and stop are recorded in the site element's state attribute.
            Assert.Equal("Success", IISManager.StopWebSite(Site));
            Assert.Equal("Stopped", (string)SiteElement.Attribute("state"));
            Assert.Equal("Success", IISManager.StartWebSite(Site));
            Assert.Equal("Started", (string)SiteElement.Attribute("state"));
            Assert.Equal("Web site not found", IISManager.StartWebSite("No Site"));

            // Each call appends three lines: a blank line, "Action: …" and "Result: …", where the
            // result text equals the returned string. A failure is logged the same way as a
            // success.
            Assert.Equal(new[]
            {
                "", "Action: Stopping web site: Default Web Site", "Result: Success",
                "", "Action: Starting web site: Default Web Site", "Result: Success",
                "", "Action: Starting web site: No Site", "Result: Web site not found"
            }, File.ReadAllLines(UpdateLog));
        }

        [Fact]
        public void RecycleApplicationPoolIsLogged()
        {
            // Recycling writes no state; only the return value and the log show it.
            Assert.Equal("Success", IISManager.RecycleApplicationPool(Pool));
            Assert.Equal("Application pool not found", IISManager.RecycleApplicationPool("No Pool"));
            Assert.Equal(new[]
            {
                "", "Action: Recycling application pool: DefaultAppPool", "Result: Success",
                "", "Action: Recycling application pool: No Pool", "Result: Application pool not found"
            }, File.ReadAllLines(UpdateLog));
        }

        [Fact]
        public void VerifyNamesShowWhatIsMissing()
        {
            // Success returns an empty string and shows nothing. Failure returns the reason and
            // shows a message naming the site or pool.
            Assert.Equal("", IISManager.VerifyWebSiteName(Site));
            Assert.Equal("", IISManager.VerifyApplicationPoolName(Pool));
            Assert.Empty(Ui.Messages);

            Assert.Equal("Web site not found", IISManager.VerifyWebSiteName("No Site"));
            Ui.AssertShown("KEY_MSG_CANNOT_VERIFY_WEBSITE", "No Site");
            Assert.Equal("Application pool not found", IISManager.VerifyApplicationPoolName("No Pool"));
            Ui.AssertShown("KEY_MSG_CANNOT_VERIFY_APP_POOL", "No Pool");
        }

        [Fact]
        public void AppPoolRecyclingSettingsRoundTrip()
        {
            Assert.Equal("1740", IISManager.GetAppPoolRecyclingSettings(Pool));
            Assert.True(IISManager.SetAppPoolRecyclingSettings(Pool + ";600"));
            Assert.Equal("600", IISManager.GetAppPoolRecyclingSettings(Pool));

            // A plain number and a braced list each read back exactly as given. A later list
            // replaces both the earlier number and the earlier list.
            Assert.True(IISManager.SetAppPoolRecyclingSettings(Pool + ";{60;120}"));
            Assert.Equal("{60;120}", IISManager.GetAppPoolRecyclingSettings(Pool));
            Assert.True(IISManager.SetAppPoolRecyclingSettings(Pool + ";{180}"));
            Assert.Equal("{180}", IISManager.GetAppPoolRecyclingSettings(Pool));

            Assert.False(IISManager.SetAppPoolRecyclingSettings("No Pool;600"));
            Assert.Equal("1740", IISManager.GetAppPoolRecyclingSettings("No Pool"));
        }

        [Fact]
        public void AppPoolIdentitySettingsRoundTrip()
        {
            // The result is "identityType;userName", and the user name part is empty for
            // identities other than SpecificUser.
            Assert.Equal("ApplicationPoolIdentity;", IISManager.GetAppPoolIdentitySettings(Pool));
            Assert.True(IISManager.SetAppPoolIdentitySettings(Pool + ";NetworkService"));
            Assert.Equal("NetworkService;", IISManager.GetAppPoolIdentitySettings(Pool));

            // The password is saved in processModel but never returned by Get, and the pool's
            // state attribute reads Started after the change.
            Assert.True(IISManager.SetAppPoolIdentitySettings(Pool + ";SpecificUser;svc;pw"));
            Assert.Equal("SpecificUser;svc", IISManager.GetAppPoolIdentitySettings(Pool));
            Assert.Equal("pw", (string)PoolElement.Element("processModel").Attribute("password"));
            Assert.Equal("Started", (string)PoolElement.Attribute("state"));

            // An unrecognised identity type and an unknown pool both return false and leave the
            // earlier identity in place. Get on an unknown pool returns "".
            Assert.False(IISManager.SetAppPoolIdentitySettings(Pool + ";Nobody"));
            Assert.False(IISManager.SetAppPoolIdentitySettings("No Pool;LocalSystem"));
            Assert.Equal("", IISManager.GetAppPoolIdentitySettings("No Pool"));
            Assert.Equal("SpecificUser;svc", IISManager.GetAppPoolIdentitySettings(Pool));
        }

        [Fact]
        public void SetAppPoolIdentitySettingsAsksForAMissingPassword()
        {
            // The accounts file gives svc the password s3cret, the only password the dialog will
            // accept for that user.
            File.WriteAllText(PathIn("accounts"), "svc:s3cret\n");
            Environment.SetEnvironmentVariable("INSTALLERUTILITIES_ACCOUNTS_FILE", PathIn("accounts"));
            string poolShown = null;
            try
            {
                // The handler passed to Ui.OnForm drives the next PasswordDlg: it records the pool
                // name shown, types the password and clicks OK.
                Ui.OnForm<PasswordDlg>(dialog =>
                {
                    poolShown = dialog.Controls.Find("txtApplicationPool", true)[0].Text;
                    dialog.Controls.Find("txtPassword", true)[0].Text = "s3cret";
                    ((Button)dialog.Controls.Find("btnOK", true)[0]).PerformClick();
                });
                // An empty password field followed by a prompt field makes Set open PasswordDlg
                // showing the pool name. The password typed there is the one saved.
                Assert.True(IISManager.SetAppPoolIdentitySettings(Pool + ";SpecificUser;svc;;Enter the password"));
                Assert.Equal(Pool, poolShown);
                Assert.Equal("SpecificUser;svc", IISManager.GetAppPoolIdentitySettings(Pool));
                Assert.Equal("s3cret", (string)PoolElement.Element("processModel").Attribute("password"));

                // Cancelling the dialog makes Set return false, and the earlier user stays in
                // place.
                Ui.OnForm<PasswordDlg>(dialog => ((Button)dialog.Controls.Find("btnCancel", true)[0]).PerformClick());
                Assert.False(IISManager.SetAppPoolIdentitySettings(Pool + ";SpecificUser;other;;Enter the password"));
                Assert.Equal("SpecificUser;svc", IISManager.GetAppPoolIdentitySettings(Pool));
            }
            finally
            {
                Environment.SetEnvironmentVariable("INSTALLERUTILITIES_ACCOUNTS_FILE", null);
            }
        }
    }
}
