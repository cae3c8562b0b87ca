/*
 * Checks that plugin startup, run once by World.Ensure, left every visible effect in place: config
 * sections and cost defaults written, no errors logged before the patch summary, the Teleport
 * patch, localized texts, the eps console command and the frame-driven deferred timer.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace ExtendedPortalSystem.Tests
{
    public class StartTests
    {
        public StartTests() => World.Ensure();

        [Fact]
        public void Awake_binds_and_writes_the_config_loads_texts_registers_the_command_and_applies_every_patch()
        {
            string cfg = File.ReadAllText(World.ConfigFile);
            Assert.Contains("[0 - General]", cfg);
            int n = 0;
            foreach (PortalDefinition portal in PortalManager.All)
            {
                // Sections are numbered in the order PortalManager.All yields portals, after
                // General as 0, so the pre-increment gives the first portal "[1 - ...]".
                Assert.Contains("[" + ++n + " - " + portal.Section + "]", cfg);
            }
            Assert.Equal(8, n);
            Assert.Contains("Building Cost = RoundLog,20,true|GreydwarfEye,10,true|SurtlingCore,2,true", cfg);

            int applied = World.Log.IndexOf("Info: All patches applied.");
            Assert.True(applied >= 0);
            Assert.DoesNotContain(World.Log.GetRange(0, applied), line => line.StartsWith("Error"));
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(TeleportWorld), "Teleport")));
            Assert.Equal("Corewood Portal", Localization.instance.Localize("$EPS_portal_corewood"));
            Assert.True(Terminal.commands.ContainsKey("eps"));

            bool ticked = false;
            // At 0.02 s a frame, 0.05 s needs three frames, so five is enough for the callback.
            Deferred.Once(new object(), 0.05f, () => ticked = true);
            World.Frames(5);
            Assert.True(ticked);
        }
    }
}
