/*
 * After the terminal initializes, finds the console command whose key matches EPS in any letter
 * case and registers it again under the exact key EPS.
 */
using System;
using HarmonyLib;

namespace ExtendedPortalSystem;

[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class PortalIconCommandAlias
{
    /// <summary>
    /// Runs after other postfixes on InitTerminal, so commands they register are already present.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void Postfix()
    {
        Terminal.ConsoleCommand? command = null;

        foreach (var entry in Terminal.commands)
        {
            // Keys are compared ignoring case, so a key such as eps matches, and the first match
            // found is used.
            if (!string.Equals(entry.Key, "EPS", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            command = entry.Value;
            break;
        }

        if (command == null)
        {
            Log.Warn("The console command EPS was not found, so the name EPS could not be added.");
            return;
        }

        // Assigning by index replaces any entry already stored under EPS instead of throwing.
        Terminal.commands["EPS"] = command;
    }
}
