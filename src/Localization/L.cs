/*
 * Looks up user-facing strings by key in per-language tables and fills in their placeholders. A
 * single instance, built by the static constructor, picks the language once. It starts from the
 * culture's two-letter code, lets a Locale value in the product's Settings registry key override
 * it, and maps the result to one of the StringTables dictionaries, with English as the default. __
 * reads from that table and EN__ always reads from English. Both pass the found text through
 * ApplyParams, which fills placeholders in argument order and expands the [PERCENT] and [LF]
 * markers.
 */
using System;
using System.Collections.Generic;

namespace InstallerUtilities.Localization
{
    /// <summary>
    /// Provide localization functions
    /// </summary>
    public class L
    {
        /// <summary>
        /// Default language English (us)
        /// </summary>
        Dictionary<string, string> _en = StringTables.English;
        /// <summary>
        /// Current static locale dictionary
        /// </summary>
        Dictionary<string, string> _current = new Dictionary<string, string>();
        /// <summary>
        /// Current language (locale)
        /// </summary>
        string _currentLocale = string.Empty;
        /// <summary>
        /// Created once by the static constructor, so the locale is read and fixed for the lifetime
        /// of the process.
        /// </summary>
        private static readonly L instance;

        static L()
        {
            instance = new L();
        }
        private L()
        {
            SetupLocale();
        }
        /// <summary>
        /// Access singleton
        /// </summary>
        public static L Instance
        {
            get
            {
                return instance;
            }
        }
        /// <summary>
        /// Determine current OS language using CurrentCulture. </summary>
        /// <remarks> Set from registry settings if available. </remarks>
        private void SetupLocale()
        {
            // Upper-cased to match the case labels below; for example, "de" becomes "DE".
            _currentLocale = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToUpper();
            Logging.UpdateLogFile(string.Format("Current culture locale: {0}", _currentLocale));
            try
            {
                Logging.UpdateLogFile("Reading locale from registry...");
                // The 32-bit registry view is opened explicitly, so the same view of HKLM is read
                // whether the process runs as 32- or 64-bit.
                using (var localMachine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                {
                    using (var key = localMachine.OpenSubKey(@"SOFTWARE\Selmetra\InstallerUtilities\Settings"))
                    {
                        if (key != null)
                        {
                            Logging.UpdateLogFile("Registry key found - getting Locale setting...");
                            // If the value is absent, the culture code is kept. The stored value
                            // is not upper-cased, so only a value written exactly as one of the
                            // upper-case labels below selects a non-English table.
                            _currentLocale = key.GetValue("Locale", _currentLocale).ToString();
                            Logging.UpdateLogFile(string.Format("Locale setting: {0}", _currentLocale));
                        }
                        else
                        {
                            Logging.UpdateLogFile("Registry key not found!");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A registry failure is only logged, and the culture-derived code stays in effect.
                Logging.UpdateLogFile(string.Format("Exception reading locale setting from registry: {0}", ex.Message));
            }

            Logging.UpdateLogFile("---------------------------------------");
            Logging.UpdateLogFile(string.Format("InstallerUtilities - Current Locale: {0}", _currentLocale));
            Logging.UpdateLogFile("---------------------------------------");

            //determine current locale string dictionary to use
            switch (_currentLocale)
            {
              case "DE":
              _current = StringTables.German;
              break;

              case "FR":
              _current = StringTables.French;
              break;

              case "IT":
              _current = StringTables.Italian;
              break;

              case "JA":
              _current = StringTables.Japanese;
              break;

              case "PT":
              _current = StringTables.Portuguese;
              break;

              case "RU":
              _current = StringTables.Russian;
              break;

              case "ES":
              _current = StringTables.Spanish;
              break;
        
              case "ZH":
              _current = StringTables.Chinese;
              break;

              // Any code without its own table, including EN, uses English.
              default:
              _current = StringTables.English;
              break;
            }
        }

        private string ReplaceFirst(string text, string searchFor, string replaceWith)
        {
            var pos = text.IndexOf(searchFor);
            if (pos < 0)
            {
                return text;
            }
            // Only the first occurrence is replaced, so a repeated placeholder is consumed one
            // argument at a time.
            return text.Substring(0, pos) + replaceWith + text.Substring(pos + searchFor.Length);
        }
        /// <summary>
        /// Each argument replaces the first remaining placeholder of its type, in argument order.
        /// For "Copied %d of %d" with 3 and 10, the first %d becomes 3 and the next becomes 10,
        /// giving "Copied 3 of 10". Arguments of other types, such as double or bool, are skipped,
        /// and their placeholders stay in the text.
        /// </summary>
        private string ReplaceStrings(string text, params Object[] subs)
        {
            var answer = text;
            foreach (var s in subs)
            {
                string find;
                var replace = Convert.ToString(s);

                // A null argument counts as a string, and Convert.ToString turns it into an empty
                // string, so its %s is simply removed.
                if (s is string || s == null)
                    find = "%s";
                else if (s is uint)
                    find = "%u";
                else if (s is int)
                    find = "%d";
                else if (s is long)
                    find = "%ld";
                else if (s is char)
                    find = "%c";
                else if (s is System.Runtime.CompilerServices.ITuple)
                {
                    // A tuple argument supplies its own search text and replacement, so any marker
                    // can be targeted, not only the %-codes.
                    Tuple<string, string> tp = (Tuple<string, string>)s;
                    find = tp.Item1;
                    replace = tp.Item2;
                }
                else
                    continue;

                answer = ReplaceFirst(answer, find, replace);
            }
            return answer;
        }
        private string ApplyParams(string value, object[] parms)
        {
            value = ReplaceStrings(value, parms);
            // These markers are expanded after substitution, so they also apply to text inserted
            // from arguments.
            value = value.Replace("[PERCENT]", "%%");
            value = value.Replace("[LF]", "\n");

            return value;
        }

        /// <summary>
        /// While false, __ strips the locale prefix from translated strings.
        /// </summary>
        private readonly bool showHashTags = false;
        /// <summary>
        /// Return the localized string for the key provided
        /// </summary>
        /// <param name="key">key of localized string</param>
        /// <param name="parms">[OPTIONAL]objects which supports tostring used for string formatting</param>
        public string __(string key, params object[] parms)
        {
            //if the current locale is english use the english string table
            if ((_currentLocale ?? "EN").ToUpper() == "EN") { return EN__(key, parms); }

            //Not in dictionary so return key
            if (!_current.ContainsKey(key)) { return key; }

            // In a non-English locale, a key missing from that locale's table returns the key
            // itself, not the English text.
            string value;

            //return the localized string if we found one
            if (_current.TryGetValue(key, out value))
            {

                // Translated entries may begin with a locale tag followed by a space, such as
                // "#DE# ", and that tag is removed here.
                if (!showHashTags)
                {
                    value = value.Replace("#" + _currentLocale + "# ", string.Empty);
                }

                return ApplyParams(value, parms);
            }

            //fall back to the key itself
            return key;
        }

        /// <summary>
        /// Looks the key up only in the English table. __ calls it when the locale is EN, and it
        /// can also be called directly. A missing key is returned unchanged.
        /// </summary>
        public string EN__(string key, params object[] parms)
        {
            //always defaults to english
            if (!_en.ContainsKey(key)) { return key; }

            string value;

            if (_en.TryGetValue(key, out value))
            {
                return ApplyParams(value, parms);
            }

            //fall back to the key itself
            return key;
        }
    }
}
