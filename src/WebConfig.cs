/*
 * Fills in and rewrites web.config and related files during installation. Each public method takes
 * one customActionData string and splits it on ';' into folders, paths and values. It edits files
 * on disk and returns 1 when it runs to its end, or 0 when it stops early. Most methods swap
 * placeholder tokens such as %SERIAL_NUMBER_GUID% or %DATABASE_NAME% by plain string replacement,
 * so a token filled by one call is gone for any later call that looks for it.
 * MergeWebConfigContents and TextFileReplacements apply a second file to a target and then delete
 * that second file. BackUpWebConfigFile and ReplaceWebConfigFile share the same dated
 * Backup\yyyyMMdd_web.config.old name, so running one before the other on the same day changes
 * which copy the other finds and reads.
 */
using InstallerUtilities.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml;

namespace InstallerUtilities
{
    /// <summary>
    /// Holds no fields, so methods share nothing but the files they read and write; each builds its
    /// paths from its own argument layout.
    /// </summary>
    public class WebConfig
    {
        /// <summary>
        /// Expects exactly 'websiteFolder;serial' and writes the serial over every
        /// %SERIAL_NUMBER_GUID% in that folder's web.config. Returns 0 for a wrong part count, an
        /// empty serial or an I/O exception; a missing web.config is reported but still returns 1.
        /// </summary>
        public int SetCPSerialNumber(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** SetCPSerialNumber() **");

            //data format:
            //arg1=website folder;arg2=serial number

            string[] args = customActionData.Split(';');

            // A serial or folder containing ';' yields more than two parts and aborts here, and so
            // does an empty argument, because Split("") gives one empty part.
            if (args.Length != 2)
            {
                Logging.UpdateLogFile("Invalid arguments - aborting...");
                return 0;
            }

            string webFolder = args[0];
            string serialNumber = args[1];
            string webFilePath = Path.Combine(webFolder, "web.config");

            Logging.UpdateLogFile("Customer Portal web.config folder: " + webFolder);
            Logging.UpdateLogFile("Serial Number: " + serialNumber);

            // Checked before any file access, so web.config is left untouched when no serial is
            // given; a serial of spaces is not empty and passes.
            if (String.IsNullOrEmpty(serialNumber))
            {
                Logging.UpdateLogFile("Serial number not specified!");
                Windows.ShowMessage(L.Instance.__("KEY_MSG_NO_SERIAL_NUMBER", webFilePath), null);
                return 0;
            }
            try
            {
                // The existence test keeps ReadAllText from throwing on a missing file, which
                // sends that case down the message-and-return-1 path instead of the catch below.
                if (File.Exists(webFilePath))
                {
                    //set the serial number
                    Logging.UpdateLogFile("Reading CP file contents...");
                    string webFileContents = File.ReadAllText(webFilePath);
                    Logging.UpdateLogFile("Performing replace...");
                    // Replace swaps every occurrence; if the token is already gone the text is
                    // unchanged but is still written back below.
                    webFileContents = webFileContents.Replace("%SERIAL_NUMBER_GUID%", serialNumber);
                    Logging.UpdateLogFile("Writing CP contents...");
                    File.WriteAllText(webFilePath, webFileContents);
                }
                else
                {
                    // Unlike the catch block, this branch does not return, so control reaches the
                    // final return 1.
                    Logging.UpdateLogFile("Customer Portal web.config file not found! (" + webFilePath + ")");
                    Windows.ShowMessage(L.Instance.__("KEY_MSG_CANNOT_LOCATE_CP_WEBCONFIG", webFilePath), null);
                }
            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile("EXCEPTION: " + Windows.GetExceptionMessages(ex));
                Windows.ShowMessage(L.Instance.__("KEY_MSG_CANNOT_SET_SNUM_GUID", webFilePath) + " " + Windows.GetExceptionMessages(ex), null);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Expects five ';'-separated parts: website folder, services folder, folder of
        /// serial_number.txt, a previous serial, and session-manager folder. It picks one serial
        /// and writes it into whichever of the three web.config files still hold
        /// %SERIAL_NUMBER_GUID%. It then records the serial in serial_number.txt files, so a later
        /// run can reuse it.
        /// </summary>
        public int SetSerialNumberGUID(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** SetSerialNumberGUID() **");

            Logging.UpdateLogFile(string.Format("web.config folder: '{0}'", customActionData));

            string[] args = customActionData.Split(';');

            // An empty folder part gives the relative path 'web.config', which File.Exists then
            // looks up in the process's current directory.
            string webFilePathWebsite = Path.Combine(args[0], "web.config");
            string webFilePathServices = Path.Combine(args[1], "web.config");

            string serialNumberFilePath = Path.Combine(args[2], "serial_number.txt");
            // Trimmed so a previous serial of only spaces counts as empty and falls through to the
            // serial_number.txt lookup.
            string existingSerialNumber = args[3].Trim();

            string webFilePathSessMgr = Path.Combine(args[4], "web.config");

            // A second copy of the serial on the all-users desktop, written only inside the
            // session-manager branch below.
            string filePathSerialNumberAdmTools = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "serial_number.txt");

            string newSerialNumber = string.Empty;

            Logging.UpdateLogFile("First web.config folder: '" + webFilePathWebsite + "'");
            Logging.UpdateLogFile("Second web.config folder: '" + webFilePathServices + "'");
            Logging.UpdateLogFile("Third web.config folder: '" + webFilePathSessMgr + "'");
            Logging.UpdateLogFile("serial_number.txt folder: '" + serialNumberFilePath + "'");
            Logging.UpdateLogFile("Previous serial number: '" + existingSerialNumber + "'");

            try
            {
                // Precedence: a passed serial 'abc' wins outright. With an empty argument and a
                // file holding 'xyz', 'xyz' is used. With neither, a new GUID is generated.
                if (String.IsNullOrEmpty(existingSerialNumber))
                {
                    Logging.UpdateLogFile("Checking for existing serial number...");
                    if (File.Exists(serialNumberFilePath))
                    {
                        Logging.UpdateLogFile("Reading serial number from " + serialNumberFilePath + " file contents...");
                        // The file text is used without trimming, so whatever the file holds,
                        // including any trailing line break, becomes the serial written into the
                        // web.config files.
                        existingSerialNumber = File.ReadAllText(serialNumberFilePath);
                    }
                }

                if (String.IsNullOrEmpty(existingSerialNumber))
                {
                    Logging.UpdateLogFile("Getting new GUID...");
                    // Guid.ToString() gives the default 36-character form of 32 hex digits with
                    // hyphens.
                    newSerialNumber = Guid.NewGuid().ToString();
                }
                else
                {
                    Logging.UpdateLogFile("Using previous serial number...");
                    newSerialNumber = existingSerialNumber;
                }

                Logging.UpdateLogFile("Serial number: '" + newSerialNumber + "'");

                //website
                if (!string.IsNullOrWhiteSpace(webFilePathWebsite) && File.Exists(webFilePathWebsite))
                {
                    Logging.UpdateLogFile("Reading " + webFilePathWebsite + " file contents...");
                    string webFileContents = File.ReadAllText(webFilePathWebsite);
                    // The Contains check skips the write when the token is gone, for example on a
                    // rerun after an earlier install filled it, so a value already in the file is
                    // never overwritten.
                    if (webFileContents.Contains("%SERIAL_NUMBER_GUID%"))
                    {
                        Logging.UpdateLogFile("Performing replace...");
                        webFileContents = webFileContents.Replace("%SERIAL_NUMBER_GUID%", newSerialNumber);
                        Logging.UpdateLogFile("Writing " + webFilePathWebsite + " file contents...");
                        File.WriteAllText(webFilePathWebsite, webFileContents);
                    }
                    else
                    {
                        Logging.UpdateLogFile("No replacement needed!");
                    }
                }
                else
                {
                    Logging.UpdateLogFile(webFilePathWebsite + " file not found");
                }

                //services
                if (!string.IsNullOrWhiteSpace(webFilePathServices) && File.Exists(webFilePathServices))
                {
                    Logging.UpdateLogFile("Reading " + webFilePathServices + " file contents...");
                    string webFileContents = File.ReadAllText(webFilePathServices);
                    // Same token check as the website file; each of the three files is handled on
                    // its own, so one missing file does not stop the others.
                    if (webFileContents.Contains("%SERIAL_NUMBER_GUID%"))
                    {
                        Logging.UpdateLogFile("Performing replace...");
                        webFileContents = webFileContents.Replace("%SERIAL_NUMBER_GUID%", newSerialNumber);
                        Logging.UpdateLogFile("Writing " + webFilePathServices + " file contents...");
                        File.WriteAllText(webFilePathServices, webFileContents);
                    }
                    else
                    {
                        Logging.UpdateLogFile("No replacement needed!");
                    }
                }
                else
                {
                    Logging.UpdateLogFile(webFilePathServices + " file not found");
                }

                //session manager
                if (!string.IsNullOrWhiteSpace(webFilePathSessMgr) && File.Exists(webFilePathSessMgr))
                {
                    Logging.UpdateLogFile("Reading " + webFilePathSessMgr + " file contents...");
                    string webFileContents = File.ReadAllText(webFilePathSessMgr);
                    // Same replacement for the session-manager web.config; only when this file
                    // exists does the desktop copy of the serial get written.
                    if (webFileContents.Contains("%SERIAL_NUMBER_GUID%"))
                    {
                        Logging.UpdateLogFile("Performing replace...");
                        webFileContents = webFileContents.Replace("%SERIAL_NUMBER_GUID%", newSerialNumber);
                        Logging.UpdateLogFile("Writing " + webFilePathSessMgr + " file contents...");
                        File.WriteAllText(webFilePathSessMgr, webFileContents);
                    }
                    else
                    {
                        Logging.UpdateLogFile("No replacement needed!");
                    }

                    // Only the desktop file's existence is tested, so a serial already there is
                    // kept even if it differs from newSerialNumber.
                    if (!File.Exists(filePathSerialNumberAdmTools))
                    {
                        Logging.UpdateLogFile("Writing serial number to " + filePathSerialNumberAdmTools + " file...");
                        File.WriteAllText(filePathSerialNumberAdmTools, newSerialNumber);
                    }
                }
                else
                {
                    Logging.UpdateLogFile(webFilePathSessMgr + " file not found");
                }

                //serial number file
                if (!File.Exists(serialNumberFilePath))
                {
                    // Written last and only when absent. On a later run with no serial passed, the
                    // read near the top picks this file up, which keeps one serial across
                    // reinstalls.
                    Logging.UpdateLogFile("Writing serial number to " + serialNumberFilePath + " file...");
                    File.WriteAllText(serialNumberFilePath, newSerialNumber);
                }
            }
            catch (Exception ex)
            {
                // Any I/O failure in the web.config files or the serial files lands here, possibly
                // after some files were already rewritten, and returns 0.
                Logging.UpdateLogFile(string.Format("EXCEPTION: {0}", Windows.GetExceptionMessages(ex)));
                Windows.ShowMessage(L.Instance.__("KEY_MSG_CANNOT_SET_SNUM_GUID", "web.config") + " " + Windows.GetExceptionMessages(ex), null);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Updates the registration email section in web.config (website folder)
        /// </summary>
        /// <param name="customActionData"></param>
        /// <returns></returns>
        public int SetRegistrationEmail(string customActionData)
        {
            // Only the first two ';'-separated parts are used, so an email containing ';' is cut
            // there: 'folder;a;b' stores 'a'.
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** SetRegistrationEmail() **");

            Logging.UpdateLogFile(string.Format("args: '{0}'", customActionData));

            //data format:
            //arg1=web.config folder;arg2=registration email

            string[] args = customActionData.Split(';');

            Logging.UpdateLogFile(string.Format("web.config folder: '{0}'", args[0]));
            Logging.UpdateLogFile(string.Format("Registration e-mail: '{0}'", args[1]));

            //construct the file path
            string webFilePath = Path.Combine(args[0], "web.config");
            
            Logging.UpdateLogFile(string.Format("web.config file: '{0}'", webFilePath));
            // A missing web.config makes ReadAllText throw, so that case returns 0 through the
            // catch, unlike SetCPSerialNumber.
            try
            {
                Logging.UpdateLogFile("Reading file contents...");
                string webFileContents = File.ReadAllText(webFilePath);

                Logging.UpdateLogFile("Performing replace...");
                // There is no Contains check: once the token has been filled, later calls leave
                // the stored email as it is and rewrite the same text.
                webFileContents = webFileContents.Replace("%REGISTRATION_EMAIL%", args[1]);

                Logging.UpdateLogFile("Writing file contents...");
                File.WriteAllText(webFilePath, webFileContents);
            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile(string.Format("EXCEPTION: {0}", Windows.GetExceptionMessages(ex)));
                Windows.ShowMessage(L.Instance.__("KEY_MSG_CANNOT_SET_EMAIL_ADDRESS", args[0]) + " " + Windows.GetExceptionMessages(ex), null);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Update the database name and instance in web.config (website folder)
        /// </summary>
        /// <param name="customActionData"></param>
        /// <returns></returns>
        public int SetDatabaseName(string customActionData)
        {
            // Expects 'folder;database;instance'. It fills %DATABASE_NAME% and %SQL_INSTANCE% in
            // folder\web.config, after mapping local-instance shorthands to the machine name. A
            // missing file or I/O error returns 0.
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** SetDatabaseName() **");

            Logging.UpdateLogFile(string.Format("args: '{0}'", customActionData));

            //data format:
            //arg1=web.config folder;arg2=database name;arg3=sql instance

            string[] args = customActionData.Split(';');

            Logging.UpdateLogFile(string.Format("web.config folder: '{0}'", args[0]));
            Logging.UpdateLogFile(string.Format("Database name: '{0}'", args[1]));
            Logging.UpdateLogFile(string.Format("SQL instance: '{0}'", args[2]));

            string dbSQLInstance = args[2];
            //substitute '(local)' and/or '.' with the actual computer name
            //to get around a possible issue running commandline utilities (like mettrackdb)

            string computerName = Environment.MachineName;
            Logging.UpdateLogFile(string.Format("Computer name: '{0}'", computerName));
            // On a machine named SRV1, '.\SQLEXPRESS' becomes 'SRV1\SQLEXPRESS' and '(local)'
            // becomes 'SRV1'. A bare '.' is not changed because only '.\' is matched, and Replace
            // is case-sensitive, so '(LOCAL)' stays as typed.
            dbSQLInstance = dbSQLInstance.Replace(@".\", computerName + @"\");
            dbSQLInstance = dbSQLInstance.Replace("(local)", computerName);

            Logging.UpdateLogFile(string.Format("New SQL instance: '{0}'", dbSQLInstance));

            //construct the file path
            string webFilePath = Path.Combine(args[0], "web.config");

            Logging.UpdateLogFile(string.Format("web.config file: '{0}'", webFilePath));
            try
            {
                Logging.UpdateLogFile("Reading file contents...");
                string webFileContents = File.ReadAllText(webFilePath);

                Logging.UpdateLogFile("Performing replace...");
                // The database name goes in verbatim; only the instance went through the
                // substitution above.
                webFileContents = webFileContents.Replace("%DATABASE_NAME%", args[1]);
                webFileContents = webFileContents.Replace("%SQL_INSTANCE%", dbSQLInstance);

                Logging.UpdateLogFile("Writing file contents...");
                File.WriteAllText(webFilePath, webFileContents);
            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile(string.Format("EXCEPTION: {0}", Windows.GetExceptionMessages(ex)));
                // The message is given the folder, not the full file path.
                Windows.ShowMessage(L.Instance.__("KEY_MSG_CANNOT_SET_DB_CON_INFO", args[0]) + " " + Windows.GetExceptionMessages(ex), null);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Expects 'folder;address'. It fills %FQDN% with the computer's DNS domain and
        /// %SERVER_AND_PORT% with the address as passed, both by plain replacement in
        /// folder\web.config.
        /// </summary>
        public int SetWinAuthSettings(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** SetWinAuthSettings() **");

            Logging.UpdateLogFile("args: '" + customActionData + "'");

            //data format:
            //arg1=website folder;arg2=web address

            string[] args = customActionData.Split(';');
            // Parts are read by index only, so anything after a second ';' in the address is
            // dropped.
            string webFilePath = Path.Combine(args[0], "web.config");
            string webAddress = args[1];

            Logging.UpdateLogFile("web.config file: '" + webFilePath + "'");
            Logging.UpdateLogFile("Server/port (url): '" + webAddress + "'");

            // DomainName is the DNS domain the computer is registered in, not its full host name,
            // and is empty on a machine outside a domain.
            string fqdn = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;

            if (String.IsNullOrEmpty(fqdn))
            {
                // The fixed fallback keeps %FQDN% from being replaced with an empty string.
                fqdn = "my.domain.name";
            }

            Logging.UpdateLogFile("FQDN: '" + fqdn + "'");

            try
            {
                Logging.UpdateLogFile("Reading file contents...");
                string webFileContents = File.ReadAllText(webFilePath);
                Logging.UpdateLogFile("Performing replace (fqdn)...");
                // Both replacements run on the same text before one write, so either both tokens
                // are filled or, on an exception, the file is left as it was.
                webFileContents = webFileContents.Replace("%FQDN%", fqdn);
                Logging.UpdateLogFile("Performing replace (url)...");
                webFileContents = webFileContents.Replace("%SERVER_AND_PORT%", webAddress);
                Logging.UpdateLogFile("Writing file contents...");
                File.WriteAllText(webFilePath, webFileContents);
            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile("EXCEPTION: " + Windows.GetExceptionMessages(ex));
                // The whole raw argument, rather than the folder, goes into the message.
                Windows.ShowMessage(L.Instance.__("KEY_MSG_CANNOT_SET_HTTPS_URL", customActionData) + " " + Windows.GetExceptionMessages(ex), null);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Expects 'existingFilePath;mergeFilePath' as full file paths, not folders. Both are
        /// loaded as XML and passed to XmlDocumentMergeController.MergeDocuments, merge document
        /// first. The returned document is saved over the existing file, and the merge file is then
        /// deleted. A load, merge or save failure returns 0 and leaves the merge file in place.
        /// </summary>
        public int MergeWebConfigContents(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** MergeWebConfigContents() **");

            Logging.UpdateLogFile(string.Format("args: '{0}'", customActionData));

            //data format
            //arg1[0]=path to existing file
            //arg1[1]=path to merge file

            string[] args = customActionData.Split(';');
            // Paths containing ';' or a missing second part fail this count and return 0 before
            // anything is read.
            if (args.Length != 2)
            {
                Logging.UpdateLogFile("Invalid arguments - aborting...");
                return 0;
            }

            string existingFilePath = args[0];
            string mergeFilePath = args[1];

            Logging.UpdateLogFile(string.Format("Existing file: '{0}'", existingFilePath));
            Logging.UpdateLogFile(string.Format("Merge file: '{0}'", mergeFilePath));

            XmlDocument existingDoc = new XmlDocument();
            XmlDocument mergeDoc = new XmlDocument();

            Logging.UpdateLogFile("Loading existing file...");
            // Both files are checked and parsed before any write, so a missing or malformed file
            // aborts with the existing file untouched on disk.
            if (File.Exists(existingFilePath))
            {
                try
                {
                    existingDoc.Load(existingFilePath);
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile(string.Format("Unable to load existing file: {0}", Windows.GetExceptionMessages(ex)));
                    return 0;
                }
            }
            else
            {
                Logging.UpdateLogFile("Existing file not found - aborting...");
                return 0;
            }

            Logging.UpdateLogFile("Loading merge file...");
            if (File.Exists(mergeFilePath))
            {
                try
                {
                    mergeDoc.Load(mergeFilePath);
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile(string.Format("Unable to load merge file: {0}", Windows.GetExceptionMessages(ex)));
                    return 0;
                }
            }
            else
            {
                Logging.UpdateLogFile("Merge file not found - aborting...");
                return 0;
            }

            // Stays null only when MergeDocuments throws, and that path returns before Save is
            // reached.
            XmlDocument mergedDoc = null;
            
            try
            {
                // The argument order matters: the merge document goes first and the existing one
                // second.
                mergedDoc = XmlDocumentMergeController.MergeDocuments(mergeDoc, existingDoc);
                Logging.UpdateLogFile("Files merged successfully!");
            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile(string.Format("Unable to merge files: {0}", Windows.GetExceptionMessages(ex)));
                return 0;
            }

            try
            {
                Logging.UpdateLogFile("Saving file...");
                // Overwrites the existing file in place; if this throws, the merge file is kept,
                // so a rerun can still find it.
                mergedDoc.Save(existingFilePath);
            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile(string.Format("Unable to save file: {0}", Windows.GetExceptionMessages(ex)));
                return 0;
            }

            //delete merge file...
            Logging.UpdateLogFile("Deleting merge file...");
            // Deleting only after a successful save means the merge input outlives any failure; a
            // failed delete is logged and still returns 1, since the merged file is already saved.
            try
            {
                File.Delete(mergeFilePath);
            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile(string.Format("Unable to delete merge file: {0}", Windows.GetExceptionMessages(ex)));
            }

            return 1;
        }

        /// <summary>
        /// Expects 'targetFilePath;rulesFilePath'. Each rules line is 'find|||replace', and rules
        /// apply in file order to the whole target text. The text is written back once, and the
        /// rules file is then deleted. Only a wrong part count returns 0; missing files skip the
        /// work and return 1.
        /// </summary>
        public int TextFileReplacements(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** TextFileReplacements() **");

            Logging.UpdateLogFile(string.Format("args: '{0}'", customActionData));

            //data format
            //arg1[0]=path to existing file
            //arg1[1]=path to replacements file

            string[] args = customActionData.Split(';');
            // As in the other two-part methods, a ';' inside either path breaks the split and
            // aborts.
            if (args.Length != 2)
            {
                Logging.UpdateLogFile("Invalid arguments - aborting...");
                return 0;
            }

            string existingFilePath = args[0];
            string replacementsFilePath = args[1];

            Logging.UpdateLogFile("Existing file: '" + existingFilePath);
            Logging.UpdateLogFile("Replacements file: '" + replacementsFilePath);

            Logging.UpdateLogFile("Loading replacements file...");
            // With no rules file, nothing is read, written or deleted.
            if (File.Exists(replacementsFilePath))
            {
                Logging.UpdateLogFile("Reading replacements file contents...");
                // ReadAllLines yields lines without their line breaks, so a rule cannot find or
                // insert text spanning several lines.
                List<string> replacementLines = new List<string>(File.ReadAllLines(replacementsFilePath));

                Logging.UpdateLogFile("Loading existing file...");
                if (File.Exists(existingFilePath))
                {
                    Logging.UpdateLogFile("Reading file contents...");
                    // The whole target is held as one string, so a find text can match anywhere,
                    // including across the target's own line breaks.
                    string existingFileContents = File.ReadAllText(existingFilePath);

                    int replacementsMade = 0;

                    Logging.UpdateLogFile("Performing replacements...");
                    foreach (string line in replacementLines)
                    {
                        // StringSplitOptions.None keeps empty parts. 'x|||' gives ["x", ""] and
                        // deletes every 'x'; 'a|||b|||c' gives three parts and the 'c' is ignored.
                        string[] parts = line.Split(new string[] { "|||" }, StringSplitOptions.None);
                        if (parts.Length < 2)
                        {
                            Logging.UpdateLogFile("No '|||' in line '" + line + "' - continuing...");
                            continue;
                        }

                        // The find text is not trimmed, so spaces around '|||' are part of the
                        // match.
                        string textToFind = parts[0];
                        string replacementText = parts[1];

                        Logging.UpdateLogFile("Find: '" + textToFind + "'");
                        Logging.UpdateLogFile("Replace: '" + replacementText + "'");

                        // An empty find text is skipped, because string.Replace throws on an empty
                        // old value. Rules chain: 'a|||b' followed by 'b|||c' turns every 'a' into
                        // 'c'.
                        if (!String.IsNullOrEmpty(textToFind) && existingFileContents.Contains(textToFind))
                        {
                            //perform the replacement...
                            Logging.UpdateLogFile("Found - Performing replacement...");
                            existingFileContents = existingFileContents.Replace(textToFind, replacementText);
                            // Counts rules that matched, not occurrences: one rule replacing ten
                            // places adds 1.
                            replacementsMade++;
                        }
                        else
                        {
                            //log and continue...
                            Logging.UpdateLogFile("Text to replace was not found - continuing......");
                        }

                    }

                    Logging.UpdateLogFile(string.Format("Writing file contents - {0} replacements made", replacementsMade));
                    // The file is rewritten even when replacementsMade is 0.
                    File.WriteAllText(existingFilePath, existingFileContents);
                }

                //delete replacements file...
                try
                {
                    // The rules file is deleted even when the target file was missing and no rule
                    // ran.
                    File.Delete(replacementsFilePath);
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Unable to delete " + replacementsFilePath + ": " + Windows.GetExceptionMessages(ex));
                }
            }

            return 1;
        }

        /// <summary>
        /// Takes the whole argument as the website folder, with no splitting, and copies its
        /// web.config into Backup\yyyyMMdd_web.config.old. The Backup folder is created if needed.
        /// Returns 0 when web.config is missing or the copy fails.
        /// </summary>
        public int BackUpWebConfigFile(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** BackUpWebConfigFile() **");

            Logging.UpdateLogFile("args: '" + customActionData + "'");

            //data format
            //arg1[0]=path to web folder

            string websiteFolder = customActionData;
            // The backup folder sits inside the website folder, the same place
            // ReplaceWebConfigFile uses.
            string backupFolder = Path.Combine(websiteFolder, "Backup");

            Logging.UpdateLogFile("Website folder: '" + websiteFolder + "'");
            Logging.UpdateLogFile("Backup folder: '" + backupFolder + "'");

            string webConfigFilePath = Path.Combine(websiteFolder, "web.config");
            // The name carries only the day, so every run on one day targets the same backup file.
            string backupFilePath = Path.Combine(backupFolder, DateTime.Now.ToString("yyyyMMdd") + "_web.config.old");

            // Checked before the Backup folder is created, so a missing web.config leaves the
            // website folder unchanged.
            if (!File.Exists(webConfigFilePath))
            {
                Logging.UpdateLogFile("Unable to locate " + webConfigFilePath);
                return 0;
            }

            try
            {
                // CreateDirectory also creates any missing parent folders, but the existence test
                // keeps the log quiet when Backup is already there.
                if (!Directory.Exists(backupFolder))
                {
                    Logging.UpdateLogFile("Creating backup folder...");
                    Directory.CreateDirectory(backupFolder);
                }

                Logging.UpdateLogFile("Copying '" + webConfigFilePath + "' to '" + backupFilePath + "'...");
                // Overwrite is on, so a second backup on the same day replaces the first with the
                // current file.
                File.Copy(webConfigFilePath, backupFilePath, true);

            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile("Unable to back up web.config file: " + Windows.GetExceptionMessages(ex));
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Expects 'websiteFolder;newFilesFolder', where the second part may be empty. It saves the
        /// current web.config to the dated backup and puts the new web.config in place. It then
        /// copies selected old lines (connection strings, serial, email, endpoint address and log
        /// settings) from the backup into the new file, matching them by lowercase text. The result
        /// is written with up to five attempts.
        /// </summary>
        public int ReplaceWebConfigFile(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("** ReplaceWebConfigFile() **");

            Logging.UpdateLogFile("args: '" + customActionData + "'");

            //data format
            //arg1[0]=path to web folder
            //arg1[1]=path to new files

            string[] args = customActionData.Split(';');
            // 'folder;' still splits into two parts ["folder", ""], which is how the empty second
            // part reaches the code below.
            if (args.Length != 2)
            {
                Logging.UpdateLogFile("Invalid arguments - aborting...");
                return 0;
            }

            string websiteFolder = args[0];
            string newFilesSourceFolder = args[1];
            string backupFolder = Path.Combine(websiteFolder, "Backup");

            Logging.UpdateLogFile("Website folder: '" + websiteFolder + "'");
            Logging.UpdateLogFile("New file source folder: '" + newFilesSourceFolder + "'");
            Logging.UpdateLogFile("Backup folder: '" + backupFolder + "'");
 
            string webConfigFilePath = Path.Combine(websiteFolder, "web.config");
            // Same dated name as BackUpWebConfigFile, so a backup made by that method earlier in
            // the day is what this method later finds and reads.
            string backupFilePath = Path.Combine(backupFolder, DateTime.Now.ToString("yyyyMMdd") + "_web.config.old");
 

            if (!File.Exists(webConfigFilePath))
            {
                Logging.UpdateLogFile("Unable to locate " + webConfigFilePath);
                return 0;
            }

            // Left empty when no new folder is given; the later branches test this to choose copy
            // over move and to skip copying a new file.
            string webConfigFileNewPath = String.Empty;

            //if new path not specified, we will assume the required replacements have been made in the existing web.config file...
            if (!String.IsNullOrEmpty(newFilesSourceFolder))
            {
                // A new folder without a web.config returns 0 here, before any backup or move
                // takes place.
                webConfigFileNewPath = Path.Combine(newFilesSourceFolder, "web.config");

                if (!File.Exists(webConfigFileNewPath))
                {
                    Logging.UpdateLogFile("Unable to locate source file " + webConfigFileNewPath);
                    return 0;
                }
            }

            Logging.UpdateLogFile("Old file: '" + backupFilePath + "'");
            Logging.UpdateLogFile("Source file: '" + webConfigFileNewPath + "'");
            Logging.UpdateLogFile("Dest file: '" + webConfigFilePath + "'");

            try
            {
                //create backup folder
                if (!Directory.Exists(backupFolder))
                {
                    Logging.UpdateLogFile("Creating backup folder...");
                    Directory.CreateDirectory(backupFolder);
                }
                else
                {
                    Logging.UpdateLogFile("Backup directory already exists");
                }
                 
                //move current web.config file to backup file path (copy it when no new file replaces it)...
                if (!File.Exists(backupFilePath))
                {
                    // When a same-day backup already exists, the current file is not moved, and
                    // the old lines below come from that earlier backup, not from the web.config
                    // in place now.
                    Logging.UpdateLogFile("Moving current web.config file to backup folder...");
                    // Without a new file, a move would leave nothing to edit, so the current file
                    // is copied and stays where it is.
                    if (String.IsNullOrEmpty(webConfigFileNewPath))
                        File.Copy(webConfigFilePath, backupFilePath);
                    else
                        File.Move(webConfigFilePath, backupFilePath);
                }
                else
                {
                    Logging.UpdateLogFile("Backup copy of web.config already exists");
                }

                //copy new web.config file to web folder...
                if (!String.IsNullOrEmpty(webConfigFileNewPath))
                {
                    Logging.UpdateLogFile("Copying new web.config file...");
                    // Overwrite is on because when the backup already existed, the current
                    // web.config was not moved away and still occupies the destination.
                    File.Copy(webConfigFileNewPath, webConfigFilePath, true);
                }
                else
                {
                    Logging.UpdateLogFile("Source not specified - skipping copying new web.config file");
                }
                //get a handle on the new file and clear the read-only attribute if set
                Logging.UpdateLogFile("Clearing Read Only attribute...");
                FileInfo webConfigFileInfo = new FileInfo(webConfigFilePath);
                // Clearing read-only lets the final WriteAllText succeed even when the file in
                // place carries that attribute.
                webConfigFileInfo.IsReadOnly = false;

                //and now overwrite settings in the new file with the old
                //values (connection strings, serial number, registration
                //email, endpoint address and error log settings...)
                string adConnectionLine = string.Empty;
                // Each variable holds a whole line of the backup file, indentation included, and
                // empty means nothing found or already used.
                string metteamContextLine = string.Empty;
                string mettrackdbLine = string.Empty;
                string serialNumberLine = string.Empty;
                string registrationEmailLine = string.Empty;
                string baseAddressLine = string.Empty;
                string metconnectEntitiesLine = string.Empty;
                string metconnectContextLine = string.Empty;
                string errorLogLine = string.Empty;
                string errorLogMaxLine = string.Empty;

                Logging.UpdateLogFile("Reading contents of old web.config file...");
                // First pass over the backup. Each marker is searched in the lowercased line, so
                // case is ignored, and the else-if chain lets a line fill at most one variable.
                // The first six keys keep their first match because of their IsNullOrEmpty guards.
                // The two metconnect keys and the two errorlog keys have no guard, so their last
                // match wins.
                foreach (string line in new List<string>(File.ReadAllLines(backupFilePath)))
                {

                    // Markers include the surrounding quotes, so name="mettrack_dev" matches
                    // exactly that attribute value and not a longer name that only begins with it.
                    if (line.ToLower().Contains("name=\"mettrack_dev\"") && String.IsNullOrEmpty(mettrackdbLine))
                    {
                        //found line - save the connection string...
                        Logging.UpdateLogFile("Found - mettrack_dev connection string line: " + line);
                        mettrackdbLine = line;
                        continue;
                    }
                    else if (line.ToLower().Contains("name=\"metteamcontext\"") && String.IsNullOrEmpty(metteamContextLine))
                    {
                        //found line - save the connection string...
                        Logging.UpdateLogFile("Found - metteamcontext line: " + line);
                        metteamContextLine = line;
                        continue;
                    }
                    else if (line.ToLower().Contains("name=\"adconnection\"") && String.IsNullOrEmpty(adConnectionLine))
                    {
                        //found line - save the connection string...
                        Logging.UpdateLogFile("Found - adconnection line: " + line);
                        adConnectionLine = line;
                        continue;
                    }
                    else if (line.ToLower().Contains("key=\"serialnumber\"") && String.IsNullOrEmpty(serialNumberLine))
                    {
                        //found line - save the serial number...
                        Logging.UpdateLogFile("Found - serialnumber line: " + line);
                        serialNumberLine = line;
                        continue;
                    }
                    else if (line.ToLower().Contains("key=\"registrationemail\"") && String.IsNullOrEmpty(registrationEmailLine))
                    {
                        //found line - save the email address...
                        Logging.UpdateLogFile("Found - registrationemail line: " + line);
                        registrationEmailLine = line;
                        continue;
                    }
                    else if (line.ToLower().Contains("add baseaddress") && String.IsNullOrEmpty(baseAddressLine))
                    {
                        //found line - save the endpoint address...
                        Logging.UpdateLogFile("Found - endpoint baseaddress line: " + line);
                        baseAddressLine = line;
                        continue;
                    }
                    else if (line.ToLower().Contains("metconnectentities"))
                    {
                        //found line - save the connection string...
                        Logging.UpdateLogFile("Found - metconnectEntities line: " + line);
                        // This key and metconnectcontext are matched as bare substrings with no
                        // name= or key= around them, so any line mentioning the word is captured,
                        // and the last one wins.
                        metconnectEntitiesLine = line;
                        continue;
                    }
                    else if (line.ToLower().Contains("metconnectcontext"))
                    {
                        //found line - save the connection string...
                        Logging.UpdateLogFile("Found - metconnectContext line: " + line);
                        metconnectContextLine = line;
                        continue;
                    }
                    else if (line.ToLower().Contains("key=\"errorlogverbosity\""))
                    {
                        //found line - save the log verbosity...
                        Logging.UpdateLogFile("Found - errorlogverbosity line: " + line);
                        errorLogLine = line;
                        continue;
                    }
                    else if (line.ToLower().Contains("key=\"errorlogmaximumdays\""))
                    {
                        //found line - save the log retention days...
                        Logging.UpdateLogFile("Found - errorlogmaximumdays line: " + line);
                        errorLogMaxLine = line;
                        continue;
                    }

                }

                Logging.UpdateLogFile("Updating contents of new web.config file...");
                // The file read here is the new web.config copied in above, or the untouched
                // current one when no new folder was given.
                List<string> newFileLines = new List<string>(File.ReadAllLines(webConfigFilePath));
                StringBuilder newWebConfigFileContents = new StringBuilder();

                // Second pass over the new file. A line matching a marker, with a saved old line
                // still available, is replaced whole by that old line. Each saved line is then
                // emptied, so only the first matching line in the new file is replaced and later
                // ones are kept. Markers with nothing saved leave the new file's line as it is.
                foreach (string line in newFileLines)
                {
                    if (line.ToLower().Contains("name=\"mettrack_dev\"") && !String.IsNullOrEmpty(mettrackdbLine))
                    {
                        // Only the mettrack_dev line is altered before reuse; every other saved
                        // line is written back exactly as it was in the old file.
                        string replacementLine = mettrackdbLine;
                        //replacement line found
                        if (!replacementLine.ToLower().Contains("trustservercertificate=true"))
                        {
                            //insert this into the line...
                            Logging.UpdateLogFile("Inserting 'TrustServerCertificate=True' into connection string...");
                            // find the end of the datasource, so we can insert before that...
                            int pos = replacementLine.ToLower().IndexOf("\" providername=");
                            // The insertion point is the closing quote of connectionString just
                            // before the attribute. With one space before providerName,
                            // '...Database=Y" providerName="..."' becomes
                            // '...Database=Y;TrustServerCertificate=True" providerName="..."'.
                            // With a line break or two spaces there, pos is -1 and the line stays
                            // unchanged.
                            if (pos >= 0)
                            {
                                // The position is found in the lowercased copy but applied to the
                                // original line, which relies on ToLower keeping the length the
                                // same.
                                replacementLine = replacementLine.Substring(0, pos) + ";TrustServerCertificate=True" + replacementLine.Substring(pos);
                            }
                            else
                            {
                                Logging.UpdateLogFile("Error: Unable to locate 'TrustServerCertificate=True' position in connection string!");
                            }
                        }
                        Logging.UpdateLogFile("Found - Replacing mettrack_dev connection string line: " + line + " => " + replacementLine);
                        //write out the line..
                        newWebConfigFileContents.AppendLine(replacementLine);
                        // Emptied so a second mettrack_dev line in the new file keeps its own text
                        // instead of getting a duplicate of the old line.
                        mettrackdbLine = String.Empty;
                    }
                    else if (line.ToLower().Contains("name=\"metteamcontext\"") && !String.IsNullOrEmpty(metteamContextLine))
                    {
                        //replacement line found
                        Logging.UpdateLogFile("Found - Replacing metteamcontext connection string line: " + line + " => " + metteamContextLine);
                        //write out the line..
                        newWebConfigFileContents.AppendLine(metteamContextLine);
                        metteamContextLine = String.Empty;
                    }
                    else if (line.ToLower().Contains("name=\"adconnection\"") && !String.IsNullOrEmpty(adConnectionLine))
                    {
                        //replacement line found
                        Logging.UpdateLogFile("Found - Replacing AD connection line: " + line + " => " + adConnectionLine);
                        //write out the line..
                        newWebConfigFileContents.AppendLine(adConnectionLine);
                        adConnectionLine = String.Empty;
                    }
                    else if (line.ToLower().Contains("key=\"serialnumber\"") && !String.IsNullOrEmpty(serialNumberLine))
                    {
                        //replacement line found
                        Logging.UpdateLogFile("Found - Replacing serial number line: " + line + " => " + serialNumberLine);
                        //write out the line...
                        newWebConfigFileContents.AppendLine(serialNumberLine);
                        serialNumberLine = String.Empty;
                    }
                    else if (line.ToLower().Contains("key=\"registrationemail\"") && !String.IsNullOrEmpty(registrationEmailLine))
                    {
                        //replacement line found
                        Logging.UpdateLogFile("Found - Replacing registration email line: " + line + " => " + registrationEmailLine);
                        //write out the line...
                        newWebConfigFileContents.AppendLine(registrationEmailLine);
                        registrationEmailLine = String.Empty;
                    }
                    else if (line.ToLower().Contains("add baseaddress") && !String.IsNullOrEmpty(baseAddressLine))
                    {
                        //replacement line found
                        Logging.UpdateLogFile("Found - Replacing endpoint baseaddress line: " + line + " => " + baseAddressLine);
                        //write out the line...
                        newWebConfigFileContents.AppendLine(baseAddressLine);
                        baseAddressLine = String.Empty;
                    }
                    else if (line.ToLower().Contains("metconnectentities") && !String.IsNullOrEmpty(metconnectEntitiesLine))
                    {
                        //replacement line found
                        Logging.UpdateLogFile("Found - Replacing endpoint baseaddress line: " + line + " => " + metconnectEntitiesLine);
                        //write out the line...
                        newWebConfigFileContents.AppendLine(metconnectEntitiesLine);
                        metconnectEntitiesLine = String.Empty;
                    }
                    else if (line.ToLower().Contains("metconnectcontext") && !String.IsNullOrEmpty(metconnectContextLine))
                    {
                        //replacement line found
                        Logging.UpdateLogFile("Found - Replacing metconnectcontext line: " + line + " => " + metconnectContextLine);
                        //write out the line...
                        newWebConfigFileContents.AppendLine(metconnectContextLine);
                        metconnectContextLine = String.Empty;
                    }
                    else if (line.ToLower().Contains("key=\"errorlogverbosity\"") && !String.IsNullOrEmpty(errorLogLine))
                    {
                        //replacement line found
                        Logging.UpdateLogFile("Found - Replacing errorlogverbosity line: " + line + " => " + errorLogLine);
                        //write out the line...
                        newWebConfigFileContents.AppendLine(errorLogLine);
                        errorLogLine = String.Empty;
                    }
                    else if (line.ToLower().Contains("key=\"errorlogmaximumdays\"") && !String.IsNullOrEmpty(errorLogMaxLine))
                    {
                        //replacement line found
                        Logging.UpdateLogFile("Found - Replacing errorlogmaximumdays line: " + line + " => " + errorLogMaxLine);
                        //write out the line...
                        newWebConfigFileContents.AppendLine(errorLogMaxLine);
                        errorLogMaxLine = String.Empty;
                    }
                    else
                    {
                        //keep existing setting...
                        newWebConfigFileContents.AppendLine(line);
                    }
                }

                // Up to five immediate attempts with no pause between them. After the fifth
                // failure, a message is shown and 0 returned, and web.config keeps the content it
                // had before this write.
                int tryCount = 0;
                while (true)
                {
                    try
                    {
                        tryCount++;
                        Logging.UpdateLogFile("Writing file contents...");
                        // AppendLine puts Environment.NewLine after every line, so the written
                        // file always ends with a line break, whatever the new file's own endings
                        // were.
                        File.WriteAllText(webConfigFilePath, newWebConfigFileContents.ToString());
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile("Failed to write to web.config file: " + Windows.GetExceptionMessages(ex));
                        // tryCount is raised before the write, so the check after attempt five
                        // ends the loop.
                        if (tryCount >= 5)
                        {
                            Windows.ShowMessage(L.Instance.__("KEY_MSG_FAILED_WRITING_WEB_CONFIG", webConfigFilePath), null);
                            return 0;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Reached by failures in creating Backup, the move or copy, or reading either
                // file. If the new-file copy fails after a move, the previous web.config exists
                // only in the Backup folder.
                Logging.UpdateLogFile("Unable to replace web.config file: " + Windows.GetExceptionMessages(ex));
                return 0;
            }

            // Reached only after the merged text has been written, since the write loop's only
            // exits are this break and the return 0 above.
            return 1;
        }

    }

    
}
