/*
 * Holds one portal type's bound BepInEx entries, read through their Value each time, so a changed
 * setting such as Teleport Carts counts from the next journey.
 */
using BepInEx.Configuration;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// The bound config entries of one portal type, filled by PortalManager.Initialize.
    /// </summary>
    internal sealed class PortalConfig
    {
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> AllowEverything;
        /// <summary>
        /// Comma-separated item names; PortalDefinition.AllowedSet builds a new set from it on
        /// every read.
        /// </summary>
        public ConfigEntry<string> AllowedItems;
        public ConfigEntry<bool> RequireGlobalKeys;
        public ConfigEntry<string> RequiredGlobalKeys;
        public ConfigEntry<string> Workbench;
        public ConfigEntry<string> BuildingCost;
        public ConfigEntry<bool> TeleportTamedAnimals;
        public ConfigEntry<bool> TeleportCarts;
        public ConfigEntry<string> Colour;
    }
}
