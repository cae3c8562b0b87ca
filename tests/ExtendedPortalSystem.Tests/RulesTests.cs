/*
 * Drives real teleports between pairs of built portals and checks which ones the mod's portal
 * rules let through, which message each refusal shows and how the rename dialog limit behaves.
 * Vanilla switches the travel mode to Vanilla around a body, collects every object the body builds
 * and afterwards puts back the mode, the wood portal's rules, the inventory, the player, the wolf
 * and the cart. Pair builds two named portals that find each other, and Travels steps the player
 * into one and reports whether they came out at the other's exit. One test calls PortalRules
 * directly to check the order of the checks and their detail strings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ExtendedPortalSystem.Tests
{
    /// <summary>Portal rules (J5), Vanilla travel (J6) and the rename limit (J16), in x 200..300, z 0..100.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Every test needs the shared test world, so each instance makes sure it is set up.
        /// </summary>
        public RulesTests() => World.Ensure();

        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// The settings of the definition that manages the game's portal_wood prefab.
        /// </summary>
        private static PortalConfig Wood => PortalManager.Find(ZNetScene.instance.GetPrefab("portal_wood").GetComponent<TeleportWorld>()).Cfg;

        // Runs body in Vanilla mode, then puts back the mode, the wood portal's rules, the player,
        // the wolf, the cart, the items added and the pieces built.
        private static void Vanilla(Action<List<GameObject>> body)
        {
            // A snapshot of the five wood-portal rules, written back together in the finally
            // block.
            PortalConfig wood = Wood;
            (bool, bool, string, bool, string) rules = (wood.Enabled.Value, wood.AllowEverything.Value, wood.AllowedItems.Value, wood.RequireGlobalKeys.Value, wood.RequiredGlobalKeys.Value);
            TravelMode mode = GeneralSettings.Mode.Value;
            // Positions are kept so that teleports made in the body can be undone.
            Vector3 home = Me.transform.position, wolf = StandInWorld.Animal.transform.position, cart = StandInWorld.Cart.transform.position;
            bool hitched = StandInWorld.Cart.IsAttached(Me);
            // A copy of the item list, so that only the items added during the body are removed
            // later.
            var items = new List<ItemDrop.ItemData>(Me.GetInventory().GetAllItems());
            var built = new List<GameObject>();
            GeneralSettings.Mode.Value = TravelMode.Vanilla;
            try
            {
                body(built);
            }
            finally
            {
                GeneralSettings.Mode.Value = mode;
                (wood.Enabled.Value, wood.AllowEverything.Value, wood.AllowedItems.Value, wood.RequireGlobalKeys.Value, wood.RequiredGlobalKeys.Value) = rules;
                // Removing items that were not there before leaves the original stacks as they
                // were.
                Me.GetInventory().GetAllItems().RemoveAll(item => !items.Contains(item));
                built.ForEach(Object.Destroy);
                // Lets the destroyed pieces go away before the player and animals are moved back.
                World.Frames(8);
                Place(Me.transform, home);
                Place(StandInWorld.Animal.transform, wolf);
                Place(StandInWorld.Cart.transform, cart);
                // If the player had the cart attached before and has it no longer, one interaction
                // attaches it again.
                if (hitched && !StandInWorld.Cart.IsAttached(Me)) StandInWorld.Cart.Interact(Me, false, false);
                World.Seconds(2.1f); // the debounced ApplyAll and the directory's refresh run here
            }
        }

        /// <summary>
        /// Moves a transform and its Rigidbody, when it has one, to the same point.
        /// </summary>
        private static void Place(Transform t, Vector3 at)
        {
            t.position = at;
            Rigidbody body = t.GetComponent<Rigidbody>();
            // The Rigidbody's position is set too, so the physics body starts where the transform
            // is.
            if (body != null) body.position = at;
        }

        // Two portals of a prefab at the two ends of the area, named alike so that the game pairs them.
        private static (TeleportWorld A, TeleportWorld B) Pair(List<GameObject> built, string prefab, string name)
        {
            // The two portals stand 60 units apart on x and z and face different ways, so the exit
            // checks tell them apart.
            built.Add(StandInWorld.Build(prefab, new Vector3(220f, 0f, 20f), 0f));
            built.Add(StandInWorld.Build(prefab, new Vector3(280f, 0f, 80f), 90f));
            // The indexes from the end pick the two portals just added, even when the list already
            // held others.
            TeleportWorld a = built[^2].GetComponent<TeleportWorld>(), b = built[^1].GetComponent<TeleportWorld>();
            a.SetText(name);
            b.SetText(name);
            // One frame lets the portals find each other by name before the check.
            World.Frames(1);
            Assert.True(a.TargetFound());
            return (a, b);
        }

        // The player steps into a; true when the teleport ended in front of b, facing its way.
        private static bool Travels(TeleportWorld a, TeleportWorld b)
        {
            // The last message is cleared so that a refusal's message can be read afterwards.
            MessageHud.instance.m_lastCenterMessage = "";
            StandInWorld.StepInto(a);
            World.Frames(8);
            // The exit distance is a private field, read here by reflection.
            float exit = (float)AccessTools.Field(typeof(TeleportWorld), "m_exitDistance").GetValue(b);
            // The expected point is one unit above b, at exit distance in front of it along its
            // facing.
            Vector3 expected = b.transform.position + b.transform.rotation * Vector3.forward * exit + Vector3.up;
            bool arrived = (Me.transform.position - expected).magnitude < 0.01f;
            // When the teleport fails, the player must still be within 2 units of a; anywhere else
            // fails the test.
            Assert.True(arrived || (Me.transform.position - a.transform.position).magnitude < 2f, "the player went elsewhere");
            // On arrival the player must face the same way as b.
            Assert.True(!arrived || (Me.transform.forward - b.transform.forward).magnitude < 0.01f);
            return arrived;
        }

        [Fact]
        public void Vanilla_mode_sends_the_player_through_a_managed_portal_to_the_exit_of_its_pair()
        {
            Vanilla(built =>
            {
                var (a, b) = Pair(built, "portal_wood", "eps-rules-j6");
                // Renaming b breaks the pair, so stepping into a must do nothing.
                b.SetText("eps-rules-other");
                World.Frames(1);
                Assert.False(Travels(a, b)); // unpaired: nothing happens, as in the game
                b.SetText("eps-rules-j6");
                World.Frames(1);
                List<string> log = World.Logged(() => Assert.True(Travels(a, b)));
                // The log must show that the rules allowed this attempt.
                Assert.Contains("Debug: [Wood Portal] teleport attempt: Allowed", log);
                // The trip must also work back the other way.
                Assert.True(Travels(b, a));
            });
        }

        [Fact]
        public void A_disabled_portal_a_refused_item_and_a_missing_key_stop_the_player_with_their_own_message()
        {
            Vanilla(built =>
            {
                var (a, b) = Pair(built, "portal_wood", "eps-rules-j5");
                PortalConfig wood = Wood;
                wood.Enabled.Value = false;
                Assert.False(Travels(a, b));
                Assert.Equal("This portal is disabled.", MessageHud.instance.m_lastCenterMessage);
                wood.Enabled.Value = true;

                // The wood on its own must not block the trip.
                Me.GetInventory().AddItem("Wood", 5); // teleportable items always pass
                Assert.True(Travels(a, b));
                ItemDrop.ItemData ore = Me.GetInventory().AddItem("CopperOre", 5);
                // Copper ore is not teleportable and is not on the allowed list, so the trip is
                // refused.
                Assert.False(Travels(a, b));
                Assert.Equal("This portal does not let some of your items through.", MessageHud.instance.m_lastCenterMessage);
                wood.AllowEverything.Value = true;
                // Allow everything must let the ore through.
                Assert.True(Travels(a, b)); // the game's own item check does not run for a managed portal
                wood.AllowEverything.Value = false;
                // Listing the ore among the allowed items also lets it through.
                wood.AllowedItems.Value = "Tin, CopperOre";
                Assert.True(Travels(a, b));
                // The ore is removed so that the key check below is tested on its own.
                Me.GetInventory().GetAllItems().Remove(ore);

                wood.RequireGlobalKeys.Value = true;
                wood.RequiredGlobalKeys.Value = "eps_rules_key";
                Assert.False(Travels(a, b));
                Assert.Equal("This portal has not been unlocked yet.", MessageHud.instance.m_lastCenterMessage);
                // The key is removed in the finally block, so a failed assert does not leave it
                // set for later tests.
                ZoneSystem.instance.SetGlobalKey("eps_rules_key");
                try
                {
                    Assert.True(Travels(a, b));
                }
                finally
                {
                    ZoneSystem.instance.RemoveGlobalKey("eps_rules_key");
                }
            });
        }

        [Fact]
        public void Rules_check_disabled_then_items_then_keys_an_empty_key_list_passes_and_no_ZoneSystem_keeps_it_closed()
        {
            Vanilla(built =>
            {
                PortalDefinition portal = PortalManager.Find(ZNetScene.instance.GetPrefab("portal_wood").GetComponent<TeleportWorld>());
                PortalConfig wood = portal.Cfg;
                Inventory inventory = Me.GetInventory();
                // The portal is set up to fail all three checks at once, so each result shows
                // which check comes first.
                inventory.AddItem("CopperOre", 1);
                wood.RequireGlobalKeys.Value = true;
                wood.RequiredGlobalKeys.Value = "EPS_Rules_Key";
                wood.Enabled.Value = false;
                Assert.Equal(PortalAccess.Disabled, PortalRules.Evaluate(portal, inventory, out string detail));
                // A disabled portal gives no detail.
                Assert.Equal("", detail);
                wood.Enabled.Value = true;
                Assert.Equal(PortalAccess.ItemBlocked, PortalRules.Evaluate(portal, inventory, out detail));
                // The detail names the item that was refused.
                Assert.Equal("CopperOre", detail);
                wood.AllowedItems.Value = "CopperOre";
                Assert.Equal(PortalAccess.KeyMissing, PortalRules.Evaluate(portal, inventory, out detail));
                // The detail names the missing key as configured.
                Assert.Equal("EPS_Rules_Key", detail);
                // A list of only commas and spaces holds no key, so the portal is open.
                wood.RequiredGlobalKeys.Value = " , ";
                Assert.Equal(PortalAccess.Allowed, PortalRules.Evaluate(portal, inventory, out detail));

                wood.RequiredGlobalKeys.Value = "EPS_Rules_Key";
                // The key is set in lower case but must still satisfy the mixed-case requirement.
                ZoneSystem.instance.SetGlobalKey("eps_rules_key");
                // The game's ZoneSystem singleton is read and set through its private static
                // field.
                FieldInfo instance = AccessTools.Field(typeof(ZoneSystem), "m_instance");
                object zones = instance.GetValue(null);
                try
                {
                    Assert.True(PortalRules.KeysSatisfied(portal));
                    // With no ZoneSystem instance the keys cannot be checked, so the portal stays
                    // closed and names the key.
                    instance.SetValue(null, null);
                    Assert.False(PortalRules.KeysSatisfied(portal, out string missing));
                    Assert.Equal("EPS_Rules_Key", missing);
                }
                finally
                {
                    // The instance is put back before the key is removed through it.
                    instance.SetValue(null, zones);
                    ZoneSystem.instance.RemoveGlobalKey("eps_rules_key");
                }
            });
        }

        [Fact]
        public void A_portal_the_plugin_does_not_manage_keeps_the_games_own_behaviour()
        {
            // Another portal prefab, registered with the game as the game registers its own.
            GameObject prefab = Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), StandInWorld.PrefabRoot.transform);
            // The clone is given its own name and registered by list and by hash, the same way
            // ZNetScene looks prefabs up.
            prefab.name = "portal_eps_rules_other";
            ZNetScene.instance.m_prefabs.Add(prefab);
            ZNetScene.instance.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            try
            {
                Vanilla(built =>
                {
                    var (a, b) = Pair(built, prefab.name, "eps-rules-unmanaged");
                    // Closing the wood portal and allowing everything on it must not change how
                    // the clone behaves.
                    Wood.Enabled.Value = false; // the wood portal's rules do not reach its clone
                    Wood.AllowEverything.Value = true;
                    Me.GetInventory().AddItem("CopperOre", 1);
                    List<string> log = World.Logged(() => Assert.False(Travels(a, b)));
                    // The game's own refusal message shows and the mod logs no attempt, so the mod
                    // did not handle this portal.
                    Assert.Equal("You can't teleport carrying those items", MessageHud.instance.m_lastCenterMessage);
                    Assert.DoesNotContain(log, line => line.Contains("teleport attempt"));
                    // Once the ore is removed, the game lets the player through.
                    Me.GetInventory().GetAllItems().RemoveAll(item => item.m_dropPrefab.name == "CopperOre");
                    Assert.True(Travels(a, b));
                });
            }
            finally
            {
                // The prefab is unregistered and destroyed after Vanilla has already removed the
                // built portals.
                ZNetScene.instance.m_prefabs.Remove(prefab);
                ZNetScene.instance.m_namedPrefabs.Remove(prefab.name.GetStableHashCode());
                Object.Destroy(prefab);
                World.Frames(1);
            }
        }

        [Fact]
        public void The_games_rename_dialog_of_a_portal_has_no_limit_with_Remove_Portal_Name_Length_Limit_on()
        {
            // The setting is kept here and put back outside Vanilla, which does not restore it.
            bool remove = GeneralSettings.RemoveNameLengthLimit.Value;
            try
            {
                Vanilla(built =>
                {
                    built.Add(StandInWorld.Build("portal_wood", new Vector3(250f, 0f, 50f), 0f));
                    TeleportWorld portal = built[0].GetComponent<TeleportWorld>();
                    GeneralSettings.RemoveNameLengthLimit.Value = true;
                    // Interacting with the portal opens the game's rename dialog.
                    Assert.True(portal.Interact(Me, false, false));
                    Assert.True(TextInput.IsVisible());
                    // A char limit of 0 is what the test expects with the setting on.
                    Assert.Equal(0, TextInput.instance.m_charLimit);
                    TextInput.instance.Hide();
                    GeneralSettings.RemoveNameLengthLimit.Value = false;
                    Assert.True(portal.Interact(Me, false, false));
                    // With the setting off, the dialog allows 10 characters.
                    Assert.Equal(10, TextInput.instance.m_charLimit);
                    TextInput.instance.Hide();
                });
            }
            finally
            {
                GeneralSettings.RemoveNameLengthLimit.Value = remove;
            }
        }
    }
}
