/*
 * Share names (through netapi32), the password dialog (against the sign-in stand-in) and the
 * error paths of the firewall jobs (the firewall's COM objects cannot be activated under Mono).
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace InstallerUtilities.Tests
{
    /// <summary>
    /// Shares are read from a directory and accounts from a file, each named by an environment
    /// variable set inside the test and cleared in finally.
    /// </summary>
    public class NetworkAndAccountsTests : JobTest
    {
        [Fact]
        public void IsShareNameInUseMatchesWithoutRegardToCase()
        {
            Directory.CreateDirectory(PathIn("shares"));
            // Each file in the directory stands for one share named after the file, here DATA.
            File.WriteAllText(PathIn(Path.Combine("shares", "DATA")), "path=/srv/data\n");
            Environment.SetEnvironmentVariable("INSTALLERUTILITIES_SHARES_DIR", PathIn("shares"));
            try
            {
                // A name in use returns 1 and a free name returns 0. The lookup ignores case, and
                // the message shows the stored name "DATA", not the name asked for.
                Assert.Equal(0, new Network().IsShareNameInUse("other"));
                Assert.Empty(Ui.Messages);

                Assert.Equal(1, new Network().IsShareNameInUse("data"));
                Ui.AssertShown("KEY_MSG_SHARE_EXISTS", "DATA");

                // Pointing the variable at a file instead of a directory makes the listing fail,
                // which returns -1.
                Environment.SetEnvironmentVariable("INSTALLERUTILITIES_SHARES_DIR", PathIn(Path.Combine("shares", "DATA")));
                Assert.Equal(-1, new Network().IsShareNameInUse("data"));
                Ui.AssertShown("KEY_MSG_CANNOT_GET_SHARE_NAMES");
            }
            finally
            {
                Environment.SetEnvironmentVariable("INSTALLERUTILITIES_SHARES_DIR", null);
            }
        }

        [Fact]
        public void PasswordDlgKeepsAskingUntilThePasswordIsRight()
        {
            File.WriteAllText(PathIn("accounts"), "other:s3cret\nsvc:s3cret\n");
            Environment.SetEnvironmentVariable("INSTALLERUTILITIES_ACCOUNTS_FILE", PathIn("accounts"));
            bool poolShown = true, openAfterWrongPassword = false;
            try
            {
                using (var dialog = new PasswordDlg("Enter the password", "", @".\svc"))
                {
                    Ui.OnForm<PasswordDlg>(shown =>
                    {
                        poolShown = shown.Controls.Find("txtApplicationPool", true)[0].Visible
                                    || shown.Controls.Find("lblApplicationPool", true)[0].Visible;
                        Control password = shown.Controls.Find("txtPassword", true)[0];
                        var ok = (Button)shown.Controls.Find("btnOK", true)[0];
                        // A wrong password leaves the dialog open with OK still enabled. The
                        // second click, with the right password, closes it with DialogResult.OK.
                        password.Text = "wrong";
                        ok.PerformClick();
                        openAfterWrongPassword = shown.Visible && ok.Enabled;
                        password.Text = "s3cret";
                        ok.PerformClick();
                    });

                    Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                    Assert.Equal("s3cret", dialog.Password);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("INSTALLERUTILITIES_ACCOUNTS_FILE", null);
            }
            Assert.False(poolShown);
            Assert.True(openAfterWrongPassword);
            Ui.AssertShown("KEY_MSG_PASSWORD_INCORRECT_FOR_USER", @".\svc");
            // Only one message is recorded, from the wrong password, and its text begins with the
            // localized invalid-password title.
            Assert.StartsWith(Localization.L.Instance.__("KEY_TITLE_PASSWORD_INVALID") + ": ", Ui.Messages[0]);
            Assert.Single(Ui.Messages);
        }

        [Fact]
        public void FirewallJobsReportWhatTheyCouldNotDo()
        {
            var firewall = new Firewall();
            // The firewall calls return 0 and show a message naming the rule. Without a rule field
            // the name shown is empty. Ui.Reset clears the recorded messages, so each AssertShown
            // checks only the latest call.
            Assert.Equal(0, firewall.AddInboundTCPPortException("8080;AppRule;Allows clients"));
            Ui.AssertShown("KEY_MSG_CANNOT_CREATE_FIREWALL_RULE", "AppRule");

            Ui.Reset();
            Assert.Equal(0, firewall.AddInboundTCPPortException("8080"));
            Ui.AssertShown("KEY_MSG_CANNOT_CREATE_FIREWALL_RULE", "");

            Assert.Equal(0, firewall.RemoveFirewallRule("AppRule"));
            Ui.AssertShown("KEY_MSG_CANNOT_REMOVE_FIREWALL_RULE", "AppRule");
        }
    }
}
