using HarmonyLib;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// A managed portal outside TargetPortal mode: the game's own Teleport does not run, since its
    /// item check would override PortalRules. XPortal travels to the chosen destination, Vanilla
    /// to the portal the game has paired with this one.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class PortalTeleportPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            PortalDefinition portal = PortalManager.Find(__instance);
            if (portal == null || MapMode.Active)
            {
                return true;
            }
            if (ListMode.Active)
            {
                PortalLoadingScreen.Entered(portal, player);
                ListMode.Enter(portal, __instance, player);
                return false;
            }

            // Unpaired, nothing happens, as in the game.
            ZDO target = __instance.m_nview != null && __instance.m_nview.IsValid()
                ? ZDOMan.instance.GetZDO(__instance.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal))
                : null;
            if (target != null && PortalAccessCheck.Check(portal, player) && PortalCompanions.Begin(portal, player))
            {
                PortalLoadingScreen.Entered(portal, player);
                PortalTravel.Go(player, PortalDirectory.RecordOf(target));
            }
            return false;
        }
    }

    /// <summary>XPortal: Use on a managed portal opens the portal window instead of the rename dialog.</summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
    internal static class PortalInteractPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(TeleportWorld __instance, bool hold, ref bool __result)
        {
            if (!ListMode.Active || hold || PortalManager.Find(__instance) == null || !ListWindow.Instance.Show(__instance))
            {
                return true;
            }
            __result = true;
            return false;
        }
    }

    /// <summary>With Remove Portal Name Length Limit on, the game's rename dialog of a portal has no limit.</summary>
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.RequestText))]
    internal static class PortalNameLimitPatch
    {
        [HarmonyPrefix]
        private static void Prefix(TextReceiver sender, ref int charLimit)
        {
            if (sender is TeleportWorld && GeneralSettings.RemoveNameLengthLimit.Value)
            {
                charLimit = 0;
            }
        }
    }
}
