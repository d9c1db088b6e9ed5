/*
 * Sign-in stand-in for System.DirectoryServices.AccountManagement (absent from Mono), with only the
 * members that PasswordDlg calls. There is no domain on these machines: a Domain context fails as
 * one whose domain controller cannot be reached. A Machine context checks a user name and password
 * against the accounts listed in the file that the setting INSTALLERUTILITIES_ACCOUNTS_FILE names
 * (one "user:password" a line; user names match without regard to case). Anything else is refused.
 */
using System.IO;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1
    }

    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1
    }

    public class PrincipalContext : IDisposable
    {
        public const string AccountsFileSetting = "INSTALLERUTILITIES_ACCOUNTS_FILE";

        private readonly ContextType _contextType;

        public PrincipalContext(ContextType contextType, string name)
        {
            if (contextType == ContextType.Domain)
            {
                throw new InvalidOperationException("The server could not be contacted: no domain controller for '" + name + "'.");
            }
            _contextType = contextType;
        }

        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            string accountsFile = Environment.GetEnvironmentVariable(AccountsFileSetting);
            if (_contextType != ContextType.Machine || string.IsNullOrEmpty(accountsFile) || !File.Exists(accountsFile))
            {
                return false;
            }
            foreach (string line in File.ReadAllLines(accountsFile))
            {
                int colon = line.IndexOf(':');
                if (colon > 0
                    && line.Substring(0, colon).Equals(userName, StringComparison.OrdinalIgnoreCase)
                    && line.Substring(colon + 1) == password)
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
        }
    }
}
