/*
 * The jobs that reach Windows DLLs, here through the Windows API stand-in (stubs/WindowsApi):
 * MetCal's INI profile strings and LsaWrapper's account rights.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace InstallerUtilities.Tests
{
    /// <summary>
    /// Tests MetCal's edits of the shared metcal.ini and LsaWrapper's recording of account rights.
    /// The constructor rewrites a fixed metcal.ini before each test, and Dispose deletes it before
    /// the base class removes the test's own folder. Tests call SetShare or WriteEntries, check the
    /// 1 or 0 they return, then read the file back through Entries and compare single keys. The
    /// rights tests point LsaWrapper at a file in the test folder through an environment variable
    /// and check the codes returned. Every test uses one metcal.ini path, so they depend on the
    /// assembly-wide setting that turns off parallel tests.
    /// </summary>
    public class WindowsApiTests : JobTest
    {
        /// <summary>
        /// This lies outside the per-test Folder, so base.Dispose does not remove it; the
        /// constructor and Dispose manage the ini file themselves.
        /// </summary>
        private static readonly string FlukeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fluke");
        private static readonly string MetcalIni = Path.Combine(FlukeFolder, "metcal.ini");

        public WindowsApiTests()
        {
            Directory.CreateDirectory(FlukeFolder);
            // The fixture has a leading comment line, mixed-case keys with spaces around '=', and
            // an [Other] section. Tests use these to check that comments survive, that keys match
            // case-insensitively, and that other sections stay untouched.
            File.WriteAllText(MetcalIni, "; settings\r\n[Startup]\r\nPTitle_L = Old\r\nshareddir=old\r\n\r\n[Other]\r\nx=1\r\n");
        }

        public override void Dispose()
        {
            // The ini file is deleted first, then the base class removes the test folder.
            File.Delete(MetcalIni);
            base.Dispose();
        }

        /// <summary>"section/key" (in lower case) to value, for each entry of metcal.ini.</summary>
        private static Dictionary<string, string> Entries()
        {
            // Section names and keys are lower-cased, and values are trimmed. Lines with neither
            // '[' nor '=', such as "; settings" or blank lines, are skipped. For example,
            // "PTitle_L = Old" under [Startup] becomes "startup/ptitle_l" mapped to "Old".
            var entries = new Dictionary<string, string>();
            string section = "";
            foreach (string line in File.ReadAllLines(MetcalIni).Select(l => l.Trim()))
            {
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']').ToLower();
                }
                else if (line.Contains("="))
                {
                    string key = section + "/" + line.Substring(0, line.IndexOf('=')).Trim().ToLower();
                    // Because keys are compared in lower case, this fails if a write appended a
                    // second line for a key instead of replacing the existing one.
                    Assert.False(entries.ContainsKey(key), "duplicate " + key);
                    entries[key] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            return entries;
        }

        [Fact]
        public void SetShareWritesTheShareFolders()
        {
            Directory.CreateDirectory(PathIn("acc"));
            Directory.CreateDirectory(PathIn("CorTemplates"));

            // The share is passed with a trailing backslash, while the expected values have none,
            // so SetShare must drop it. The proc paths are expected even though no proc folder was
            // created.
            Assert.Equal(1, new MetCal().SetShare(Folder + @"\"));

            Dictionary<string, string> entries = Entries();
            Assert.Equal(Folder, entries["startup/shareddir"]);
            Assert.Equal(Folder, entries["startup/rinfdir"]);
            Assert.Equal(Folder + @"\acc", entries["startup/accdir"]);
            Assert.Equal(Folder + @"\CorTemplates", entries["startup/cortemplates"]);
            Assert.False(entries.ContainsKey("startup/picdir"));
            Assert.False(entries.ContainsKey("startup/user_prog_dir"));
            foreach (string key in new[] { "startup/procdir", "editor/save path", "editor/pack read directory", "editor/pack write directory", "editor/unpack write directory" })
            {
                Assert.Equal(Folder + @"\proc", entries[key]);
            }
            Assert.Equal("Default Fail Prompt", entries["startup/fail_prompt"]);
            Assert.Equal("Default Pass Prompt", entries["startup/pass_prompt"]);
            Assert.Equal("Default Pre Prompt", entries["startup/prompt"]);
            // A key outside [Startup] must keep its original value.
            Assert.Equal("1", entries["other/x"]);
        }

        [Fact]
        public void SetSharePointsOtherStorageAtThePromptFiles()
        {
            // With storage set in the share's startup.ini, the expected prompt file names use the
            // storage name in lower case, under PromptFiles.
            File.WriteAllText(PathIn("startup.ini"), "[startup]\r\nstorage = MetConnect\r\n");

            Assert.Equal(1, new MetCal().SetShare(Folder));

            Dictionary<string, string> entries = Entries();
            Assert.Equal(Folder + @"\PromptFiles\fail_prompt_metconnect.txt", entries["startup/fail_prompt"]);
            Assert.Equal(Folder + @"\PromptFiles\pass_prompt_metconnect.txt", entries["startup/pass_prompt"]);
            Assert.Equal(Folder + @"\PromptFiles\preprompt_metconnect.txt", entries["startup/prompt"]);
        }

        [Fact]
        public void SetShareSkipsWithoutAShare()
        {
            var metCal = new MetCal();
            // "0", an empty string and a missing folder all return 0. After metcal.ini is deleted,
            // a valid share also returns 0, and the file is not recreated.
            Assert.Equal(0, metCal.SetShare("0"));
            Assert.Equal(0, metCal.SetShare(""));
            Assert.Equal(0, metCal.SetShare(PathIn("missing")));
            File.Delete(MetcalIni);
            Assert.Equal(0, metCal.SetShare(Folder));
            Assert.False(File.Exists(MetcalIni));
        }

        [Fact]
        public void WriteEntriesWritesTitleFoldersAndLanguage()
        {
            // The argument is "title;language". Here "pt" gives browser language "pt-br", while
            // the UI language is stored as given.
            Assert.Equal(1, new MetCal().WriteEntries("Title;pt"));

            Dictionary<string, string> entries = Entries();
            string working = Path.Combine(FlukeFolder, "METCAL");
            Assert.Equal("Title", entries["startup/ptitle_l"]);
            // SetShare's key keeps the lower-case value from the fixture.
            Assert.Equal("old", entries["startup/shareddir"]);
            Assert.Equal(Path.Combine(working, "instrument_configuration.json"), entries["startup/config"]);
            Assert.Equal(Path.Combine(working, "variable.dat"), entries["startup/varfile"]);
            Assert.Equal(working, entries["startup/user_cwd"]);
            Assert.Equal(FlukeFolder, entries["startup/workdir"]);
            Assert.Equal(working, entries["startup/user_data_dir"]);
            Assert.Equal(Path.Combine(working, "Corrections"), entries["startup/correctdir"]);
            Assert.Equal(Path.Combine(FlukeFolder, "Help"), entries["startup/helpdir"]);
            Assert.Equal(Path.Combine(working, "IniFiles"), entries["startup/rifwifdir"]);
            Assert.Equal(Path.Combine(working, "MathFiles"), entries["startup/mathfiledir"]);
            Assert.Equal("pt-br", entries["language/browserlanguage"]);
            Assert.Equal("pt", entries["language/uilanguage"]);
            // The leading comment line must still open the file after the rewrite.
            Assert.StartsWith("; settings", File.ReadAllText(MetcalIni));
        }

        [Fact]
        public void WriteEntriesLanguageRules()
        {
            var metCal = new MetCal();
            // An empty language part writes no language keys. An empty title in the next call
            // keeps the title written before.
            Assert.Equal(1, metCal.WriteEntries("Title;"));
            Assert.False(Entries().ContainsKey("language/uilanguage"));

            Assert.Equal(1, metCal.WriteEntries(";ZH"));
            Assert.Equal("Title", Entries()["startup/ptitle_l"]);
            Assert.Equal("zh-cn", Entries()["language/browserlanguage"]);
            Assert.Equal("ZH", Entries()["language/uilanguage"]);

            Assert.Equal(1, metCal.WriteEntries("Title;DE"));
            Assert.Equal("de", Entries()["language/browserlanguage"]);

            // Three parts or a single part return 0 and write nothing, so the UI language stays
            // "DE".
            Assert.Equal(0, metCal.WriteEntries("a;b;c"));
            Assert.Equal(0, metCal.WriteEntries("Title"));
            Assert.Equal("DE", Entries()["language/uilanguage"]);
        }

        [Fact]
        public void SetRightRecordsTheRightOfAKnownAccount()
        {
            string rights = PathIn("lsa-rights");
            // This redirects LsaWrapper's rights record to the test folder.
            Environment.SetEnvironmentVariable("INSTALLERUTILITIES_LSA_RIGHTS_FILE", rights);
            try
            {
                Assert.Equal(0, LsaWrapper.SetRight("root", LsaWrapper.SE_SERVICE_LOGON_NAME));
                // ".\root" names the same account as "root", so the second call adds no line.
                Assert.Equal(0, LsaWrapper.SetRight(@".\root", LsaWrapper.SE_SERVICE_LOGON_NAME));
                Assert.Equal(new[] { "root\tSeServiceLogonRight" }, File.ReadAllLines(rights));

                // An unknown account returns 1332, and a rights file in a missing folder returns
                // 5.
                Assert.Equal(1332, LsaWrapper.SetRight("nosuchuser", LsaWrapper.SE_SERVICE_LOGON_NAME));

                Environment.SetEnvironmentVariable("INSTALLERUTILITIES_LSA_RIGHTS_FILE", PathIn("missing/rights"));
                Assert.Equal(5, LsaWrapper.SetRight("root", LsaWrapper.SE_BATCH_LOGON_NAME));
            }
            finally
            {
                // The variable is cleared even when an assert fails, so later tests do not inherit
                // the redirect.
                Environment.SetEnvironmentVariable("INSTALLERUTILITIES_LSA_RIGHTS_FILE", null);
            }
        }
    }
}
