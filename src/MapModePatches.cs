/*
 * Turns portal entry into a map choice while map mode is active, and keeps map clicks and map-data
 * saves in step with that choice. The entry prefix runs the access check for the local player,
 * tells the loading screen which portal was entered, and opens the map. While a destination is
 * being chosen, left clicks go to MapMode and double clicks, middle clicks and pin removal are
 * suppressed. Every save or read-out of map data is bracketed by BeforeMapSave and AfterMapSave.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// While map mode is on, entering a portal opens the map to choose the
    /// destination instead of teleporting directly.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorldTrigger), "OnTriggerEnter")]
    static class MapEntryPatch
    {
        [HarmonyPrefix]
        static bool Prefix(TeleportWorldTrigger __instance, object[] __args)
        {
            // Returning true lets the game's own trigger run unchanged.
            if (!MapMode.Active)
            {
                return true;
            }

            // A portal PortalManager does not know keeps the game's behaviour.
            PortalDefinition portal = PortalManager.Find(__instance.m_teleportWorld);
            if (portal == null)
            {
                return true;
            }

            // The first argument is the entering collider; any collider other than the local
            // player's also skips the original trigger, so nothing else passes through while map
            // mode is on.
            Collider collider = __args != null && __args.Length > 0 ? __args[0] as Collider : null;
            if (collider == null || collider.GetComponent<Player>() != Player.m_localPlayer)
            {
                return false;
            }

            // A blocked attempt still returns false, so the game does not teleport; ShowMessage
            // has already told the player why.
            if (PortalAccessCheck.Check(portal, Player.m_localPlayer))
            {
                PortalLoadingScreen.Entered(portal, Player.m_localPlayer);
                MapMode.Open(portal, __instance.transform.position);
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    static class MapClickPatch
    {
        [HarmonyPrefix]
        static bool Prefix()
        {
            if (!MapMode.Choosing)
            {
                return true;
            }

            MapMode.OnMapClick();
            return false;
        }
    }

    [HarmonyPatch]
    static class MapOtherClicksPatch
    {
        /// <summary>
        /// Every overload Patching.Overloads yields for each name is patched with the same prefix.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "OnMapDblClick", "OnMapMiddleClick", "RemovePinUnderPointer" })
            {
                foreach (System.Reflection.MethodBase method in Patching.Overloads(typeof(Minimap), name, false))
                {
                    yield return method;
                }
            }
        }

        [HarmonyPrefix]
        static bool Prefix()
        {
            // False skips the game's handler, so these clicks cannot drop or remove pins during
            // the choice.
            return !MapMode.Choosing;
        }
    }

    // Lets map mode prepare for and recover from every path that saves or
    // reads out the map data.
    [HarmonyPatch]
    static class MapSaveGuardPatch
    {
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "SaveMapData", "GetMapData" })
            {
                foreach (System.Reflection.MethodBase method in Patching.Overloads(typeof(Minimap), name, false))
                {
                    yield return method;
                }
            }
        }

        [HarmonyPrefix]
        static void Prefix()
        {
            MapMode.BeforeMapSave();
        }

        /// <summary>
        /// A finalizer runs even when the patched method throws, so AfterMapSave always follows
        /// BeforeMapSave.
        /// </summary>
        [HarmonyFinalizer]
        static void Finalizer()
        {
            MapMode.AfterMapSave();
        }
    }

    static class PortalAccessCheck
    {
        /// <summary>
        /// True when every restriction on the way allows the jump. Blocked
        /// attempts say why.
        /// </summary>
        internal static bool Check(PortalDefinition portal, Player player)
        {
            string reason;
            PortalAccess access = PortalRules.Evaluate(portal, player.GetInventory(), out reason);

            // The reason is appended in parentheses only when it is non-empty.
            Log.Debug(string.Format(
                "[{0}] teleport attempt: {1}{2}",
                portal.Section,
                access,
                reason.Length > 0 ? " (" + reason + ")" : ""));

            return ShowMessage(access, player);
        }

        internal static bool ShowMessage(PortalAccess access, Player player)
        {
            string text = null;

            // Only these three values block the jump; any other value leaves text null and allows
            // it.
            switch (access)
            {
                case PortalAccess.Disabled:
                    text = "$EPS_teleport_disabled";
                    break;

                case PortalAccess.ItemBlocked:
                    text = "$EPS_teleport_blocked";
                    break;

                case PortalAccess.KeyMissing:
                    text = "$EPS_teleport_requires_key";
                    break;
            }

            if (text == null)
            {
                return true;
            }

            player.Message(MessageHud.MessageType.Center, text);
            return false;
        }
    }
}
