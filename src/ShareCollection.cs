/*
 * The local server's shares, listed through netapi32's NetShareEnum at level 0 (share names only).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace InstallerUtilities
{
    /// <summary>
    /// Only the share's name is kept, since level 0 of NetShareEnum returns nothing else.
    /// </summary>
    internal class Share
    {
        public Share(string netName)
        {
            NetName = netName;
        }

        public string NetName { get; }
    }

    /// <summary>
    /// Each read of LocalShares builds a new list from a fresh enumeration, so later changes on the
    /// machine show up on the next read.
    /// </summary>
    internal class ShareCollection : List<Share>
    {
        private const int NERR_Success = 0;
        /// <summary>
        /// This status means the call returned only part of the shares, and the loop must call
        /// again with the updated resumeHandle.
        /// </summary>
        private const int ERROR_MORE_DATA = 234;
        /// <summary>
        /// A preferred length of -1 asks NetShareEnum to allocate a buffer large enough for all
        /// entries.
        /// </summary>
        private const int MAX_PREFERRED_LENGTH = -1;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(string serverName, int level, out IntPtr bufPtr, int prefMaxLen,
                                               out int entriesRead, out int totalEntries, ref int resumeHandle);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// The shares of the local machine; a failed enumeration throws its Win32 error.
        /// </summary>
        public static ShareCollection LocalShares
        {
            get
            {
                var shares = new ShareCollection();
                // Starting at 0 begins the enumeration at the first share; NetShareEnum advances
                // the handle between calls.
                int resumeHandle = 0;
                int status;
                do
                {
                    // A null server name means the local machine; the total count is discarded
                    // because the loop relies on the status instead.
                    status = NetShareEnum(null, 0, out IntPtr buffer, MAX_PREFERRED_LENGTH, out int entriesRead, out _, ref resumeHandle);
                    if (status != NERR_Success && status != ERROR_MORE_DATA)
                    {
                        // Any status other than success or "more data" ends the enumeration with
                        // that Win32 code, and shares gathered in earlier passes are dropped.
                        throw new Win32Exception(status);
                    }
                    try
                    {
                        // SHARE_INFO_0 holds one pointer, to the share's name.
                        for (int i = 0; i < entriesRead; i++)
                        {
                            // The entries sit back to back, so entry i's name pointer is at i *
                            // IntPtr.Size; with 8-byte pointers, entry 2 is read at offset 16.
                            shares.Add(new Share(Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, i * IntPtr.Size))));
                        }
                    }
                    finally
                    {
                        // Each name is copied into a managed string before the buffer that
                        // NetShareEnum allocated is released here, including when reading throws.
                        NetApiBufferFree(buffer);
                    }
                } while (status == ERROR_MORE_DATA);
                return shares;
            }
        }
    }
}
