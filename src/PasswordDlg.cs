/*
 * Asks for the password of a fixed user name, which is shown read-only beside an optional
 * application pool name. Clicking OK checks the password against the machine's domain first. If
 * there is no domain or that check fails, it tries the local machine's accounts. Only a pass on
 * either check sets Password and closes the form with DialogResult.OK. Any error in a check counts
 * as a wrong password, so the user sees one message and can retry.
 */
using System;
using System.Management;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace InstallerUtilities
{
    public partial class PasswordDlg : Form
    {
        /// <summary>
        /// Account checked by the OK handler; it is set once in the constructor and only shown in
        /// the read-only text box.
        /// </summary>
        private string _userName = "";

        /// <summary>
        /// Set only after a check passes, so after Cancel it keeps whatever value it had before the
        /// dialog ran.
        /// </summary>
        public string Password { get; set; }

        public PasswordDlg(string instructions, string appPoolName, string userName)
        {
            InitializeComponent();
            Text = Localization.L.Instance.__("KEY_TITLE_ENTER_PASSWORD");
            lblApplicationPool.Text = Localization.L.Instance.__("KEY_LABEL_APPLICATION_POOL");
            lblUserName.Text = Localization.L.Instance.__("KEY_LABEL_USER_NAME");
            lblPassword.Text = Localization.L.Instance.__("KEY_LABEL_PASSWORD");
            btnOK.Text = Localization.L.Instance.__("KEY_LABEL_OK_BUTTON");
            btnCancel.Text = Localization.L.Instance.__("KEY_LABEL_CANCEL_BUTTON");
            lblInstructions.Text = instructions;
            Logging.UpdateLogFile("Displaying password dialog...");
            _userName = userName;
            // An empty pool name hides both the pool label and its box, leaving just the user name
            // and password fields.
            lblApplicationPool.Visible = appPoolName != "";
            txtApplicationPool.Visible = appPoolName != "";
            txtApplicationPool.Text = appPoolName;
            txtUserName.Text = _userName;
            txtPassword.Focus();
        }

        /// <summary>
        /// The checks run on the UI thread, so the controls are disabled while they run. They are
        /// enabled again only on failure; on success the form closes with them still disabled.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            Logging.UpdateLogFile("Checking password entry...");
            Cursor.Current = Cursors.WaitCursor;
            SetControlState(false);
            // The domain check runs first; the machine check runs only if it returns false,
            // including when it returned false because of an error.
            if (!ValidateDomainCredentials(_userName, txtPassword.Text))
            {
                if (!ValidateMachineCredentials(_userName, txtPassword.Text))
                {
                    Windows.ShowMessage(
                        Localization.L.Instance.__("KEY_MSG_PASSWORD_INCORRECT_FOR_USER", _userName), 
                        Localization.L.Instance.__("KEY_TITLE_PASSWORD_INVALID"));
                    SetControlState(true);
                    Cursor.Current = Cursors.Default;
                    return;
                }
            }
            // Assigning DialogResult closes the modal form and returns OK to the caller of
            // ShowDialog.
            Password = txtPassword.Text;
            DialogResult = DialogResult.OK;
            Cursor.Current = Cursors.Default;
        }

        private void SetControlState(bool state)
        {
            btnOK.Enabled = state;
            btnCancel.Enabled = state;
            txtUserName.Enabled = state;
            txtPassword.Enabled = state;
        }

        /// <summary>
        /// Selecting all on entry means text typed after a failed attempt replaces the old password
        /// instead of adding to it.
        /// </summary>
        private void txtPassword_Enter(object sender, EventArgs e)
        {
            txtPassword.SelectAll();
        }

        private bool ValidateDomainCredentials(string userName, string password)
        {
            // On a machine that is not joined to a domain this is an empty string, which returns
            // false below so the machine check is tried next.
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            Logging.UpdateLogFile("Domain: " + domain);
            if (domain == "")
            {
                Logging.UpdateLogFile("There is no domain - exiting");
                return false;
            }

            try
            {
                using (var context = new PrincipalContext(ContextType.Domain, domain))
                {
                    Logging.UpdateLogFile("Validating user name and password on domain...");
                    if (context.ValidateCredentials(userName, password, ContextOptions.Negotiate) == false)
                    {
                        Logging.UpdateLogFile("Password invalid!");
                        return false;
                    }
                    Logging.UpdateLogFile("Password valid!");
                    return true;
                }
            } catch (Exception e)
            {
                Logging.UpdateLogFile("Exception checking domain credentials: " + Windows.GetExceptionMessages(e));
                return false;
            }
        }

        private bool ValidateMachineCredentials(string userName, string password)
        {
            string machineName = System.Environment.MachineName;
            Logging.UpdateLogFile("Machine: " + machineName);
            if (machineName == "")
            {
                Logging.UpdateLogFile("There is no machine name - exiting");
                return false;
            }

            try
            {
                using (var context = new PrincipalContext(ContextType.Machine, machineName))
                {
                    // Strips the local-machine prefix before checking against the local accounts,
                    // so ".\svcUser" is checked as "svcUser".
                    userName = userName.Replace(@".\", "");
                    Logging.UpdateLogFile("User name: " + userName);
                    Logging.UpdateLogFile("Validating user name and password...");
                    if (context.ValidateCredentials(userName, password, ContextOptions.Negotiate) == false)
                    {
                        Logging.UpdateLogFile("Password invalid!");
                        return false;
                    }
                    Logging.UpdateLogFile("Password valid!");
                    return true;
                }
            }
            catch (Exception e)
            {
                Logging.UpdateLogFile("Exception checking machine credentials: " + Windows.GetExceptionMessages(e));
                return false;
            }
        }
    }
}
