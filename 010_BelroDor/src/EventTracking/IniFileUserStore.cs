/*
 * Keeps per-user name/value strings in a text file under the local application data folder, loaded
 * lazily on first access. The first read or write parses the file into a dictionary; a missing
 * file or any load failure gives an empty dictionary instead of an error. Each SetString updates
 * the dictionary and then rewrites the whole file, so after a successful save the file matches the
 * dictionary. Lines take a 'name: value' form, and '#' starts a comment.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BelroDor.EventTracking
{
    public class IniFileUserStore : IUserStore
    {
        /// <summary>
        /// Loaded once, on the first access of Value; later calls reuse the same dictionary.
        /// </summary>
        private readonly Lazy<Dictionary<string, string>> _settings = new Lazy<Dictionary<string, string>>(InitSettings);

        public void SetString(string name, string value)
        {
            _settings.Value[name] = value;
            // Rewrites the entire file on every set; an IO exception propagates to the caller
            // after the in-memory value has already changed.
            SaveSettings();
        }

        public string GetString(string name)
        {
            if (!_settings.Value.TryGetValue(name, out var value))
                return null;
            return value;
        }

        private static Dictionary<string, string> InitSettings()
        {
            try
            {
                // A null from LoadSettings (no path or no file) and any exception both give an
                // empty dictionary, so an unreadable file starts the store empty, and the next
                // save overwrites that file.
                return LoadSettings() ?? new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        private static Dictionary<string, string> LoadSettings()
        {
            string appConfigFile = GetUserStoreFilePath();
            if (appConfigFile == null || !File.Exists(appConfigFile))
                return null;

            string[] settingsLines = File.ReadAllLines(appConfigFile, Encoding.UTF8);
            // ToDictionary throws on a repeated name, such as two 'id:' lines; InitSettings
            // catches that, and the store starts empty.
            return settingsLines.Select(ParseLine).Where(kv => kv.HasValue).ToDictionary(kv => kv.Value.Key, kv => kv.Value.Value);
        }

        private static KeyValuePair<string, string>? ParseLine(string line)
        {
            if (line == null)
                return null;
            // Everything from the first '#' onward is dropped, so a stored value cannot keep a
            // '#'.
            int commentPos = line.IndexOf('#');
            if (commentPos >= 0)
                line = line.Substring(0, commentPos);
            if (string.IsNullOrWhiteSpace(line))
                return null;
            // Only the first ':' splits the line, so 'url: a:b' gives the name 'url' and the value
            // 'a:b'.
            int kvSepPos = line.IndexOf(':');
            if (kvSepPos < 0)
                return null;
            string name = line.Substring(0, kvSepPos).Trim();
            string value = line.Substring(kvSepPos + 1).Trim();
            // An empty value is kept ('key:' yields ''), but a line with an empty name is skipped.
            if (string.IsNullOrEmpty(name))
                return null;
            return new KeyValuePair<string, string>(name, value);
        }

        private void SaveSettings()
        {
            string appConfigFile = GetUserStoreFilePath();
            if (appConfigFile == null)
                return;

            // The directory only needs creating when the file does not exist yet.
            if (!File.Exists(appConfigFile))
            {
                string dir = Path.GetDirectoryName(appConfigFile);
                if (dir == null)
                    return;
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
            }

            // Values are written without escaping, so a value holding '#' or a newline does not
            // read back the same.
            string settingsLines = string.Join(Environment.NewLine, _settings.Value.Select(kv => kv.Key + ": " + kv.Value));
            File.WriteAllText(appConfigFile, settingsLines, Encoding.UTF8);
        }

        internal static string GetUserStoreFilePath()
        {
            // DoNotVerify returns the path even when the folder does not exist yet; SaveSettings
            // creates the folder.
            var environmentStorageDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(environmentStorageDir))
                return null;

            string exeDir = Path.Combine(environmentStorageDir, "BelroDor");
            return Path.Combine(exeDir, "settings.yaml");
        }
    }
}
