/*
 * Builds one table of translation texts per language, reading embedded resources first and then
 * JSON files in the plugin directory. Disk files replace embedded texts key by key and keep the
 * keys they do not mention. The language of each source comes from its name through LanguageOf,
 * its texts are parsed by FlatJson.Parse and folded in by Merge, and each merged table is written
 * back to JSON and registered with the mod's Jotunn localization. A source that fails is logged
 * and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Loads the plugin's translations: embedded <c>Localizations.&lt;Mod&gt;.&lt;Language&gt;.json</c>
    /// resources first, then <c>&lt;Mod&gt;.&lt;Language&gt;.json</c> files in the plugin
    /// directory, which override the embedded texts key by key.
    /// </summary>
    internal static class LocalizationLoader
    {
        private const string ResourcePrefix = "Localizations.";

        /// <summary>
        /// Registers every embedded and on-disk localisation with Jotunn, one JSON
        /// text per language.
        /// </summary>
        internal static void Load(string pluginDirectory, string modName)
        {
            // Language names match ignoring case, so a file for 'german' merges into an embedded
            // 'German'. The spelling seen first stays the key.
            Dictionary<string, Dictionary<string, string>> languages =
                new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            int embedded = 0;
            int overrides = 0;

            Assembly assembly = typeof(LocalizationLoader).Assembly;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // For a resource named Localizations.MyMod.German.json and a modName of MyMod, the
                // name passed on is MyMod.German.json, which gives German.
                string language = LanguageOf(name.Substring(ResourcePrefix.Length), modName);
                if (language == null)
                {
                    continue;
                }

                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        // The reader picks up a byte order mark if there is one and otherwise
                        // decodes UTF-8.
                        Merge(languages, language, FlatJson.Parse(reader.ReadToEnd()));
                    }
                    embedded++;
                }
                catch (Exception e)
                {
                    Log.Warn("Could not load the built-in localization '" + name + "': " + e.Message);
                }
            }

            if (!string.IsNullOrEmpty(pluginDirectory) && Directory.Exists(pluginDirectory))
            {
                // The search pattern only narrows the list. LanguageOf still rejects a name such
                // as MyMod.German.old.json, whose language part holds a dot.
                foreach (string file in Directory.GetFiles(pluginDirectory, modName + ".*.json"))
                {
                    string language = LanguageOf(Path.GetFileName(file), modName);
                    if (language == null)
                    {
                        Log.Warn("Skipping '" + Path.GetFileName(file) + "': expected " + modName + ".<Language>.json");
                        continue;
                    }

                    try
                    {
                        // This runs after every embedded resource, so keys given here overwrite
                        // the built-in texts of that language.
                        Merge(languages, language, FlatJson.Parse(File.ReadAllText(file, Encoding.UTF8)));
                        overrides++;
                        Log.Debug("Localization '" + language + "' overridden by " + file);
                    }
                    catch (Exception e)
                    {
                        Log.Warn("Could not load localization '" + Path.GetFileName(file) + "': " + e.Message);
                    }
                }
            }

            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            foreach (KeyValuePair<string, Dictionary<string, string>> entry in languages)
            {
                // Each language is registered once, as a single JSON text, however many sources
                // fed it.
                localization.AddJsonFile(entry.Key, FlatJson.Write(entry.Value));
            }

            Log.Debug(string.Format("Localization: {0} built-in file(s), {1} file(s) next to the DLL, {2} language(s).",
                embedded, overrides, languages.Count));

            if (languages.Count == 0)
            {
                Log.Warn("No " + modName + ".<Language>.json localization found; texts will show as raw keys.");
                return;
            }
            // The check uses the case-insensitive comparer, so an 'english' file counts too.
            if (!languages.ContainsKey("English"))
            {
                Log.Warn(modName + ".English.json is missing; languages without a file will show raw keys.");
            }
        }

        /// <summary>
        /// Returns the language in '&lt;modName&gt;.&lt;Language&gt;' with an optional .json
        /// ending. It returns null if the name does not start with modName and a dot, if the
        /// language is empty, or if the language holds another dot. The prefix is compared
        /// case-sensitively, but the .json ending is not.
        /// </summary>
        private static string LanguageOf(string fileName, string modName)
        {
            string stem = fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? fileName.Substring(0, fileName.Length - ".json".Length)
                : fileName;
            if (!stem.StartsWith(modName + ".", StringComparison.Ordinal))
            {
                return null;
            }

            string language = stem.Substring(modName.Length + 1);
            return language.Length == 0 || language.IndexOf('.') >= 0 ? null : language;
        }

        private static void Merge(Dictionary<string, Dictionary<string, string>> languages,
            string language, Dictionary<string, string> texts)
        {
            // Inner tables use the default case-sensitive comparer, so keys that differ only in
            // case stay separate texts.
            if (!languages.TryGetValue(language, out Dictionary<string, string> known))
            {
                known = new Dictionary<string, string>();
                languages[language] = known;
            }
            foreach (KeyValuePair<string, string> entry in texts)
            {
                known[entry.Key] = entry.Value;
            }
        }
    }
}
