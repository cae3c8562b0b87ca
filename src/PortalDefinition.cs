using System.Collections.Generic;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// One portal type the mod manages: its prefab, its config section and the defaults of its
    /// settings. Cfg holds the bound entries once PortalManager.Initialize has run.
    /// </summary>
    internal sealed class PortalDefinition
    {
        public string PrefabName;
        public string Section;
        public string NameToken;
        public bool IsVanilla;

        public bool Enabled = true;
        public bool AllowEverything;
        public string AllowedItems = "";
        public bool RequireGlobalKeys;
        public string RequiredGlobalKeys = "";
        public string Workbench = "";
        public string BuildingCost = "";
        public bool TeleportTamedAnimals;
        public bool TeleportCarts;
        public string Color = "#FFFFFF";

        public PortalConfig Cfg;

        /// <summary>The item names of the current Allowed Items value.</summary>
        public HashSet<string> AllowedSet => new HashSet<string>(ListUtil.Split(Cfg.AllowedItems.Value));
    }
}
