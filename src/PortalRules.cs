/*
 * Decides whether a player may use a managed portal, from its config and the player's inventory.
 * Evaluate runs the checks in a fixed order (enabled, then items, then global keys) and returns
 * the first failure, with the blocking item or missing key in detail.
 */
namespace ExtendedPortalSystem
{
    internal static class PortalRules
    {
        /// <summary>
        /// The checks run in order, so an item problem is reported before a missing key. detail
        /// stays empty for Allowed and Disabled.
        /// </summary>
        internal static PortalAccess Evaluate(PortalDefinition portal, Inventory inventory, out string detail)
        {
            detail = "";
            if (!portal.Cfg.Enabled.Value)
            {
                return PortalAccess.Disabled;
            }
            if (!ItemsAllowed(portal, inventory, out string blockedItem))
            {
                detail = blockedItem;
                return PortalAccess.ItemBlocked;
            }
            if (!KeysSatisfied(portal, out string missingKey))
            {
                detail = missingKey;
                return PortalAccess.KeyMissing;
            }
            return PortalAccess.Allowed;
        }

        // Whether `inventory` may be pushed through this portal right now.
        internal static bool ItemsAllowed(PortalDefinition portal, Inventory inventory)
        {
            return ItemsAllowed(portal, inventory, out string _);
        }

        /// <summary>
        /// A null inventory counts as allowed. Only items the game marks as non-teleportable are
        /// checked against AllowedSet, so teleportable items always pass.
        /// </summary>
        internal static bool ItemsAllowed(PortalDefinition portal, Inventory inventory, out string blockedItem)
        {
            blockedItem = "";
            if (portal.Cfg.AllowEverything.Value)
            {
                return true;
            }
            if (inventory == null)
            {
                return true;
            }

            var allowed = portal.AllowedSet;
            foreach (var item in inventory.GetAllItems())
            {
                if (!item.m_shared.m_teleportable)
                {
                    // Every stack of a kind comes from the same prefab, so the prefab name is
                    // the type's identity; fall back to the display name for ad-hoc items.
                    string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                    // An item with no drop prefab is always blocked. Its shared display name is
                    // then what gets reported.
                    if (name == null || !allowed.Contains(name))
                    {
                        blockedItem = name ?? item.m_shared.m_name;
                        return false;
                    }
                }
            }
            return true;
        }

        // Whether the world has every global key this portal requires.
        internal static bool KeysSatisfied(PortalDefinition portal)
        {
            return KeysSatisfied(portal, out string _);
        }

        /// <summary>
        /// Returns false naming the first missing key in config order. Each key is lowercased
        /// before the world lookup, and when ZoneSystem is not available the first key counts as
        /// missing.
        /// </summary>
        internal static bool KeysSatisfied(PortalDefinition portal, out string missingKey)
        {
            missingKey = "";
            if (!portal.Cfg.RequireGlobalKeys.Value)
            {
                return true;
            }

            var keys = ListUtil.Split(portal.Cfg.RequiredGlobalKeys.Value);
            if (keys.Count == 0)
            {
                return true;
            }

            foreach (var key in keys)
            {
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(key.ToLowerInvariant()))
                {
                    missingKey = key;
                    return false;
                }
            }
            return true;
        }
    }
}
