/*
 * Writes three language files into a fresh temp folder, loads them with LocalizationLoader.Load,
 * and checks that the override took effect, that untouched keys keep their built-in text, and that
 * both a badly named file and bad JSON only warn. Reloading from an empty folder in finally brings
 * the built-in texts back for later tests in the shared world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ExtendedPortalSystem.Tests
{
    public class TextTests
    {
        public TextTests() => World.Ensure();

        [Fact]
        public void A_language_file_beside_the_plugin_overrides_its_keys_and_odd_files_are_skipped_with_a_warning()
        {
            string mod = ExtendedPortalSystemPlugin.ModName;
            string dir = Path.Combine(Path.GetTempPath(), "eps-texts-" + Guid.NewGuid().ToString("N"));
            string empty = dir + "-empty";
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(empty);
            File.WriteAllText(Path.Combine(dir, mod + ".English.json"),
                "{\n  \"EPS_portal_corewood\": \"The \\\"Core\\\"\\nGate\"\n}\n");
            File.WriteAllText(Path.Combine(dir, mod + ".de.DE.json"), "{\"EPS_none\": \"keins\"}");
            // The trailing comma makes this invalid JSON, so this file fails to load instead of
            // being skipped by its name.
            File.WriteAllText(Path.Combine(dir, mod + ".German.json"), "{\"EPS_none\": \"keins\",}");
            try
            {
                List<string> log = World.Logged(() => LocalizationLoader.Load(dir, mod));
                Assert.Equal("The \"Core\"\nGate", Localization.instance.Localize("$EPS_portal_corewood"));
                Assert.Equal("Ancient Portal", Localization.instance.Localize("$EPS_portal_ancient"));
                Assert.Contains(log, l => l.StartsWith("Warning: Skipping '" + mod + ".de.DE.json'"));
                Assert.Contains(log, l => l.StartsWith("Warning: Could not load localization '" + mod + ".German.json'"));
            }
            finally
            {
                LocalizationLoader.Load(empty, mod);
                Directory.Delete(dir, true);
                Directory.Delete(empty, true);
            }
            Assert.Equal("Corewood Portal", Localization.instance.Localize("$EPS_portal_corewood"));
        }
    }
}
