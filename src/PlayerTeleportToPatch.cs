/*
 * Postfix on the TeleportTo overloads returned by Patching.Overloads. It hands the teleport's exit
 * position and rotation on to PortalCompanions.Move.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ExtendedPortalSystem
{
    [HarmonyPatch]
    internal static class PlayerTeleportToPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Patching.Overloads(typeof(Player), "TeleportTo", false);
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance, object[] __args)
        {
            // Arguments are read by position, so an overload whose first two parameters are not a
            // position and a rotation is skipped.
            if (__args == null || __args.Length < 2)
            {
                return;
            }
            if (__args[0] is Vector3 exit && __args[1] is Quaternion rotation)
            {
                PortalCompanions.Move(__instance, exit, rotation);
            }
        }
    }
}
