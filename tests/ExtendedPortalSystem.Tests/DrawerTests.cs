/*
 * Checks the settings that the configuration manager shows for the plugin: every entry carries one
 * attributes tag, and the two custom drawers turn clicks, typing and key presses into written
 * values. Inputs are queued through GUIStandIn, and a Draw follows each one before its result is
 * asserted. Values are kept only on focus loss or Return, and only for valid rows, so several
 * asserts check that nothing has been written yet. The second test edits the last portal's entries
 * and restores them in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ExtendedPortalSystem.Tests
{
    public class DrawerTests
    {
        public DrawerTests() => World.Ensure();

        /// <summary>
        /// Single throws unless the entry has exactly one attributes tag, so every caller also
        /// checks that.
        /// </summary>
        private static ConfigurationManagerAttributes Attributes(ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();

        // One frame of the configuration manager window: the entry's own drawer draws it.
        private static void Draw(ConfigEntryBase entry)
        {
            GUIStandIn.BeginDraw();
            Attributes(entry).CustomDrawer(entry);
        }

        [Fact]
        public void Every_entry_is_admin_only_as_synchronized_ordered_down_from_1000_per_section_with_the_two_drawers()
        {
            ConfigFile config = World.Plugin.Config;
            Dictionary<string, int> seen = new Dictionary<string, int>();
            foreach (ConfigDefinition key in config.Keys)
            {
                ConfigEntryBase entry = config[key];
                ConfigurationManagerAttributes attributes = Attributes(entry);
                bool clientSide = entry.Description.Description.Contains("Client-side setting");
                Assert.Equal(!clientSide, attributes.IsAdminOnly);
                // before counts the entries already met in the same section, so the first gets
                // order 1000 and the second 999; this holds only if Keys yields each section's
                // entries in that order.
                seen.TryGetValue(key.Section, out int before);
                seen[key.Section] = before + 1;
                Assert.Equal(1000 - before, attributes.Order);
                // Only the two named keys have a drawer, so for any other key the expected drawer
                // is null.
                Action<ConfigEntryBase> drawer = key.Key == "Crafting Station" ? ConfigDrawers.DrawStation
                    : key.Key == "Building Cost" ? ConfigDrawers.DrawCost : null;
                Assert.Equal(drawer, attributes.CustomDrawer);
            }
            Assert.Equal(9, seen.Count);
        }

        [Fact]
        public void Drawers_called_each_frame_write_picked_stations_and_valid_cost_rows_on_enter_or_focus_loss()
        {
            // The original values are kept so that the finally block can restore them after the
            // edits.
            PortalConfig cfg = PortalManager.All.Last().Cfg;
            string station = cfg.Workbench.Value, cost = cfg.BuildingCost.Value;
            // Control names are built from the section; row names the cost row at index 2, the
            // third row, which the "+" below adds.
            string field = "EPS_station_" + cfg.Workbench.Definition.Section, row = "EPS_cost_" + cfg.BuildingCost.Definition.Section + "_2_";
            try
            {
                // The header opens the list; a pick writes the station's prefab.
                foreach ((string header, string pick, string value) in new[] { ("Black Forge", "Forge", "forge"), ("Forge", "None", ""), ("None", "Custom", "") })
                {
                    // Each triple is the header shown before the click, the item picked and the
                    // value expected: Forge writes "forge", while None and Custom both leave the
                    // value empty.
                    GUIStandIn.ClickButton(header);
                    Draw(cfg.Workbench);
                    GUIStandIn.ClickButton(pick);
                    Draw(cfg.Workbench);
                    Assert.Equal(value, cfg.Workbench.Value);
                }
                GUIStandIn.Focus(field);
                GUIStandIn.Type(field, "piece_mybench");
                Draw(cfg.Workbench);
                // Typing alone writes nothing; the text is kept only when focus leaves the field
                // or Return is pressed, and " forge " is kept as "forge" after Return.
                Assert.Equal("", cfg.Workbench.Value);
                GUIStandIn.Focus(null);
                Draw(cfg.Workbench);
                Assert.Equal("piece_mybench", cfg.Workbench.Value);
                GUIStandIn.Focus(field);
                Draw(cfg.Workbench);
                GUIStandIn.Type(field, " forge ");
                GUIStandIn.PressKey(KeyCode.Return);
                Draw(cfg.Workbench);
                // Clearing the event keeps the Return from reaching later frames.
                GUIStandIn.ClearEvent();
                Assert.Equal("forge", cfg.Workbench.Value);

                // The toggle of row 1 flips BlackMarble's recover flag, which shows as false in
                // the written value.
                GUIStandIn.ClickToggle("Recover", 1);
                Draw(cfg.BuildingCost);
                Assert.Equal("FlametalNew,10,true|BlackMarble,10,false|BlackCore,4,true", cfg.BuildingCost.Value);
                GUIStandIn.ClickButton("x", 0);
                Draw(cfg.BuildingCost);
                Assert.Equal("BlackMarble,10,false|BlackCore,4,true", cfg.BuildingCost.Value);
                GUIStandIn.ClickButton("+", 1);
                Draw(cfg.BuildingCost);
                // A row without a positive amount, or with a separator in its item, holds the write back.
                foreach ((string amount, string item) in new[] { ("0", "Wood"), ("2", "Wo,od"), ("2", "Wo|od"), (" 03", "Wood") })
                {
                    GUIStandIn.Focus(row + "item");
                    GUIStandIn.Type(row + "amount", amount);
                    GUIStandIn.Type(row + "item", item);
                    Draw(cfg.BuildingCost);
                    Assert.Equal("BlackMarble,10,false|BlackCore,4,true", cfg.BuildingCost.Value);
                    GUIStandIn.Focus(null);
                    Draw(cfg.BuildingCost);
                }
                // " 03" was read as 3 and the new row got recover true; like the others, it was
                // written only after focus left.
                Assert.Equal("BlackMarble,10,false|BlackCore,4,true|Wood,3,true", cfg.BuildingCost.Value);
                GUIStandIn.Focus(row + "amount");
                Draw(cfg.BuildingCost);
                GUIStandIn.Type(row + "amount", "5");
                GUIStandIn.PressKey(KeyCode.Return);
                Draw(cfg.BuildingCost);
                Assert.Equal("BlackMarble,10,false|BlackCore,4,true|Wood,5,true", cfg.BuildingCost.Value);
                // Set from outside: the rows are read again.
                cfg.BuildingCost.Value = "Stone,2,false";
                Draw(cfg.BuildingCost);
                // Stone,2,false gives a single row, so the labels are one Recover, one x and one
                // "+".
                Assert.Equal(new[] { "Recover", "x", "+" }, GUIStandIn.Labels);
                // An emptied cost shows a lone "+" that gives it a first row again.
                GUIStandIn.ClickButton("x", 0);
                Draw(cfg.BuildingCost);
                Assert.Equal("", cfg.BuildingCost.Value);
                GUIStandIn.ClickButton("+", 0);
                Draw(cfg.BuildingCost);
                string first = "EPS_cost_" + cfg.BuildingCost.Definition.Section + "_0_";
                GUIStandIn.Focus(first + "item");
                GUIStandIn.Type(first + "amount", "4");
                GUIStandIn.Type(first + "item", "Resin");
                Draw(cfg.BuildingCost);
                GUIStandIn.Focus(null);
                Draw(cfg.BuildingCost);
                Assert.Equal("Resin,4,true", cfg.BuildingCost.Value);
            }
            finally
            {
                GUIStandIn.Focus(null);
                GUIStandIn.ClearEvent();
                cfg.Workbench.Value = station;
                cfg.BuildingCost.Value = cost;
                World.Seconds(1.5f);
            }
        }
    }
}
