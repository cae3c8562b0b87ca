/*
 * Implements the XPortal operating mode, in which each portal keeps its own destination in its ZDO
 * as a flag ("EPS_hasdest") and a position ("EPS_dest"). TryGetDestination resolves that position
 * through PortalDirectory.At and is used by Enter, by the hover text and when a portal is built.
 * ListHoverTextPatch replaces the game's hover text with the portal's tag and its target.
 * NewPortalToDefaultPatch points each newly built portal at the default portal saved in
 * GeneralSettings.DefaultPortal. Each patch returns early unless the mode is XPortal and
 * PortalManager knows the portal.
 */
using HarmonyLib;
using UnityEngine;

namespace ExtendedPortalSystem
{
    internal static class ListMode
    {
        /// <summary>
        /// On when the operating mode is XPortal.
        /// </summary>
        internal static bool Active => GeneralSettings.Mode.Value == TravelMode.XPortal;

        /// <summary>The destination is stored on the portal as a position and looked up in PortalDirectory.</summary>
        internal static bool TryGetDestination(TeleportWorld portal, out PortalRecord? destination)
        {
            // Set before every exit so that callers can rely on destination being null whenever
            // the method returns false.
            destination = null;

            ZNetView view = portal.m_nview;
            if (view == null || !view.IsValid())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            // The flag is checked before the position, so a portal without a destination is not
            // mistaken for one that leads to the world origin.
            if (!zdo.GetBool("EPS_hasdest", false))
            {
                return false;
            }

            // A null from At counts as no destination, so a stored position that matches no record
            // gives false.
            destination = PortalDirectory.At(zdo.GetVec3("EPS_dest", Vector3.zero));
            return destination != null;
        }

        /// <summary>
        /// Checks the portal's rules and takes companions along, then travels. Always returns false.
        /// </summary>
        internal static bool Enter(PortalDefinition portal, TeleportWorld instance, Player player)
        {
            if (!TryGetDestination(instance, out PortalRecord? destination))
            {
                return false;
            }

            // Because of the short-circuit, PortalCompanions.Begin only runs after the access
            // check has passed, and travel only starts if both succeed.
            if (!PortalAccessCheck.Check(portal, player) || !PortalCompanions.Begin(portal, player))
            {
                return false;
            }

            PortalTravel.Go(player, destination);
            return false;
        }

        /// <summary>True for the portal chosen as default.</summary>
        internal static bool IsDefault(PortalRecord portal)
        {
            Vector3 chosen = GeneralSettings.DefaultPortal.Value;
            // The tolerance is 0.5 m, since 0.25 is 0.5 squared. With a saved position of (10, 0,
            // 0), a portal at (10.4, 0, 0) gives 0.16 and counts as the default; one at (10.6, 0,
            // 0) gives 0.36 and does not.
            return chosen != Vector3.zero && (portal.Position - chosen).sqrMagnitude < 0.25f;
        }

        /// <summary>Null also when the saved position no longer matches any portal.</summary>
        internal static PortalRecord? DefaultPortal()
        {
            Vector3 chosen = GeneralSettings.DefaultPortal.Value;
            return chosen == Vector3.zero ? null : PortalDirectory.At(chosen);
        }

        internal static void ShowOnMap(PortalRecord portal)
        {
            // With PingMapDisabled on, neither the map view nor the chat ping happens.
            if (GeneralSettings.PingMapDisabled.Value || Minimap.instance == null)
            {
                return;
            }

            Minimap.instance.ShowPointOnMap(portal.Position);

            if (Chat.instance != null && Player.m_localPlayer != null)
            {
                Chat.instance.SendPing(portal.Position);
            }
        }

        /// <summary>Empty when DisplayPortalColour = false.</summary>
        internal static string ColourTag(PortalRecord portal)
        {
            if (!GeneralSettings.DisplayPortalColour.Value)
            {
                return "";
            }

            Color colour = PortalMarkers.ColourOf(portal);
            // ToHtmlStringRGB leaves the alpha out, so pure red gives "<color=#FF0000>>>
            // </color>".
            return "<color=#" + ColorUtility.ToHtmlStringRGB(colour) + ">>> </color>";
        }
    }


    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
    internal static class ListHoverTextPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(TeleportWorld __instance, ref string __result)
        {
            // Returning true lets the game build its own hover text whenever XPortal is off or the
            // portal is not one of the mod's portals.
            if (!ListMode.Active || PortalManager.Find(__instance) == null)
            {
                return true;
            }

            if (__instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            string tag = __instance.m_nview.GetZDO().GetString("tag", "");
            if (string.IsNullOrEmpty(tag))
            {
                // The $ tokens here and below are only resolved by the Localize call at the end of
                // the method.
                tag = "$EPS_portal_tag_none";
            }

            string target;
            if (ListMode.TryGetDestination(__instance, out PortalRecord? destination))
            {
                target = ListMode.ColourTag(destination) + destination.ShownName;
            }
            else
            {
                target = "$EPS_portal_target_none";
            }

            __result = Localization.instance.Localize(
                $"$EPS_portal_tag: {tag}\n" +
                $"$EPS_portal_target: {target}\n" +
                $"[<color=yellow><b>$KEY_Use</b></color>] $EPS_portal_settag");
            // Returning false skips the game's GetHoverText, so the text built above is the one
            // shown.
            return false;
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    internal static class NewPortalToDefaultPatch
    {
        /// <summary>
        /// A newly built portal leads to the default portal straight away, unless it is that portal itself.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Piece __instance)
        {
            if (!ListMode.Active)
            {
                return;
            }

            TeleportWorld portal = __instance.GetComponent<TeleportWorld>();
            if (portal == null || PortalManager.Find(portal) == null)
            {
                return;
            }

            if (portal.m_nview == null || !portal.m_nview.IsValid())
            {
                return;
            }

            PortalRecord? chosen = ListMode.DefaultPortal();
            // The new portal's position is taken from its ZDO, which is the same kind of position
            // that PortalDirectory compares.
            Vector3 source = portal.m_nview.GetZDO().GetPosition();
            // Uses the same 0.5 m tolerance as IsDefault, so building the default portal itself
            // does not link it to itself.
            if (chosen == null || (chosen.Position - source).sqrMagnitude < 0.25f)
            {
                return;
            }

            // The destination goes through PortalDirectory.RequestChange rather than being written
            // straight into the new portal's ZDO.
            PortalDirectory.RequestChange(source, "", true, chosen.Position);
        }
    }
}
