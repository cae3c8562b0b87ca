using System.Collections.Generic;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// The portal types in config order: the vanilla wood portal first, then the new ones.
    /// </summary>
    internal static class PortalDefaults
    {
        private const string Ores = "CopperOre,Copper,TinOre,Tin,Bronze";

        internal static List<PortalDefinition> Create()
        {
            return new List<PortalDefinition>
            {
                new PortalDefinition
                {
                    PrefabName = "portal_wood", Section = "Wood Portal", NameToken = "$piece_portal", IsVanilla = true,
                    Workbench = "piece_workbench",
                    BuildingCost = "FineWood,20,true|GreydwarfEye,10,true|SurtlingCore,2,true",
                    Color = "#F0DC82"
                },
                Custom("portal_corewood", "Corewood Portal", "piece_workbench",
                    "RoundLog,20,true|GreydwarfEye,10,true|SurtlingCore,2,true", false, Ores, "defeated_gdking", "#993300"),
                Custom("portal_ancient", "Ancient Portal", "forge",
                    "ElderBark,20,true|GreydwarfEye,10,true|SurtlingCore,4,true", false, Ores + ",IronScrap,Iron",
                    "defeated_bonemass", "#008000"),
                Custom("portal_obsidian", "Obsidian Portal", "forge",
                    "Obsidian,20,true|GreydwarfEye,10,true|SurtlingCore,4,true", false,
                    Ores + ",IronScrap,Iron,SilverOre,Silver", "defeated_dragon", "#007DFF"),
                Custom("portal_blackmetal", "Black Metal Portal", "forge",
                    "BlackMetal,10,true|GreydwarfEye,10,true|SurtlingCore,4,true", false,
                    Ores + ",IronScrap,Iron,SilverOre,Silver,BlackMetalScrap,BlackMetal", "defeated_goblinking", "#A4C639"),
                Custom("portal_blackmarble", "Black Marble Portal", "blackforge",
                    "BlackMarble,20,true|BlackCore,2,true", true, "", "defeated_queen", "#B500B5"),
                Custom("portal_flametal", "Flametal Portal", "blackforge",
                    "FlametalNew,10,true|BlackCore,2,true", true, "", "defeated_fader", "#FF6A00"),
                Custom("portal_bloodgold", "Bloodgold Portal", "blackforge",
                    "FlametalNew,10,true|BlackMarble,10,true|BlackCore,4,true", true, "", "defeated_fader", "#52DAEE")
            };
        }

        private static PortalDefinition Custom(string prefab, string section, string workbench, string cost,
            bool allowEverything, string allowedItems, string keys, string colour)
        {
            return new PortalDefinition
            {
                PrefabName = prefab, Section = section, NameToken = "$EPS_" + prefab,
                Workbench = workbench, BuildingCost = cost, AllowEverything = allowEverything,
                AllowedItems = allowedItems, RequireGlobalKeys = true, RequiredGlobalKeys = keys, Color = colour
            };
        }
    }
}
