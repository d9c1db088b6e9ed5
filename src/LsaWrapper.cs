/*
 * Grants a user right to a Windows account through the local security authority. SetRight looks up
 * the account's SID with a two-call sizing pattern, opens the local policy, adds the one named
 * right, and returns a Win32 error code, zero on success. Every step is logged, and the public
 * constants are the right names callers pass in. The private structs mirror the native layouts
 * that the calls expect.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace InstallerUtilities {
    public static class LsaWrapper {

        /// <summary>
        /// Account right names exactly as the LSA API expects them; SetRight sends its
        /// privilegeName argument unchanged as the single right to add.
        /// </summary>
        public const string SE_SERVICE_LOGON_NAME = "SeServiceLogonRight";
        public const string SE_BATCH_LOGON_NAME = "SeBatchLogonRight";
        public const string SE_DENY_BATCH_LOGON_NAME = "SeDenyBatchLogonRight";
        public const string SE_DENY_INTERACTIVE_LOGON_NAME = "SeDenyInteractiveLogonRight";
        public const string SE_DENY_NETWORK_LOGON_NAME = "SeDenyNetworkLogonRight";
        public const string SE_DENY_REMOTE_INTERACTIVE_LOGON_NAME = "SeDenyRemoteInteractiveLogonRight";
        public const string SE_DENY_SERVICE_LOGON_NAME = "SeDenyServiceLogonRight";
        public const string SE_INTERACTIVE_LOGON_NAME = "SeInteractiveLogonRight";
        public const string SE_NETWORK_LOGON_NAME = "SeNetworkLogonRight";
        public const string SE_REMOTE_INTERACTIVE_LOGON_NAME = "SeRemoteInteractiveLogonRight";

        /// <summary>
        /// Returns an NTSTATUS, not a Win32 code, so SetRight converts it with
        /// LsaNtStatusToWinError before testing for zero.
        /// </summary>
        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern UInt32 LsaOpenPolicy(
                                        ref LSA_UNICODE_STRING SystemName,
                                        ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
                                        Int32 DesiredAccess,
                                        out IntPtr PolicyHandle);

        /// <summary>
        /// Also returns an NTSTATUS, where zero means the right was added.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern int LsaAddAccountRights(
                                        IntPtr PolicyHandle,
                                        IntPtr AccountSid,
                                        LSA_UNICODE_STRING[] UserRights,
                                        int CountOfRights);

        [DllImport("advapi32", PreserveSig = true)]
        public static extern void FreeSid(IntPtr pSid);

        /// <summary>
        /// SetLastError is set so that Marshal.GetLastWin32Error can report why a lookup failed.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true, PreserveSig = true)]
        private static extern bool LookupAccountName(
                                        string lpSystemName,
                                        string lpAccountName,
                                        IntPtr psid,
                                        ref int cbsid,
                                        StringBuilder domainName,
                                        ref int cbdomainLength,
                                        ref int use);

        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern bool IsValidSid(IntPtr pSid);


        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern int LsaClose(IntPtr ObjectHandle);

        [DllImport("kernel32.dll", PreserveSig = true)]
        private static extern int GetLastError();

        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern int LsaNtStatusToWinError(int status);

        /// <summary>
        /// Returns zero when the right was added, otherwise the Win32 error from the first step
        /// that failed: the name lookup, opening the policy, or adding the right.
        /// </summary>
        public static int SetRight(string accountName, string privilegeName) {
            int winErrorCode = 0;

            IntPtr pSid = IntPtr.Zero;
            int cbSid = 0;
            StringBuilder domainName = new StringBuilder();
            int cbDomainName = 0;
            int use = 0;

            // The first call passes a null SID buffer and zero sizes. It fails, but it writes the
            // required SID and domain-name sizes into cbSid and cbDomainName, and those sizes set
            // the buffers for the second call.
            LookupAccountName(String.Empty, accountName, pSid, ref cbSid, domainName, ref cbDomainName, ref use);
            domainName = new StringBuilder(cbDomainName);
            pSid = Marshal.AllocHGlobal(cbSid);
            var lookupSucceeded = LookupAccountName(String.Empty, accountName, pSid, ref cbSid, domainName, ref cbDomainName, ref use);
            // Read right after the second lookup, before the logging calls below run other Win32
            // code that could overwrite the stored last error.
            var lookupError = Marshal.GetLastWin32Error();

            Logging.UpdateLogFile(string.Format("LookupAccountName result = {0}", lookupSucceeded));
            Logging.UpdateLogFile(string.Format("IsValidSid: {0}", IsValidSid(pSid)));
            Logging.UpdateLogFile(string.Format("LookupAccountName domainName: {0}", domainName));


            // A failed lookup skips all policy work and returns the lookup's Win32 error.
            if (!lookupSucceeded) {
                winErrorCode = lookupError;
                Logging.UpdateLogFile(string.Format("LookupAccountName failed: {0}", winErrorCode));
            } else {
                // Every flag in LSA_AccessPolicy is ORed together, 0x0001 through 0x1000, giving
                // 0x1FFF; the open fails if the caller cannot be granted all of them.
                Int32 access = (int)(
                                LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN |
                                LSA_AccessPolicy.POLICY_CREATE_ACCOUNT |
                                LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE |
                                LSA_AccessPolicy.POLICY_CREATE_SECRET |
                                LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION |
                                LSA_AccessPolicy.POLICY_LOOKUP_NAMES |
                                LSA_AccessPolicy.POLICY_NOTIFICATION |
                                LSA_AccessPolicy.POLICY_SERVER_ADMIN |
                                LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS |
                                LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS |
                                LSA_AccessPolicy.POLICY_TRUST_ADMIN |
                                LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION |
                                LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION
                                );

                // Passed fully zeroed, so no root directory, name, security descriptor or
                // quality-of-service data is supplied.
                LSA_OBJECT_ATTRIBUTES objectAttributes = new LSA_OBJECT_ATTRIBUTES() { Length = 0, RootDirectory = IntPtr.Zero, Attributes = 0, SecurityDescriptor = IntPtr.Zero, SecurityQualityOfService = IntPtr.Zero };

                // A zero buffer and zero length name no remote system, so the policy opened is the
                // local computer's.
                LSA_UNICODE_STRING localsystem = new LSA_UNICODE_STRING();

                IntPtr policyHandle;
                winErrorCode = LsaNtStatusToWinError((int)LsaOpenPolicy(ref localsystem, ref objectAttributes, access, out policyHandle));

                if (winErrorCode != 0) {
                    Logging.UpdateLogFile(string.Format("OpenPolicy failed: {0}", winErrorCode));
                } else {
                    // The rights array holds a single entry, matching the count of 1 passed to
                    // LsaAddAccountRights.
                    LSA_UNICODE_STRING[] userRights = new LSA_UNICODE_STRING[1];
                    userRights[0] = new LSA_UNICODE_STRING();
                    userRights[0].Buffer = Marshal.StringToHGlobalUni(privilegeName);
                    // Lengths are in bytes: Length leaves out the terminating null and
                    // MaximumLength counts it, so "SeServiceLogonRight" (19 characters) gives 38
                    // and 40.
                    userRights[0].Length = (UInt16)(privilegeName.Length * UnicodeEncoding.CharSize);
                    userRights[0].MaximumLength = (UInt16)((privilegeName.Length + 1) * UnicodeEncoding.CharSize);

                    int result = LsaAddAccountRights(policyHandle, pSid, userRights, 1);
                    Marshal.FreeHGlobal(userRights[0].Buffer);

                    Logging.UpdateLogFile(string.Format("LsaAddAccountRights result: {0}", result));
                    winErrorCode = LsaNtStatusToWinError(result);
                    Logging.UpdateLogFile(string.Format("LsaAddAccountRights winErrorCode: {0}", winErrorCode));
                    // The policy handle is closed only on this path, where LsaOpenPolicy
                    // succeeded.
                    LsaClose(policyHandle);
                }
            }
            Marshal.FreeHGlobal(pSid);
            return winErrorCode;
        }

        /// <summary>
        /// Access-mask bits for LsaOpenPolicy; SetRight requests all of them at once.
        /// </summary>
        private enum LSA_AccessPolicy : int {
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004,
            POLICY_TRUST_ADMIN = 0x00000008,
            POLICY_CREATE_ACCOUNT = 0x00000010,
            POLICY_CREATE_SECRET = 0x00000020,
            POLICY_CREATE_PRIVILEGE = 0x00000040,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200,
            POLICY_SERVER_ADMIN = 0x00000400,
            POLICY_LOOKUP_NAMES = 0x00000800,
            POLICY_NOTIFICATION = 0x00001000
        }

        /// <summary>
        /// Sequential layout makes the marshaller place the fields in the order the native
        /// structure expects, so the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES {
            public int Length;
            public IntPtr RootDirectory;
            /// <summary>
            /// Readonly and never assigned, so it always marshals as an empty string with a null
            /// buffer.
            /// </summary>
            public readonly LSA_UNICODE_STRING ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Counted UTF-16 string: Length and MaximumLength are byte counts, and Buffer points to
        /// unmanaged character data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }
    }
}
