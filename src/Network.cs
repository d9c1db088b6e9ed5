/*
 * Inspects and changes the local machine's network shares, and checks whether a TCP port is taken.
 * The share-name and port checks return 1 when taken, 0 when free and -1 on error, and show the
 * user a message in both the taken and the error case. The path lookup fails quietly with an empty
 * string. Share creation catches nothing and lets exceptions reach the caller. Share names are
 * checked through ShareCollection, while the path lookup and share creation use the WMI
 * Win32_Share class.
 */
using System;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;

namespace InstallerUtilities
{
    public class Network
    {
        public int IsShareNameInUse(string shareName)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** IsShareNameInUse() **");
            Logging.UpdateLogFile(string.Format("Share name: {0}", shareName));

            int iResult = 0;

            try
            {
                ShareCollection shares = ShareCollection.LocalShares;
                // A null collection is treated as having no shares, so the result stays 0.
                if(shares != null)
                {
                    foreach(Share s in shares)
                    {
                        // The match ignores case, so "data" matches an existing "DATA" share.
                        if(s.NetName.Equals(shareName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            Windows.ShowMessage(Localization.L.Instance.__("KEY_MSG_SHARE_EXISTS",
                                                                           s.NetName));
                            iResult = 1;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logging.UpdateLogFile(string.Format("EXCEPTION: {0}", Windows.GetExceptionMessages(ex)));
                Windows.ShowMessage(Localization.L.Instance.__("KEY_MSG_CANNOT_GET_SHARE_NAMES")
                                    + " "
                                    + Windows.GetExceptionMessages(ex));
                iResult = -1;
            }

            return iResult;
        }

        public string GetLocalPathForShare(string share)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** GetLocalPathForShare() **");
            Logging.UpdateLogFile("Share: " + share);

            try
            {
                string machineName = System.Environment.MachineName;
                // This path is built only for the log.
                string uncPath = string.Format(@"{0}\{1}", machineName, share);
                Logging.UpdateLogFile("UNC path: " + uncPath);

                ManagementScope scope = new ManagementScope(@"\\" + machineName + @"\root\cimv2");
                // Backslashes are escaped before quotes so that the backslash added in front of a
                // quote is not doubled again. For example, a'b becomes a\'b inside the WQL string
                // literal. A null share becomes an empty name, which the query is not expected to
                // match, giving an empty result.
                string escapedShare = (share ?? string.Empty).Replace(@"\", @"\\").Replace("'", @"\'");
                SelectQuery query = new SelectQuery("Select * From Win32_Share Where Name = '" + escapedShare + "'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                string result = string.Empty;

                // If nothing matches, result stays empty; if several objects came back, the last
                // one would win.
                foreach (ManagementObject shareObject in searcher.Get())
                {
                    // A null path value would throw here and be handled by the catch, which
                    // returns an empty string.
                    result = shareObject["path"].ToString();
                }

                Logging.UpdateLogFile(string.Format("Path: {0}", result));
                return result;
            }
            catch (Exception ex)
            {
                // Only logged, with no message box, so callers see the same empty string for "no
                // such share" and for "lookup failed".
                Logging.UpdateLogFile(string.Format("EXCEPTION: {0}", Windows.GetExceptionMessages(ex)));

                //we will silently fail!
                return "";
            }
        }

        public void ShareFolder(string folderName, string shareName, string description)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** ShareFolder() **");

            //create the folder if necessary
            if(!Directory.Exists(folderName))
            {
                // The share must point at an existing folder, so the folder is created first;
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(folderName);
            }

            // Uses the default WMI scope on the local machine.
            ManagementClass managementClass = new ManagementClass("Win32_Share");

            ManagementBaseObject methodParameters = managementClass.GetMethodParameters("Create");
            methodParameters["Path"] = folderName;
            methodParameters["Type"] = 0; //this specifies that we're creating a  "disk drive" share as opposed to other kinds of resources we could share
            methodParameters["Name"] = shareName;
            methodParameters["Description"] = description;

            // Only Path, Type, Name and Description are supplied. A non-zero ReturnValue from
            // Create is thrown as an exception, and any exception from the folder or WMI calls
            // propagates to the caller.
            ManagementBaseObject outParameters = managementClass.InvokeMethod("Create", methodParameters, null);
            uint returnValue = Convert.ToUInt32(outParameters["ReturnValue"]);
            if(returnValue != 0)
            {
                throw new Exception(string.Format("Win32_Share.Create failed with return value {0}", returnValue));
            }
        }

        public int IsTCPPortInUse(int port)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** IsTCPPortInUse() **");

            int iResult = 0;
            Logging.UpdateLogFile(string.Format("Port: {0}", port));

            try
            {
                IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                // A port counts as in use if any active connection has it as its local port, even
                // an outgoing connection that has no listener.
                TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();

                foreach(TcpConnectionInformation tcpi in tcpConnInfoArray)
                {
                    Logging.UpdateLogFile(string.Format("Checking port {0}...", tcpi.LocalEndPoint.Port));

                    if (tcpi.LocalEndPoint.Port == port)
                    {
                        iResult = 1;
                        break;
                    }
                }

                if (iResult != 1)
                {
                    System.Net.IPEndPoint[] tcpListeners = ipGlobalProperties.GetActiveTcpListeners();
                    foreach (System.Net.IPEndPoint ipe in tcpListeners)
                    {
                        Logging.UpdateLogFile(string.Format("Checking port {0}...", ipe.Port));

                        if (ipe.Port == port)
                        {
                            iResult = 1;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile(string.Format("EXCEPTION: {0}", Windows.GetExceptionMessages(ex)));

                Windows.ShowMessage(Localization.L.Instance.__("KEY_MSG_CANNOT_DETERMINE_PORT_IN_USE", port)
                                    + " "
                                    + Windows.GetExceptionMessages(ex));
                iResult = -1;
            }

            // Runs only when the port was found. The error path has already shown its own message
            // and leaves -1, so the user never sees two messages.
            if(iResult == 1)
            {
                Windows.ShowMessage(Localization.L.Instance.__("KEY_MSG_PORT_IN_USE", port, port));
            }

            return iResult;
        }
    }
}
