// Stand-in for Jotunn (configs, network attribute, configuration manager attributes), written for this project's tests; it is not Jotunn's code.
using System;
using BepInEx.Configuration;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool AllowedInDungeons { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; set; }
        public VersionStrictness EnforceSameVersion { get; set; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

// Read by configuration manager windows from ConfigDescription.Tags.
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public bool? IsAdvanced;
    public int? Order;
    public Action<ConfigEntryBase> CustomDrawer;
}
