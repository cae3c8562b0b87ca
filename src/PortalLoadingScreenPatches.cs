using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Remembers where a teleport starts and ends, so the loading screen can
    /// show the pictures of the biomes involved.
    /// </summary>
    [HarmonyPatch]
    static class LoadingScreenDestinationPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return Patching.Overloads(typeof(Player), "TeleportTo", false);
        }

        [HarmonyPostfix]
        static void Postfix(Player __instance, object[] __args)
        {
            // Only the local player's teleports count. The type check skips any overload whose
            // first argument is not a position.
            if (__instance != Player.m_localPlayer || __args == null || __args.Length == 0 || !(__args[0] is Vector3))
            {
                return;
            }

            // The origin is the player's position when TeleportTo returns; the destination is the
            // requested target.
            PortalLoadingScreen.Destination(__instance.transform.position, (Vector3)__args[0]);
        }
    }

    /// <summary>
    /// Sends the player to the exit point of a destination portal.
    /// </summary>
    static class PortalTravel
    {
        static readonly FieldInfo ExitDistanceField = AccessTools.Field(typeof(TeleportWorld), "m_exitDistance");

        /// <summary>
        /// Used when the prefab's own exit distance cannot be read.
        /// </summary>
        const float FallbackExitDistance = 1.5f;

        internal static void Go(Player player, PortalRecord destination)
        {
            Vector3 position;
            Quaternion rotation;
            ExitOf(destination, out position, out rotation);

            try
            {
                player.TeleportTo(position, rotation, true);
            }
            finally
            {
                // Companion handling is ended even if the teleport throws.
                PortalCompanions.End();
            }
        }

        /// <summary>
        /// The point the exit distance in front of the portal and one unit up,
        /// facing the way the portal does.
        /// </summary>
        internal static void ExitOf(PortalRecord portal, out Vector3 position, out Quaternion rotation)
        {
            rotation = Quaternion.Euler(0f, portal.Yaw, 0f);
            // Yaw 90 with an exit distance of 1.5 gives Position + (1.5, 1, 0).
            position = portal.Position + rotation * Vector3.forward * ExitDistance(portal) + Vector3.up;
        }

        static float ExitDistance(PortalRecord portal)
        {
            if (ExitDistanceField == null || ZNetScene.instance == null)
            {
                return FallbackExitDistance;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(portal.PrefabHash);
            TeleportWorld world = prefab != null ? prefab.GetComponent<TeleportWorld>() : null;
            // The exit distance is read from the destination's prefab through reflection. It falls
            // back to 1.5 when the field, the scene or the prefab is missing.
            return world != null ? (float)ExitDistanceField.GetValue(world) : FallbackExitDistance;
        }
    }

    /// <summary>
    /// A portal known by its position, facing and prefab, with its
    /// destination and name.
    /// </summary>
    sealed class PortalRecord
    {
        public Vector3 Position;
        public float Yaw;
        public int PrefabHash;
        public bool HasDestination;
        public Vector3 Destination;
        public string Name = "";

        public string ShownName
        {
            get
            {
                if (!string.IsNullOrEmpty(Name))
                {
                    return Name;
                }
                // An empty name shows the localised "none" tag instead of a blank.
                return Localization.instance.Localize("$EPS_portal_tag_none");
            }
        }
    }
}
