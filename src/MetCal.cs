/*
 * Writes folder paths and language settings chosen by the installer into the product's INI
 * configuration file under the common application data folder, using the Win32 profile-string API.
 * SetShare takes a shared-folder path and points the startup and editor keys at it and its
 * subfolders, reading the share's own startup.ini to choose between fixed prompt names and prompt
 * file paths. WriteEntries takes a title and language pair and points the data, help and
 * working-folder keys at fixed folders under that same application data folder. Both return 1 once
 * they reach the writes and 0 when they skip, and both log every step and every failed write.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;


namespace InstallerUtilities {
    /// <summary>
    /// Stateless; each public method reads and writes the files directly, and the two can run in
    /// either order because neither reads a key the other writes.
    /// </summary>
    public class MetCal {

        /// <summary>
        /// Returns nonzero on success and zero on failure; every write below tests for zero and
        /// only logs it, never stopping.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFilename);

        /// <summary>
        /// Returns the number of characters copied into lpReturnedString, not counting the null;
        /// when the file or key is missing, the lpDefault text is copied instead.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern Int32 MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf, ref int len);

        /// <summary>
        /// customActionData is the shared-folder path itself, not a delimited list; returns 0 when
        /// it skips and 1 once the writes have been attempted.
        /// </summary>
        public int SetShare(string customActionData) {

            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("SetShare entered");
            Logging.UpdateLogFile("customActionData: " + customActionData);

            string sharePath = customActionData;

            // A null or empty path returns 0 before the configuration file is touched.
            if (string.IsNullOrEmpty(sharePath)) {
                Logging.UpdateLogFile("SetShare: Unable to parse CustomActionData - aborting");
                return 0;
            }
            Logging.UpdateLogFile($"SetShare: Sharepath: {sharePath}");

            // Exact, case-sensitive comparison against the raw argument before trimming: C:\ and 0
            // mean no share and return 0, while c:\ or C: carry on.
            if ((sharePath != "C:\\") && (sharePath != "0")) {
                //get fileinfo for metcal.ini file
                FileInfo metcalini = new FileInfo(Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData) + @"\Fluke\metcal.ini");

                Logging.UpdateLogFile(string.Format("SetShare: metcal.ini = {0}", metcalini));
                // The configuration file path is fixed under the common application data folder;
                // if the file is absent, nothing is written and 0 is returned.
                if (!metcalini.Exists) {
                    Logging.UpdateLogFile("SetShare: Cannot find metcal.ini, skipping SetShare");
                    return 0;
                } else {
                    //check for write permissions
                    if ((metcalini.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
                        // Reached when the read-only attribute is set. That attribute is the only
                        // check, so any other cause of a failed write shows up later as a zero
                        // return.
                        Logging.UpdateLogFile("SetShare: Unable to write to metcal.ini file, skipping SetShare");
                        return 0;
                    }
                }

                // Strips every trailing backslash so the subfolder paths built below get exactly
                // one separator: D:\Share\ becomes D:\Share, and then D:\Share\acc.
                sharePath = sharePath.TrimEnd('\\');
                // A share path that does not exist as a directory returns 0 before any key is
                // written.
                if (!Directory.Exists(sharePath)) {
                    Logging.UpdateLogFile("SetShare: Path does not exist: " + sharePath);
                    return 0;
                }

                // Starts true and stays true unless the share's startup.ini names another storage
                // type.
                bool isMetteamStorage = true;
                // Capacity 100 is passed as nSize, so a longer storage value is cut short before
                // the comparison.
                StringBuilder storageType = new StringBuilder(100);

                // When startup.ini or its storage key is missing, the seven-character default is
                // copied and counted, so the read still returns more than zero and the storage
                // type keeps its default.
                Logging.UpdateLogFile("SetShare: Reading storage setting from startup.ini file...");

                //check storage type - metteam or not?
                if (GetPrivateProfileString("startup", "storage", "metteam", storageType, storageType.Capacity, sharePath + @"\startup.ini") > 0) {
                    // Lowercased first, so any capitalisation of the default value matches.
                    isMetteamStorage = (storageType.ToString().ToLower() == "metteam");
                    Logging.UpdateLogFile(string.Format("SetShare: Is METTEAM? {0}", isMetteamStorage));
                } else {
                    Logging.UpdateLogFile("SetShare: Unable to read storage setting from startup.ini file - assuming METTEAM");
                }

                // shareddir and rinfdir both take the trimmed share path itself.
                Logging.UpdateLogFile("SetShare: Modifying metcal.ini, sharePath = " + sharePath);

                // Write to INI file
                var writeResult = WritePrivateProfileString("startup", "shareddir", sharePath, metcalini.FullName);
                if (writeResult == 0) {
                    Logging.UpdateLogFile("Setting 'sharreddir' entry in 'startup' to the value '" + sharePath + "' failed");
                } else {
                    Logging.UpdateLogFile("SetShare: Directory '" + sharePath + "' does not exist");
                }

                writeResult = WritePrivateProfileString("startup", "rinfdir", sharePath, metcalini.FullName);
                if (writeResult == 0) {
                    Logging.UpdateLogFile("Setting 'rinfdir' entry in 'startup' to the value '" + sharePath + "' failed");
                }

                // Optional subfolders acc, pic, UserPrograms and CorTemplates are written only if
                // they exist on the share; otherwise their keys keep whatever value the file
                // already holds.
                string folderPath = sharePath + @"\acc";
                if (Directory.Exists(folderPath)) {
                    writeResult = WritePrivateProfileString("startup", "accdir", folderPath, metcalini.FullName);
                    if (writeResult == 0) {
                        Logging.UpdateLogFile("Setting 'accdir' entry in 'startup' to the value '" + folderPath + "' failed");
                    } else {
                        Logging.UpdateLogFile("SetShare: Directory '" + folderPath + "' does not exist");
                    }
                }

                folderPath = sharePath + @"\pic";
                if (Directory.Exists(folderPath)) {
                    writeResult = WritePrivateProfileString("startup", "picdir", folderPath, metcalini.FullName);
                    if (writeResult == 0) {
                        Logging.UpdateLogFile("Setting 'picdir' entry in 'startup' to the value '" + folderPath + "' failed");
                    } else {
                        Logging.UpdateLogFile("SetShare: Directory '" + folderPath + "' does not exist");
                    }
                }

                // proc is written without an existence check, and the same path fills procdir and
                // four Editor keys.
                folderPath = sharePath + @"\proc"; //we know the procedure directory should exist
                writeResult = WritePrivateProfileString("startup", "procdir", folderPath, metcalini.FullName);
                if (writeResult == 0) {
                    Logging.UpdateLogFile("Setting 'procdir' entry in 'startup' to the value '" + folderPath + "' failed");
                }
                writeResult = WritePrivateProfileString("Editor", "Save Path", folderPath, metcalini.FullName);
                if (writeResult == 0) {
                    Logging.UpdateLogFile("Setting 'Save Path' entry in 'Editor' to the value '" + folderPath + "' failed");
                }
                writeResult = WritePrivateProfileString("Editor", "Pack Read Directory", folderPath, metcalini.FullName);
                if (writeResult == 0) {
                    Logging.UpdateLogFile("Setting 'Pack Read Directory' entry in 'Editor' to the value '" + folderPath + "' failed");
                }
                writeResult = WritePrivateProfileString("Editor", "Pack Write Directory", folderPath, metcalini.FullName);
                if (writeResult == 0) {
                    Logging.UpdateLogFile("Setting 'Pack Write Directory' entry in 'Editor' to the value '" + folderPath + "' failed");
                }
                writeResult = WritePrivateProfileString("Editor", "Unpack Write Directory", folderPath, metcalini.FullName);
                if (writeResult == 0) {
                    Logging.UpdateLogFile("Setting 'Unpack Write Directory' entry in 'Editor' to the value '" + folderPath + "' failed");
                }

                folderPath = sharePath + @"\UserPrograms";
                if (Directory.Exists(folderPath)) {
                    writeResult = WritePrivateProfileString("startup", "user_prog_dir", folderPath, metcalini.FullName);
                    if (writeResult == 0) {
                        Logging.UpdateLogFile("Setting 'user_prog_dir' entry in 'startup' to the value '" + folderPath + "' failed");
                    } else {
                        Logging.UpdateLogFile("SetShare: " + folderPath + " does not exist");
                    }
                }

                // The default storage type gets fixed prompt names; any other storage gets full
                // paths to prompt files under the share's PromptFiles folder, written whether or
                // not those files exist.
                if (isMetteamStorage) {
                    writeResult = WritePrivateProfileString("startup", "fail_prompt", "Default Fail Prompt", metcalini.FullName);
                    if (writeResult == 0) {
                        Logging.UpdateLogFile("Setting 'fail_prompt' entry in 'startup' to the value 'Default Fail Prompt' failed");
                    }
                    writeResult = WritePrivateProfileString("startup", "pass_prompt", "Default Pass Prompt", metcalini.FullName);
                    if (writeResult == 0) {
                        Logging.UpdateLogFile("Setting 'pass_prompt' entry in 'startup' to the value 'Default Pass Prompt' failed");
                    }
                    writeResult = WritePrivateProfileString("startup", "prompt", "Default Pre Prompt", metcalini.FullName);
                    if (writeResult == 0) {
                        Logging.UpdateLogFile("Setting 'prompt' entry in 'startup' to the value 'Default Pre Prompt' failed");
                    }
                } else {
                    //cannot know if any subdirectory exist prior to SetShare($) running - so no verification 
                    writeResult = WritePrivateProfileString("startup", "fail_prompt", sharePath + @"\PromptFiles\fail_prompt_metconnect.txt", metcalini.FullName);
                    if (writeResult == 0) {
                        Logging.UpdateLogFile("Setting 'fail_prompt' entry in 'startup' to the value 'Default Fail Prompt' failed");
                    }
                    writeResult = WritePrivateProfileString("startup", "pass_prompt", sharePath + @"\PromptFiles\pass_prompt_metconnect.txt", metcalini.FullName);
                    if (writeResult == 0) {
                        Logging.UpdateLogFile("Setting 'pass_prompt' entry in 'startup' to the value 'Default Pass Prompt' failed");
                    }
                    writeResult = WritePrivateProfileString("startup", "prompt", sharePath + @"\PromptFiles\preprompt_metconnect.txt", metcalini.FullName);
                    if (writeResult == 0) {
                        Logging.UpdateLogFile("Setting 'prompt' entry in 'startup' to the value 'Default Pre Prompt' failed");
                    }
                }

                folderPath = sharePath + @"\CorTemplates";
                if (Directory.Exists(folderPath)) {
                    writeResult = WritePrivateProfileString("startup", "cortemplates", folderPath, metcalini.FullName);
                    if (writeResult == 0) {
                        Logging.UpdateLogFile("Setting 'cortemplates' entry in 'startup' to the value '" + folderPath + "' failed");
                    } else {
                        Logging.UpdateLogFile("SetShare: " + folderPath + " does not exist");
                    }
                }
            } else {
                // Reached for the share values C:\ and 0.
                Logging.UpdateLogFile("SetShare: Skipping SetShare, sharePath = " + sharePath);
                return 0;
            }

            // Returns 1 even if some writes failed; those failures appear only in the log.
            return 1;
        }

        /// <summary>
        /// customActionData must be exactly two semicolon-separated fields, title then language,
        /// for example "Title;de". The configuration file is checked first, so a missing or
        /// read-only file returns 0 before the data is parsed.
        /// </summary>
        public int WriteEntries(string customActionData) {

            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("WriteEntries: entered");

            Logging.UpdateLogFile("customActionData: " + customActionData);

            // rootDataDir is a fixed folder under the common application data folder, and
            // workingDataDir is a fixed subfolder of it; neither is checked or created here, only
            // written as paths.
            DirectoryInfo rootDataDir = new DirectoryInfo(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fluke"));

            DirectoryInfo workingDataDir = new DirectoryInfo(Path.Combine(rootDataDir.FullName, "METCAL"));

            //get fileinfo for metcal.ini file
            FileInfo metcalini = new FileInfo(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "Fluke", "metcal.ini"));

            Logging.UpdateLogFile(string.Format("WriteEntries: metcal.ini = {0}", metcalini));
            // Same existence and read-only test as SetShare, on a path built with Path.Combine
            // rather than by concatenation.
            if (!metcalini.Exists) {
                Logging.UpdateLogFile("WriteEntries: Cannot find metcal.ini, skipping WriteEntries");
                return 0;
            } else {
                //check for write permissions
                if ((metcalini.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
                    Logging.UpdateLogFile("WriteEntries: Unable to write to metcal.ini file, skipping WriteEntries");
                    return 0;
                }
            }
            //- Get the customactiondata -
            //- ptitle_l is the version of MET/TEAM -
            string ptitle_l = string.Empty;
            string languageIn = string.Empty;

            // Split keeps empty fields, so "Title;" yields two parts with an empty language.
            string[] sub = customActionData.Split(';');
            // Any other count fails: "a;b;c" splits into 3 parts and returns 0 with nothing
            // written, and a string with no semicolon gives 1 part.
            if (sub.Length == 2) {
                ptitle_l = sub[0];
                languageIn = sub[1];

                Logging.UpdateLogFile("WriteEntries: pTitleL = " + ptitle_l);
                Logging.UpdateLogFile("WriteEntries: language = " + languageIn);
            } else {
                Logging.UpdateLogFile("WriteEntries: Could not parse CustomActionData");
                Logging.UpdateLogFile(string.Format("WriteEntries: customActionData.Length = {0}", sub.Length));
                return 0;

            }

            // An empty title, as in ";de", leaves ptitle_l untouched, while the language keys
            // below are still written.
            if (!(string.IsNullOrEmpty(ptitle_l))) {
                var writeResultPtitle = WritePrivateProfileString("startup", "ptitle_l", ptitle_l, metcalini.FullName);
                if (writeResultPtitle == 0) {
                    Logging.UpdateLogFile("Setting 'ptitle_l' entry in 'startup' to the value '" + ptitle_l + "' failed");
                }
            }

            // The config and varfile keys point at files inside the working data folder; those
            // files are not checked for existence.
            string configFile = @"instrument_configuration.json";
            string configPath = Path.Combine(workingDataDir.FullName, configFile); //build up the path

            var writeResultConfigFile = WritePrivateProfileString("startup", "config", configPath, metcalini.FullName);
            if (writeResultConfigFile == 0) {
                Logging.UpdateLogFile("Setting 'config' entry in 'startup' to the value '" + configPath + "' failed");
            }

            string varFile = "variable.dat";
            string varPath = Path.Combine(workingDataDir.FullName, varFile); //build up the path

            var writeResultVarFile = WritePrivateProfileString("startup", "varfile", varPath, metcalini.FullName);
            if (writeResultVarFile == 0) {
                Logging.UpdateLogFile("Setting 'varfile' entry in 'startup' to the value '" + varPath + "' failed");
            }

            // Write to INI file
            var writeResult = WritePrivateProfileString("startup", "user_cwd", workingDataDir.FullName, metcalini.FullName);
            if (writeResult == 0) {
                Logging.UpdateLogFile("Setting 'user_cwd' entry in 'startup' to the value '" + workingDataDir.FullName + "' failed");
            }

            // workdir gets the root folder, while user_cwd above and user_data_dir below both get
            // the working folder.
            writeResult = WritePrivateProfileString("startup", "workdir", rootDataDir.FullName, metcalini.FullName);
            if (writeResult == 0) {
                Logging.UpdateLogFile("Setting 'workdir' entry in 'startup' to the value '" + rootDataDir.FullName + "' failed");
            }

            writeResult = WritePrivateProfileString("startup", "user_data_dir", workingDataDir.FullName, metcalini.FullName);
            if (writeResult == 0) {
                Logging.UpdateLogFile("Setting 'user_data_dir' entry in 'startup' to the value '" + workingDataDir.FullName + "' failed");
            }

            // Corrections, IniFiles and MathFiles sit under the working folder; Help sits under
            // the root folder.
            string correctDir = Path.Combine(workingDataDir.FullName, "Corrections");
            writeResult = WritePrivateProfileString("startup", "correctdir", correctDir, metcalini.FullName);
            if (writeResult == 0) {
                Logging.UpdateLogFile("Setting 'correctdir' entry in 'startup' to the value '" + correctDir + "' failed");
            }

            string helpDir = Path.Combine(rootDataDir.FullName, "Help");

            writeResult = WritePrivateProfileString("startup", "helpdir", helpDir, metcalini.FullName);
            if (writeResult == 0) {
                Logging.UpdateLogFile("Setting 'helpdir' entry in 'startup' to the value '" + helpDir + "' failed");
            }

            string rifwifDir = Path.Combine(workingDataDir.FullName, "IniFiles");

            writeResult = WritePrivateProfileString("startup", "rifwifdir", rifwifDir, metcalini.FullName);
            if (writeResult == 0) {
                Logging.UpdateLogFile("Setting 'rifwifdir' entry in 'startup' to the value '" + rifwifDir + "' failed");
            }

            string mathfileDir = Path.Combine(workingDataDir.FullName, "MathFiles");
            writeResult = WritePrivateProfileString("startup", "mathfiledir", mathfileDir, metcalini.FullName);
            if (writeResult == 0) {
                Logging.UpdateLogFile("Setting 'mathfiledir' entry in 'startup' to the value '" + mathfileDir + "' failed");
            }

            // An empty language writes neither Language key.
            if (!string.IsNullOrEmpty(languageIn)) {
                // browserLanguage is lowercased, and zh and pt gain a region suffix, while
                // UILanguage keeps the original text: "PT" gives pt-br and PT, and "de" gives de
                // and de.
                string browserLanguage = languageIn.ToLower();
                if (browserLanguage == "zh") {
                    browserLanguage += "-cn";
                } else if (browserLanguage == "pt") {
                    browserLanguage += "-br";
                }
                // Both keys go to the Language section, which the profile API creates if it is
                // missing.
                writeResult = WritePrivateProfileString("Language", "browserLanguage", browserLanguage, metcalini.FullName);
                if (writeResult == 0) {
                    Logging.UpdateLogFile("Setting 'browserLanguage' entry in 'Language' to the value '" + browserLanguage + "' failed");
                }

                writeResult = WritePrivateProfileString("Language", "UILanguage", languageIn, metcalini.FullName);
                if (writeResult == 0) {
                    Logging.UpdateLogFile("Setting 'UILanguage' entry in 'Language' to the value '" + languageIn + "' failed");
                }
            }
            // Reached after all writes whatever their results, since failures are only logged.
            return 1;
        }

    }
}
