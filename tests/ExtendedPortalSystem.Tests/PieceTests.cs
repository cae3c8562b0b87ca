/*
 * Checks, through the running game world, that the portal pieces sit in the Hammer in a fixed
 * order and carry their configured look, cost, crafting station, icon and description. The small
 * helpers look prefabs up by the stable hash of their name and read the Hammer's piece list, a
 * particle system's start colour or a portal's glow from them. Tests that change a setting keep
 * the old value, advance game time with World.Seconds and put the value back in a finally block.
 * The constructor waits just over a second, so each test begins with the settings already applied.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ExtendedPortalSystem.Tests
{
    public class PieceTests
    {
        /// <summary>
        /// The Hammer entries expected just before and just after the block of portals; each holds
        /// three names.
        /// </summary>
        private static readonly string[] Head = { "piece_workbench", "woodwall", "wood_floor" }, Tail = { "forge", "piece_stonecutter", "blackforge" };
        /// <summary>
        /// The portal prefabs in the order the Hammer must list them; every Menu check compares
        /// against Head, then this, then Tail.
        /// </summary>
        private static readonly string[] Order =
        {
            "portal_wood", "portal_corewood", "portal_ancient", "portal_obsidian",
            "portal_blackmetal", "portal_blackmarble", "portal_flametal", "portal_bloodgold"
        };

        // The second lets settings that an earlier test put back be applied.
        public PieceTests() { World.Ensure(); World.Seconds(1.1f); }

        /// <summary>
        /// First throws if no definition has this prefab name, so a missing portal fails the test
        /// at once.
        /// </summary>
        private static PortalDefinition Def(string prefab) => PortalManager.All.First(p => p.PrefabName == prefab);
        /// <summary>
        /// Looks the prefab up by the stable hash of its name, as the scene registers it, and takes
        /// its Piece.
        /// </summary>
        private static Piece PieceOf(string prefab) => ZNetScene.instance.GetPrefab(prefab.GetStableHashCode()).GetComponent<Piece>();
        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive assets, so the table is found even while the
        /// Hammer is not equipped.
        /// </summary>
        private static PieceTable Hammer => Resources.FindObjectsOfTypeAll<PieceTable>().First(t => t.name == "_HammerPieceTable");
        private static string[] Menu => Hammer.m_pieces.Select(p => p.name).ToArray();
        /// <summary>
        /// The frame colour shown when a target is found; the expectations below compare it with
        /// the tint times 5.
        /// </summary>
        private static Color Glow(string prefab) => PieceOf(prefab).GetComponent<TeleportWorld>().m_colorTargetfound;

        /// <summary>
        /// Sums the absolute red, green and blue differences and ignores alpha: expected (1, 0.5,
        /// 0) against actual (0.99, 0.51, 0) gives 0.02, which passes the 0.03 bound.
        /// </summary>
        private static void Near(Color expected, Color actual) =>
            Assert.True(Mathf.Abs(expected.r - actual.r) + Mathf.Abs(expected.g - actual.g) + Mathf.Abs(expected.b - actual.b) < 0.03f, $"expected {expected}, got {actual}");

        /// <summary>
        /// Parses an HTML-style colour string into a Unity Color; the bool result is not checked.
        /// </summary>
        private static Color Hex(string hex) { ColorUtility.TryParseHtmlString(hex, out Color c); return c; }

        // The tint's hue at the vanilla effect's saturation and value (the orange is fully saturated and bright).
        private static Color Hue(string hex) { Color.RGBToHSV(Hex(hex), out float h, out _, out _); return Color.HSVToRGB(h, 1f, 1f); }

        /// <summary>
        /// The start colour of a particle system found under the portal's _target_found_red child.
        /// </summary>
        private static Color Effect(string prefab, string child) =>
            PieceOf(prefab).transform.Find("_target_found_red/" + child).GetComponent<ParticleSystem>().main.startColor.color;

        /// <summary>
        /// Decodes one of the mod's packaged image files for comparison with what the game uses.
        /// </summary>
        private static Texture2D Shipped(string file)
        {
            // The 2x2 size is replaced when LoadImage resizes the texture to the decoded image.
            Texture2D texture = new Texture2D(2, 2);
            // Passing false keeps the texture readable, so the test can call GetPixels32 and read
            // width on it.
            texture.LoadImage(PortalAssets.Read(file), false);
            return texture;
        }

        [Fact]
        public void J2_seven_clones_are_registered_in_the_Hammer_where_the_wood_portal_stood_and_all_are_restyled()
        {
            // The whole list is compared, so an extra, missing or moved entry anywhere in the
            // Hammer fails the test.
            Assert.Equal(Head.Concat(Order).Concat(Tail), Menu);
            GameObject wood = ZNetScene.instance.GetPrefab("portal_wood");
            foreach (string prefab in Order)
            {
                // Each prefab must be found by its hash and keep its plain name, not a name Unity
                // gives to a clone.
                GameObject go = ZNetScene.instance.GetPrefab(prefab.GetStableHashCode());
                Assert.Equal(prefab, go.name);
                // Assert.Same requires the very prefab object in the Hammer, not just one with the
                // same name.
                Assert.Same(go, Hammer.m_pieces.First(p => p.name == prefab));
                Assert.NotNull(go.transform.Find("_target_found_red/Blue Flames").GetComponent<ParticleSystem>());
                // Only portal_wood may be the game's own prefab; every other entry must be a
                // separate object.
                if (prefab != "portal_wood") Assert.NotSame(wood, go);
                foreach (var snap in PortalVisualSettings.SnapPoints)
                {
                    Transform point = go.transform.Find(snap.ObjectName);
                    // A snap point counts only when it exists, carries the snappoint tag and sits
                    // at exactly the configured local position.
                    Assert.True(point != null && point.gameObject.CompareTag("snappoint") && point.localPosition == snap.Position, prefab + " " + snap.ObjectName);
                }
                var look = PortalVisualSettings.Find(prefab);
                Assert.Equal(look.Material, go.GetComponent<WearNTear>().m_materialType);
                // The health is the base 400 plus the look's bonus; a bonus of 100 would give 500.
                Assert.Equal(400f + look.HealthBonus, go.GetComponent<WearNTear>().m_health);
            }

            // The general colour: particles, their materials, the light and the frame glow; Black Suck keeps its vanilla colour.
            Near(Hue("#007DFF"), Effect("portal_obsidian", "Particle System"));
            // The Suck Particles material is tinted as well as the particles themselves.
            Near(Hue("#007DFF"), PieceOf("portal_obsidian").transform.Find("_target_found_red/Suck Particles").GetComponent<ParticleSystemRenderer>().sharedMaterial.color);
            Near(new Color(0.35f, 0.17f, 0f), Effect("portal_obsidian", "Black Suck"));
            // The light takes the tint itself, not the full-brightness hue.
            Near(Hex("#007DFF"), PieceOf("portal_obsidian").GetComponentInChildren<Light>(true).color);
            // The glow is the tint scaled by 5 on each channel.
            Near(Hex("#007DFF") * 5f, Glow("portal_obsidian"));
            Near(Hex("#F0DC82") * 5f, Glow("portal_wood"));
            // portal_wood's own tint also reaches the Blue Flames particles.
            Near(Hue("#F0DC82"), Effect("portal_wood", "Blue Flames"));
            // Own colours override the general one.
            Near(Hue("#FFBB00"), Effect("portal_bloodgold", "Particle System"));
            // Within one portal, the Blue Flames can take a different colour from the other
            // particles.
            Near(Hue("#52DAEE"), Effect("portal_bloodgold", "Blue Flames"));
            Near(Hex("#FFBB00") * 5f, Glow("portal_bloodgold"));

            // portal_flametal: no colour, but its own texture on a copy of the frame material.
            Texture texture = PieceOf("portal_flametal").GetComponent<TeleportWorld>().m_model.sharedMaterial.GetTexture("_MainTex");
            // The texture name shows a copy was set on the clone, and its width must match the
            // packaged file.
            Assert.Equal("portal_flametal_eps", texture.name);
            Assert.Equal(Shipped("portal_flametal.png").width, texture.width);
            // The wood portal keeps its original texture, so the clone's material must not be
            // shared with it.
            Assert.Equal("portal_wood_d", wood.GetComponent<TeleportWorld>().m_model.sharedMaterial.GetTexture("_MainTex").name);
        }

        /// <summary>
        /// Checks every portal's name token, enabled flag, station, cost string and icon, then the
        /// one-second debounce of a setting change.
        /// </summary>
        [Fact]
        public void J3_pieces_carry_their_settings_and_icons_and_a_change_is_applied_once_a_second_later()
        {
            foreach (string prefab in Order)
            {
                PortalDefinition d = Def(prefab);
                Piece piece = PieceOf(prefab);
                Assert.Equal(d.NameToken, piece.m_name);
                Assert.True(piece.m_enabled);
                Assert.Same(ZNetScene.instance.GetPrefab(d.Workbench).GetComponent<CraftingStation>(), piece.m_craftingStation);
                // The expected cost string is rebuilt from the requirements as
                // name,amount,true|false, joined by bars.
                Assert.Equal(d.BuildingCost, string.Join("|", piece.m_resources.Select(r => r.m_resItem.name + "," + r.m_amount + "," + (r.m_recover ? "true" : "false"))));
                // Icons are compared pixel by pixel against the packaged PNG; portal_wood keeps
                // the game's icon and is skipped.
                if (prefab != "portal_wood") Assert.Equal(Shipped(prefab + "_icon.png").GetPixels32(), piece.m_icon.texture.GetPixels32());
            }
            Assert.Equal("Corewood Portal", Localization.instance.Localize(PieceOf("portal_corewood").m_name));
            // The description lists the items that pass and the unlock condition on separate
            // lines.
            Assert.Equal("Lets these non-teleportable items through: Copper ore, Copper, Tin ore, Tin, Bronze\nOpens after: The Elder is defeated",
                PieceOf("portal_corewood").m_description);
            Assert.Equal("Lets these non-teleportable items through: anything\nOpens after: The Queen is defeated", PieceOf("portal_blackmarble").m_description);
            Assert.StartsWith("Lets these non-teleportable items through: none", PieceOf("portal_wood").m_description);

            // The setting changes below are put back in the finally block so later tests see the
            // default.
            PortalConfig cfg = Def("portal_corewood").Cfg;
            try
            {
                cfg.Enabled.Value = false;
                World.Seconds(0.5f);
                // Half a second after the first change, this second change starts the one-second
                // wait again.
                cfg.TeleportTamedAnimals.Value = true; // restarts the second
                cfg.TeleportCarts.Value = true;
                // That is 0.9 s after the last change, which is still inside the wait, so the
                // piece must still be listed.
                World.Seconds(0.9f);
                Assert.Contains("portal_corewood", Menu);
                // That is 1.1 s after the last change, so the batch has been applied and the piece
                // has left the menu.
                World.Seconds(0.2f);
                Assert.DoesNotContain("portal_corewood", Menu);
                Assert.DoesNotContain(Player.m_localPlayer.GetBuildPieces(), p => p.name == "portal_corewood");
                // The description now lists what the enabled take-along settings carry.
                Assert.Contains("\nTakes along: tamed animals, carts\n", PieceOf("portal_corewood").m_description);

                cfg.Enabled.Value = true;
                World.Seconds(1.1f);
                // Re-enabling puts the piece back at its old place, so the full ordered list must
                // match again.
                Assert.Equal(Head.Concat(Order).Concat(Tail), Menu);
                Assert.Contains(Player.m_localPlayer.GetBuildPieces(), p => p.name == "portal_corewood");
            }
            finally
            {
                cfg.Enabled.Value = true;
                cfg.TeleportTamedAnimals.Value = false;
                cfg.TeleportCarts.Value = false;
                // Waits past the debounce so that the restored values are in force before the next
                // test.
                World.Seconds(1.1f);
            }
        }

        /// <summary>
        /// Feeds broken, loose and empty values to one portal's cost and station settings, checking
        /// the log and the Piece after each one.
        /// </summary>
        [Fact]
        public void Bad_costs_keep_the_previous_cost_blank_is_free_unknown_stations_are_kept_and_none_clears()
        {
            PortalConfig cfg = Def("portal_ancient").Cfg;
            Piece piece = PieceOf("portal_ancient");
            string cost = cfg.BuildingCost.Value;
            Piece.Requirement[] before = piece.m_resources;
            try
            {
                // Each bad value is paired with the log line it must produce exactly once.
                foreach (var (value, line) in new[]
                {
                    ("ElderBark,20", "Warning: [Ancient Portal] Building Cost entry 'ElderBark,20' is invalid."),
                    ("ElderBark,0,true", "Warning: [Ancient Portal] Building Cost entry 'ElderBark,0,true' is invalid."),
                    ("Wood,2,true|Nothing,1,true", "Error: [Ancient Portal] Building Cost item 'Nothing' does not exist")
                })
                {
                    // Setting woodwall at the same time checks that a station that is not a
                    // crafting station leaves the old one in place.
                    var log = World.Logged(() => { cfg.BuildingCost.Value = value; cfg.Workbench.Value = "woodwall"; World.Seconds(1.1f); });
                    Assert.Equal(1, log.Count(l => l.StartsWith(line)));
                    Assert.Contains(log, l => l.StartsWith("Warning: [Ancient Portal] Crafting Station 'woodwall' is not a crafting station prefab"));
                    // The same array object must remain, so a rejected cost changes nothing at
                    // all.
                    Assert.Same(before, piece.m_resources);
                    Assert.True(piece.m_enabled);
                    Assert.Equal("forge", piece.m_craftingStation.name);
                    // Sets the station back for the next round, though the bad value above was
                    // never applied.
                    cfg.Workbench.Value = "forge";
                }

                // Spaces around each part, a lower-case item name and upper-case FALSE must still
                // give one Wood x3 that is not recovered.
                cfg.BuildingCost.Value = " wood , 3 , FALSE ";
                // NONE, in any case, removes the crafting station.
                cfg.Workbench.Value = "NONE";
                World.Seconds(1.1f);
                Assert.True(piece.m_resources.Length == 1 && piece.m_resources[0].m_resItem.name == "Wood" && piece.m_resources[0].m_amount == 3 && !piece.m_resources[0].m_recover);
                Assert.Null(piece.m_craftingStation);

                // An empty cost makes the piece free while it stays enabled.
                cfg.BuildingCost.Value = "";
                // The station name is matched without regard to case: Blackforge finds blackforge.
                cfg.Workbench.Value = "Blackforge";
                World.Seconds(1.1f);
                Assert.Empty(piece.m_resources);
                Assert.True(piece.m_enabled);
                Assert.Equal("blackforge", piece.m_craftingStation.name);
            }
            finally
            {
                cfg.BuildingCost.Value = cost;
                cfg.Workbench.Value = "forge";
                World.Seconds(1.1f);
            }
            // After the restore the first requirement must be ElderBark again.
            Assert.Equal("ElderBark", piece.m_resources[0].m_resItem.name);
        }

        [Fact]
        public void Disabled_portals_leave_the_Hammer_and_come_back_in_order_where_the_first_portal_stood()
        {
            // Every portal's Enabled flag is changed here and set back to true in the finally
            // block.
            PortalDefinition[] all = Order.Select(Def).ToArray();
            try
            {
                foreach (PortalDefinition d in all) d.Cfg.Enabled.Value = d.PrefabName is "portal_wood" or "portal_ancient" or "portal_bloodgold";
                World.Seconds(1.1f);
                // The three left enabled keep their order and close up directly after Head.
                Assert.Equal(Head.Concat(new[] { "portal_wood", "portal_ancient", "portal_bloodgold" }).Concat(Tail), Menu);
                Assert.False(PieceOf("portal_obsidian").m_enabled);

                foreach (PortalDefinition d in all) d.Cfg.Enabled.Value = false;
                World.Seconds(1.1f);
                // With every portal disabled, Tail follows Head directly.
                Assert.Equal(Head.Concat(Tail), Menu);

                Def("portal_flametal").Cfg.Enabled.Value = true;
                World.Seconds(1.1f);
                // Index 3 is the first slot after the three Head entries, where the first portal
                // stood.
                Assert.Equal("portal_flametal", Menu[3]);
            }
            finally
            {
                foreach (PortalDefinition d in all) d.Cfg.Enabled.Value = true;
                World.Seconds(1.1f);
            }
            Assert.Equal(Head.Concat(Order).Concat(Tail), Menu);
        }

        /// <summary>
        /// Edits the BepInEx-style config file on disk and times how long the plugin takes to
        /// reload it.
        /// </summary>
        [Fact]
        public void J4_a_file_edit_is_reloaded_after_700_ms_of_quiet_and_applied_an_unchanged_write_is_not()
        {
            string original = File.ReadAllText(World.ConfigFile);
            // Finds the first Enabled = true after the Ancient Portal section header, so only that
            // portal's entry is changed.
            int at = original.IndexOf("Enabled = true", original.IndexOf("[3 - Ancient Portal]", StringComparison.Ordinal), StringComparison.Ordinal);
            string edited = original.Substring(0, at) + "Enabled = false" + original.Substring(at + "Enabled = true".Length);
            // The reload comes once the file has been quiet 700 ms (real time): frames run while waiting.
            void Reloaded(string text, bool enabled)
            {
                File.WriteAllText(World.ConfigFile, text);
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Polls every 100 ms of real time, running one frame each time, until the value
                // flips or 3 s pass.
                while (Def("portal_ancient").Cfg.Enabled.Value != enabled && clock.ElapsedMilliseconds < 3000) { Thread.Sleep(100); World.Frames(1); }
                // Fewer than 700 ms means the reload did not wait for the file to be quiet; 3000
                // ms or more means it never came.
                Assert.InRange(clock.ElapsedMilliseconds, 700, 2999);
            }
            try
            {
                Reloaded(edited, false);
                World.Seconds(1.1f);
                Assert.DoesNotContain("portal_ancient", Menu);
                Reloaded(original, true);
                // Writing the same text again and waiting past 700 ms must not log a reload.
                var log = World.Logged(() => { File.WriteAllText(World.ConfigFile, original); Thread.Sleep(900); World.Frames(1); });
                Assert.DoesNotContain(log, l => l.Contains("reloading"));
            }
            finally
            {
                // The file and the setting are both put back, so the next read of the file matches
                // memory.
                File.WriteAllText(World.ConfigFile, original);
                Def("portal_ancient").Cfg.Enabled.Value = true;
                World.Seconds(1.1f);
            }
        }
    }
}
