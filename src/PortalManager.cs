/*
 * Keeps the mod's list of portal definitions and turns their config into game pieces. Initialize
 * binds one config section per portal and hooks every entry to a debounced re-apply.
 * CreateCustomPortals clones the wooden portal for each non-vanilla type and registers it with
 * Jotunn. OnPiecesRegistered then opens the gate so that ApplyAll can write the name, description,
 * station, cost and enabled flag onto each piece and reorder the build menus. The call order
 * matters: Initialize must run before CreateCustomPortals, because the latter reads each portal's
 * Cfg, and ApplyAll does nothing until OnPiecesRegistered has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ExtendedPortalSystem
{
    internal static class PortalManager
    {
        private const string ModelSourcePrefab = "portal_wood";

        // Every portal the mod manages, registered at load time. Iterating is the only way to
        // touch them all; individual lookups go through Find(), ByPrefab or FindByHash().
        private static readonly List<PortalDefinition> Definitions = PortalDefaults.Create();
        /// <summary>
        /// Built once from Definitions, so a duplicate PrefabName in the defaults would make
        /// ToDictionary throw when the class is first used.
        /// </summary>
        private static readonly Dictionary<string, PortalDefinition> ByPrefab =
            Definitions.ToDictionary(p => p.PrefabName, p => p);

        internal static IEnumerable<PortalDefinition> All => Definitions;

        /// <summary>
        /// Set by Initialize and read by every Bind call, so Bind only works after Initialize has
        /// begun.
        /// </summary>
        private static ConfigFile _config;
        /// <summary>
        /// Guards CreateCustomPortals so it registers its pieces only on the first call.
        /// </summary>
        private static bool _created;
        /// <summary>
        /// False until OnPiecesRegistered runs; ApplyAll, RefreshDescriptions and OnSettingChanged
        /// all return early while it is false.
        /// </summary>
        private static bool _ready;

        /// <summary>
        /// Resolves a live portal instance to its definition through its prefab name, returning
        /// null for a null portal or for any portal the mod doesn't manage.
        /// </summary>
        internal static PortalDefinition Find(TeleportWorld portal)
        {
            if (portal == null) { return null; }
            TryGet(Utils.GetPrefabName(portal.gameObject), out PortalDefinition portalType);
            return portalType;
        }

        /// <summary>
        /// Returns the mod's prefab for a managed name, using the piece-table lookup for vanilla
        /// portals, and otherwise asks Jotunn for the name directly.
        /// </summary>
        internal static GameObject FindPrefab(string prefabName)
        {
            return TryGet(prefabName, out PortalDefinition portal)
                ? GetPortalPrefab(portal)
                // Not a portal we manage (another mod's, e.g.)
                : PrefabManager.Instance.GetPrefab(prefabName);
        }

        // Looks a portal type up by the stable hash of its prefab name.
        internal static PortalDefinition FindByHash(int prefabHash)
        {
            // A linear scan that hashes each prefab name on every call, returning the first match
            // or null when none matches.
            foreach (var portal in Definitions)
            {
                if (portal.PrefabName.GetStableHashCode() == prefabHash) { return portal; }
            }
            return null;
        }

        /// <summary>
        /// A null or empty name returns false without touching the dictionary, and portal is left
        /// null whenever the result is false.
        /// </summary>
        internal static bool TryGet(string prefabName, out PortalDefinition portal)
        {
            portal = null;
            return !string.IsNullOrEmpty(prefabName) && ByPrefab.TryGetValue(prefabName, out portal);
        }

        /// <summary>
        /// Must run before CreateCustomPortals and before any other Bind, because it stores the
        /// ConfigFile and fills in each definition's Cfg.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            _config = config;
            GeneralSettings.Bind(config);
            for (int i = 0; i < Definitions.Count; i++)
            {
                var portal = Definitions[i];
                var cfg = new PortalConfig();
                portal.Cfg = cfg;
                // Sections are numbered from 1 in definition order, for example "1 - " followed by
                // the first portal's Section, so they sort after the general section.
                string section = (i + 1) + " - " + portal.Section;
                cfg.Enabled = Bind(section, "Enabled", portal.Enabled,
                    "Enable/Disable the " + portal.Section + ".");
                cfg.AllowEverything = Bind(section, "Allow Everything", portal.AllowEverything,
                    "Allow all items through this portal. Overrides Allowed Items.");
                cfg.AllowedItems = Bind(section, "Allowed Items", portal.AllowedItems,
                    "A comma separated list of the item types allowed through this portal. "
                    + "Find item ids: https://valheim.fandom.com/wiki/Item_IDs");
                cfg.RequireGlobalKeys = Bind(section, "Require Global Keys", portal.RequireGlobalKeys,
                    "Require global keys to use this portal.");
                cfg.RequiredGlobalKeys = Bind(section, "Required Global Keys", portal.RequiredGlobalKeys,
                    "One or more global keys, separated by commas, that must be set in the world to "
                    + "use this portal. Example: defeated_eikthyr,defeated_gdking");
                cfg.Workbench = Bind(section, "Crafting Station", portal.Workbench,
                    "The crafting station that has to be near for " + portal.Section + " to be built. "
                    + "None: no station is needed. Custom: type the prefab name of any crafting station, "
                    + "e.g. piece_workbench.",
                    ConfigDrawers.DrawStation);
                cfg.BuildingCost = Bind(section, "Building Cost", portal.BuildingCost,
                    "Cost to build, one row per item: amount, item id and whether it is given back when "
                    + "the portal is taken down (Recover). Find item ids: "
                    + "https://valheim.fandom.com/wiki/Item_IDs Stored as "
                    + "resource_id,amount,refund eg: Wood,8,true|LeatherScraps,4,false",
                    ConfigDrawers.DrawCost);
                cfg.TeleportTamedAnimals = Bind(section, "Teleport Tamed Animals", portal.TeleportTamedAnimals,
                    "Take tamed animals that are following you through the " + portal.Section + ". Only "
                    + "animals within 'Companion Search Radius' (see [0 - General]) come "
                    + "along. Experimental.");
                cfg.TeleportCarts = Bind(section, "Teleport Carts", portal.TeleportCarts,
                    "Take the cart you are pulling through the " + portal.Section + " and hitch it to you "
                    + "again on arrival. The cart's contents follow this portal's item rules: a cart carrying an item the portal does not allow stops the journey. "
                    + "Experimental.");
                cfg.Colour = Bind(section, "Portal Colour", portal.Color,
                    "Colour of the " + portal.Section + ", as #RRGGBB (for example #FF8800): it tints the "
                    + "portal's icon on the map and the \">>\" tag in the "
                    + "XPortal destination list.");

                // All ten entries share one handler, so any change re-applies every portal rather
                // than just the one that was edited.
                cfg.Enabled.SettingChanged += OnSettingChanged;
                cfg.AllowEverything.SettingChanged += OnSettingChanged;
                cfg.AllowedItems.SettingChanged += OnSettingChanged;
                cfg.RequireGlobalKeys.SettingChanged += OnSettingChanged;
                cfg.RequiredGlobalKeys.SettingChanged += OnSettingChanged;
                cfg.Workbench.SettingChanged += OnSettingChanged;
                cfg.BuildingCost.SettingChanged += OnSettingChanged;
                cfg.TeleportTamedAnimals.SettingChanged += OnSettingChanged;
                cfg.TeleportCarts.SettingChanged += OnSettingChanged;
                cfg.Colour.SettingChanged += OnSettingChanged;
            }
        }

        private static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description,
            Action<ConfigEntryBase> customDrawer = null)
        {
            return ConfigBinding.Bind(_config, section, key, defaultValue, description, true, customDrawer);
        }

        /// <summary>
        /// A single shared key, so every pending re-apply is collapsed into one deferred call,
        /// whichever portal's entry changed.
        /// </summary>
        private static readonly object ApplyKey = new object();

        private static void OnSettingChanged(object sender, EventArgs e)
        {
            if (!_ready) { return; } // Values bound but not yet configured; nothing to push.
            Deferred.Once(ApplyKey, 1f, ApplyAll); // Debounce, re-applying once however many settings changed.
        }

        // Registers custom portals with Jotunn and applies the per-portal visuals.
        internal static void CreateCustomPortals()
        {
            // The flag is set before the loop, so a failure partway through never causes the
            // pieces to be registered a second time.
            if (_created)
            {
                return;
            }

            _created = true;

            foreach (var portal in Definitions)
            {
                if (portal.IsVanilla)
                {
                    continue;
                }

                // Every custom portal is a clone of the wooden portal, and only its visuals are
                // changed afterwards.
                var prefab = PrefabManager.Instance.CreateClonedPrefab(portal.PrefabName, ModelSourcePrefab);
                if (prefab == null)
                {
                    Log.Error("Could not clone '" + ModelSourcePrefab + "' for " + portal.PrefabName + "; this portal is unavailable.");
                    continue;
                }

                // A visual failure is logged, but the piece is still registered, with the cloned
                // look.
                try
                {
                    PortalVisuals.Apply(prefab, portal.PrefabName);
                }
                catch (Exception e)
                {
                    Log.Error($"Could not apply the look of {portal.PrefabName}: {e}");
                }

                var requirements = new List<RequirementConfig>();
                // A malformed or unknown cost yields null here, and the piece is then registered
                // with no requirements; ApplyPiece sets the cost again later from the same config.
                var cost = ParseCost(portal.Cfg.BuildingCost.Value, portal.Section);
                if (cost != null)
                {
                    foreach (var entry in cost)
                    {
                        requirements.Add(new RequirementConfig
                        {
                            Item = entry.Item,
                            Amount = entry.Amount,
                            Recover = entry.Refund
                        });
                    }
                }

                var pieceConfig = new PieceConfig
                {
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    AllowedInDungeons = false,
                    Requirements = requirements.ToArray()
                };

                // Registration only: the name, station, enabled flag and final cost come later
                // from ApplyPiece.
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, fixReference: false, pieceConfig));
            }

            // Vanilla ones are visual only: config drives name, cost and the station.
            foreach (var portal in Definitions)
            {
                if (!portal.IsVanilla)
                {
                    continue;
                }

                try
                {
                    PortalVisuals.Apply(PrefabManager.Instance.GetPrefab(portal.PrefabName), portal.PrefabName);
                }
                catch (Exception e)
                {
                    Log.Error($"Could not apply the look of {portal.PrefabName}: {e}");
                }
            }
        }

        // Fires once Jotunn has registered every piece; only then can the settings be applied.
        internal static void OnPiecesRegistered()
        {
            // Set before calling ApplyAll, which would otherwise return at once.
            _ready = true;
            ApplyAll();
            PortalIcons.ApplyEmbedded();
        }

        /// <summary>
        /// Re-applies the config of every portal. Each portal runs in its own try, so one bad
        /// definition doesn't stop the rest, and the menus and map markers are refreshed once at
        /// the end.
        /// </summary>
        internal static void ApplyAll()
        {
            if (!_ready)
            {
                return;
            }

            foreach (var portal in Definitions)
            {
                try
                {
                    ApplyPiece(portal);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to apply the settings of {portal.PrefabName}: {e}");
                }
            }

            ReorderBuildMenu();
            PortalMarkers.RequestRedraw();

            // Only meaningful once the player already exists, i.e. not on a boot-time reload.
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.UpdateAvailablePiecesList();
            }
        }

        // Rebuilds the description of every registered portal piece.
        internal static void RefreshDescriptions()
        {
            // Only descriptions are rebuilt here; stations, costs and enabled flags are left as
            // ApplyAll last set them.
            if (!_ready)
            {
                return;
            }

            foreach (var portal in Definitions)
            {
                var piece = GetPiece(portal);
                if (piece != null)
                {
                    piece.m_description = BuildDescription(portal);
                }
            }
        }

        private static Piece GetPiece(PortalDefinition d)
        {
            var prefab = GetPortalPrefab(d);
            return prefab != null ? prefab.GetComponent<Piece>() : null;
        }

        /// <summary>
        /// Caches vanilla portal prefabs found by scanning the piece tables, keyed by prefab name.
        /// </summary>
        private static readonly Dictionary<string, GameObject> VanillaPrefabs = new Dictionary<string, GameObject>();

        // A vanilla portal PrefabManager doesn't return is looked up in the loaded piece tables
        // and cached. Returns null if it isn't registered (yet).
        private static GameObject GetPortalPrefab(PortalDefinition d)
        {
            var prefab = PrefabManager.Instance.GetPrefab(d.PrefabName);
            if (prefab != null)
            {
                return prefab;
            }

            if (!d.IsVanilla)
            {
                return null;
            }

            // A cached entry whose object Unity has since destroyed compares equal to null, so the
            // tables are scanned again instead of returning a dead object.
            if (VanillaPrefabs.TryGetValue(d.PrefabName, out prefab) && prefab != null)
            {
                return prefab;
            }

            foreach (var table in Resources.FindObjectsOfTypeAll<PieceTable>())
            {
                if (table.m_pieces == null)
                {
                    continue;
                }

                foreach (var piece in table.m_pieces)
                {
                    if (piece != null && piece.name == d.PrefabName)
                    {
                        VanillaPrefabs[d.PrefabName] = piece;
                        return piece;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes one definition's config onto its Piece. A station name that can't be found or a
        /// cost that can't be parsed leaves the previous value in place, with a logged warning,
        /// instead of clearing it.
        /// </summary>
        private static void ApplyPiece(PortalDefinition d)
        {
            var prefab = GetPortalPrefab(d);
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                Log.Warn("Prefab '" + d.PrefabName + "' was not found; its settings were not applied.");
                return;
            }

            piece.m_name = d.NameToken;
            piece.m_description = BuildDescription(d);

            // Blank text or "none" in any letter case removes the station requirement altogether.
            if (IsNone(d.Cfg.Workbench.Value))
            {
                piece.m_craftingStation = null;
            }
            else
            {
                var stationPrefab = PrefabLookup.Find(d.Cfg.Workbench.Value);
                var station = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
                if (station != null)
                {
                    piece.m_craftingStation = station;
                }
                else
                {
                    Log.Warn("[" + d.Section + "] Crafting Station '"
                           + d.Cfg.Workbench.Value + "' is not a crafting station prefab; the previous one is kept.");
                }
            }

            var cost = ParseCost(d.Cfg.BuildingCost.Value, d.Section);
            if (cost != null)
            {
                // Uses the ItemDrop that ParseCost has already checked, so no second lookup is
                // needed here.
                piece.m_resources = cost.Select(c => new Piece.Requirement
                {
                    m_resItem = c.Drop,
                    m_amount = c.Amount,
                    m_recover = c.Refund
                }).ToArray();
            }

            bool anythingToBuild = piece.m_resources != null && piece.m_resources.Length > 0;
            // An empty cost (a list with no rows) still enables the piece. A malformed cost (null)
            // enables it only if the resources it already had are not empty. For example, with
            // Enabled true and the cost "Wood,8", the piece stays enabled only while its earlier
            // resources remain.
            piece.m_enabled = d.Cfg.Enabled.Value && (anythingToBuild || cost != null);

            var teleportWorld = prefab.GetComponent<TeleportWorld>();
            if (teleportWorld != null && AllowAllItemsField != null)
            {
                // This runs on every apply, whatever the per-portal settings, so the TeleportWorld
                // flag is always false on managed prefabs.
                AllowAllItemsField.SetValue(teleportWorld, false);
            }
        }

        private static readonly FieldInfo AllowAllItemsField = AccessTools.Field(typeof(TeleportWorld), "m_allowAllItems");


        // Remembers where the portals sat in each table so disabled ones can be put back.
        private static readonly Dictionary<PieceTable, int> MenuPosition = new Dictionary<PieceTable, int>();

        // Puts the enabled portals, in their config order, where the first portal sat and drops
        // the disabled ones. It only rearranges the pieces the mod manages, so every other mod's
        // entries keep their place.
        private static void ReorderBuildMenu()
        {
            // all holds every managed prefab that was found, used to pick them out of the tables;
            // enabled keeps definition order and is what gets reinserted.
            var all = new List<GameObject>();
            var enabled = new List<GameObject>();
            foreach (var d in Definitions)
            {
                var prefab = GetPortalPrefab(d);
                if (prefab == null) { continue; }
                all.Add(prefab);
                if (d.Cfg.Enabled.Value) { enabled.Add(prefab); }
            }

            if (all.Count == 0)
            {
                return;
            }

            foreach (var table in Resources.FindObjectsOfTypeAll<PieceTable>())
            {
                if (table.m_pieces == null)
                {
                    continue;
                }

                // Example: the pieces [A, P1, B, P2] give an anchor of 1. After removal the table
                // is [A, B], and inserting the enabled [P1, P2] at 1 gives [A, P1, P2, B].
                // Non-portal pieces that sat between portals end up after the block.
                int anchor = table.m_pieces.FindIndex(piece => piece != null && all.Contains(piece));
                if (anchor >= 0)
                {
                    MenuPosition[table] = anchor;
                }
                else if (!MenuPosition.TryGetValue(table, out anchor))
                {
                    continue; // None ever present in this table; leave it alone.
                }

                table.m_pieces.RemoveAll(piece => piece != null && all.Contains(piece));

                // Clamped because the table may have shrunk since the anchor was first recorded.
                int place = Math.Min(anchor, table.m_pieces.Count);
                table.m_pieces.InsertRange(place, enabled);
            }
        }

        /// <summary>
        /// Builds the description from several parts: the base text, then "anything", "none" or the
        /// localized item names, then a companions line if either companion option is on, then a
        /// keys line only when keys are required and the list isn't empty.
        /// </summary>
        private static string BuildDescription(PortalDefinition d)
        {
            var sb = new StringBuilder();
            sb.Append(Localize("$EPS_portal_description"));

            if (d.Cfg.AllowEverything.Value)
            {
                sb.Append(Localize("$EPS_anything"));
            }
            else
            {
                var items = ListUtil.Split(d.Cfg.AllowedItems.Value);
                sb.Append(items.Count == 0
                    ? Localize("$EPS_none")
                    : string.Join(", ", items.Select(ItemDisplayName)));
            }

            // The enabled companion features, on a line of their own.
            var companionIndicators = new List<string>();
            if (d.Cfg.TeleportTamedAnimals.Value)
            {
                companionIndicators.Add(Localize("$EPS_companion_animals"));
            }
            if (d.Cfg.TeleportCarts.Value)
            {
                companionIndicators.Add(Localize("$EPS_companion_carts"));
            }
            if (companionIndicators.Count > 0)
            {
                sb.Append('\n');
                sb.Append(Localize("$EPS_companions"));
                sb.Append(string.Join(", ", companionIndicators));
            }

            if (d.Cfg.RequireGlobalKeys.Value)
            {
                var keys = ListUtil.Split(d.Cfg.RequiredGlobalKeys.Value);
                if (keys.Count > 0)
                {
                    sb.Append('\n');
                    sb.Append(Localize("$EPS_requires_keys"));
                    sb.Append(string.Join(", ", keys.Select(KeyDisplayName)));
                }
            }

            return sb.ToString();
        }

        private static string Localize(string token)
        {
            // Mod assets aren't loaded yet at plugin time
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        /// <summary>
        /// Falls back to the raw id when the prefab is missing, has no ItemDrop or has an empty
        /// name token.
        /// </summary>
        private static string ItemDisplayName(string itemId)
        {
            var prefab = PrefabLookup.Find(itemId);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string token = drop != null ? drop.m_itemData.m_shared.m_name : null;
            return !string.IsNullOrEmpty(token) ? Localize(token) : itemId;
        }

        /// <summary>
        /// A localized result wrapped in square brackets is treated as having no translation, and
        /// the plain key is shown instead.
        /// </summary>
        private static string KeyDisplayName(string key)
        {
            string token = Localize("$EPS_key_" + key.ToLowerInvariant());
            return token.StartsWith("[") && token.EndsWith("]") ? key : token;
        }

        private static bool IsNone(string workbench)
        {
            return string.IsNullOrWhiteSpace(workbench)
                || workbench.Trim().Equals("none", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One validated row of a building cost, as produced by ParseCost.
        /// </summary>
        private sealed class CostEntry
        {
            /// <summary>
            /// Taken from the prefab that was found rather than from the text the user typed.
            /// </summary>
            public string Item;       // item prefab name
            public int Amount;
            public bool Refund;
            public ItemDrop Drop;     // prefab already verified to exist and carry an ItemDrop
        }

        // "Wood,8,true|LeatherScraps,4,false" -> validated costs. Returns null (and warns) when
        // the config is malformed or names an item that doesn't exist.
        private static List<CostEntry> ParseCost(string raw, string owner)
        {
            var costs = new List<CostEntry>();
            // Blank config returns an empty list, not null, which callers treat as a valid cost of
            // nothing.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return costs;
            }

            // One row per requirement, rows separated by '|' - commas stay inside a row, since the
            // list is shown as it is typed.
            foreach (var row in raw.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // "Wood,8" splits into 2 parts and "Wood,8,true,x" into 4, and either one rejects
                // the whole cost. A row of only spaces has no comma, so it also fails here.
                var parts = row.Split(new[] { ',' });
                if (parts.Length != 3)
                {
                    Log.Warn("[" + owner + "] Building Cost entry '" + row + "' is invalid. "
                           + "Format: resource_id,amount,refund eg: Wood,8,true");
                    return null;
                }

                string item = parts[0].Trim();
                // Rejects an empty id, a count that is not an integer or is zero or less (for
                // example "Wood,0,true"), and a refund flag that bool.TryParse can't read (for
                // example "yes").
                if (item.Length == 0
                    || !int.TryParse(parts[1].Trim(), out int amount) || amount <= 0
                    || !bool.TryParse(parts[2].Trim(), out bool refund))
                {
                    Log.Warn("[" + owner + "] Building Cost entry '" + row + "' is invalid. "
                           + "Format: resource_id,amount,refund eg: Wood,8,true");
                    return null;
                }

                var prefab = PrefabLookup.Find(item);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Log.Error("[" + owner + "] Building Cost item '" + item
                            + "' does not exist; the cost was not applied.");
                    // Any single bad row discards the entire cost, so a partly valid cost is never
                    // applied.
                    return null;
                }

                costs.Add(new CostEntry { Item = prefab.name, Amount = amount, Refund = refund, Drop = drop });
            }

            return costs;
        }
    }
}
