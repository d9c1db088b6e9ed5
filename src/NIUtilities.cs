/*
 * Reports which GPIB and VISA .NET driver assemblies are present by looking for their DLLs in the
 * global assembly cache folder for MSIL assemblies, and returns the result as bit flags.
 */
using System;
using System.IO;
using System.Reflection;

namespace InstallerUtilities {
    public class NIUtilities {
        /// <summary>
        /// Flag bits are 1 for GPIB and 2 for VISA, so both present gives 3 and neither gives 0.
        /// </summary>
        private const int GPIB_MASK = 0x00000001;
        private const int VISA_MASK = 0x00000002;

        public int VerifyNIDriversInstalled() {

            int flags = 0;

            if (IsGpibDriverInstalled) {
                flags |= GPIB_MASK;
            }

            if (IsVisaDriverInstalled) {
                flags |= VISA_MASK;
            }

            return flags;
        }

        private bool IsGpibDriverInstalled => IsDriverInstalled("NationalInstruments.NI4882", "NationalInstruments.NI4882.dll");

        private bool IsVisaDriverInstalled => IsDriverInstalled("NationalInstruments.Visa", "NationalInstruments.Visa.dll");

        /// <summary>
        /// Scans each version subfolder under the GAC_MSIL folder named subDirectory and returns
        /// true at the first one that holds fileName; a missing root folder returns false.
        /// </summary>
        private bool IsDriverInstalled(string subDirectory, string fileName) {
            Logging.UpdateLogFile("IsDriverInstalled");
            Logging.UpdateLogFile("  subDirectory: " + subDirectory);
            Logging.UpdateLogFile("  fileName: " + fileName);
            string rootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "Microsoft.NET", "assembly", "GAC_MSIL", subDirectory);
            Logging.UpdateLogFile("Root path: " + rootPath);
            if (Directory.Exists(rootPath)) {
                foreach (string subDir in Directory.GetDirectories(rootPath)) {
                    Logging.UpdateLogFile("Checking directory: " + subDir);
                    string filePath = Path.Combine(subDir, fileName);

                    if (File.Exists(filePath)) {
                        // The assembly version is read only for the log, and the read throws if
                        // the file is not a valid assembly.
                        Version version = AssemblyName.GetAssemblyName(filePath).Version;
                        Logging.UpdateLogFile($"Found file: {filePath} Version: {version}");
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
