/*
 * Binds the mod's general options in one config section through ConfigBinding.Bind and keeps each
 * returned entry in a static field that the rest of the mod reads through its Value. Bind must run
 * once before any field is read, because every field stays null until then. Entries that pass
 * synchronizedSetting false are per-client options, Mode passes true, and entries that pass
 * nothing take ConfigBinding.Bind's default. Only UseReplacedPortalIcon reacts to a change at run
 * time: its handler asks the map to redraw its pins.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ExtendedPortalSystem
{
    internal static class GeneralSettings
    {
        /// <summary>
        /// Every entry below is filed under this section name, so renaming it moves all of them to
        /// a new section in the config file.
        /// </summary>
        internal const string Section = "0 - General";

        /// <summary>
        /// The null-forgiving initialisers only silence the compiler; reading Value before Bind has
        /// run throws a NullReferenceException.
        /// </summary>
        internal static ConfigEntry<TravelMode> Mode = null!;
        internal static ConfigEntry<bool> RemoveNameLengthLimit = null!;
        internal static ConfigEntry<float> CompanionSearchRadius = null!;
        internal static ConfigEntry<bool> UseReplacedPortalIcon = null!;
        internal static ConfigEntry<bool> UseRecolouredLoadingScreen = null!;
        internal static ConfigEntry<bool> UseNewLoadingBackgrounds = null!;
        internal static ConfigEntry<LogVerbosity> LogLevel = null!;
        internal static ConfigEntry<bool> PingMapDisabled = null!;
        internal static ConfigEntry<bool> DisplayPortalColour = null!;
        internal static ConfigEntry<bool> HidePortalDistance = null!;
        internal static ConfigEntry<Vector3> DefaultPortal = null!;
        internal static ConfigEntry<OnOff> HideMapPins = null!;

        internal static void Bind(ConfigFile config)
        {
            // ListMode.Active compares this value with TravelMode.XPortal, so the list window,
            // hover text and default destination only apply in that mode.
            Mode = ConfigBinding.Bind(config, Section, "Operating Mode", TravelMode.XPortal,
                "How the destination of a portal is chosen. " +
                "Vanilla: portals are paired by name, as in the original game. " +
                "XPortal: each portal has a destination of its own, picked from a list of all portals in a window. " +
                "TargetPortal: walk into a portal and click the destination portal on the map. " +
                "The rules of the portal you enter (items, keys) apply in every mode. Reload the world after changing it.",
                synchronizedSetting: true);

            RemoveNameLengthLimit = ConfigBinding.Bind(config, Section, "Remove Portal Name Length Limit", true,
                "Lifts the game's limit on how long a portal's name can be.");

            // The default is 15 metres.
            CompanionSearchRadius = ConfigBinding.Bind(config, Section, "Companion Search Radius", 15f,
                "Radius in metres around you in which tamed animals are taken through a portal " +
                "that has 'Teleport Tamed Animals' on.");

            UseReplacedPortalIcon = ConfigBinding.Bind(config, Section, "Use Replaced Portal Map Icon", true,
                "The map marker of a portal uses the game's hand-placed portal icon (the 'Icon4' pin). " +
                "true: if another mod replaces that icon with its own picture, portal markers use the replaced picture too. " +
                "false: portal markers always use the game's original icon. " +
                "Client-side setting, not synchronized with the server. Applies at the next map redraw.",
                synchronizedSetting: false);
            // The handler ignores its arguments and only sets the map's redraw flag;
            // PortalMarkers.AfterRedraw then runs after the next UpdatePins and picks the icon
            // through ChooseIcon, which reads this setting again.
            UseReplacedPortalIcon.SettingChanged += delegate (object? sender, EventArgs args) { PortalMarkers.RequestRedraw(); };

            UseRecolouredLoadingScreen = ConfigBinding.Bind(config, Section, "Use Recoloured Loading Screen", true,
                "The swirl on the loading screen that is shown while you travel through a portal. " +
                "true: it takes the colour of the portal you entered. " +
                "false: the game's original loading screen is used. " +
                "Client-side setting, not synchronized with the server. Applies to the next journey.",
                synchronizedSetting: false);

            UseNewLoadingBackgrounds = ConfigBinding.Bind(config, Section, "Use New Loading Backgrounds", true,
                "The loading screen that is shown while you travel through a portal. " +
                "true: pictures of the biomes (BG_<Biome>_<Index>.jpg built into the mod): a random picture of the biome " +
                "you leave on the whole screen, and, when the portal leads to another biome, a round picture of that biome " +
                "in the middle of the swirl. " +
                "false: the game's standard black background. " +
                "Client-side setting, not synchronized with the server. Applies to the next journey.",
                synchronizedSetting: false);

            // Warning is the default, so Info and Debug messages stay out of the log unless the
            // player raises the level.
            LogLevel = ConfigBinding.Bind(config, Section, "LogLevel", LogVerbosity.Warning,
                "How much the mod writes to the log. Error: errors only. Warning: also settings problems. " +
                "Info: also start-up messages. Debug: everything, including each use of a portal. " +
                "Client-side setting, not synchronized with the server.",
                synchronizedSetting: false);

            // No synchronizedSetting argument is passed here, so this entry and HidePortalDistance
            // take whatever default ConfigBinding.Bind uses.
            PingMapDisabled = ConfigBinding.Bind(config, Section, "PingMapDisabled", false,
                "[XPortal] Removes the 'Show on map' button from the portal window, for players who play without a map. " +
                "Enforced by the server.");

            DisplayPortalColour = ConfigBinding.Bind(config, Section, "DisplayPortalColour", true,
                "[XPortal] Puts a \">>\" tag in each portal's 'Portal Colour' in front of its name in the destination list. " +
                "Client-side setting, not synchronized with the server.",
                synchronizedSetting: false);

            HidePortalDistance = ConfigBinding.Bind(config, Section, "HidePortalDistance", false,
                "[XPortal] Leaves the distance out of the destination list. Enforced by the server.");

            // Vector3.zero is the "no default" value: ListMode.IsDefault and
            // ListMode.DefaultPortal both test for it first, so a portal standing exactly at the
            // world origin cannot be chosen as the default.
            DefaultPortal = ConfigBinding.Bind(config, Section, "DefaultPortal", Vector3.zero,
                "[XPortal] The portal that a newly built portal leads to straight away. " +
                "Set it with the 'Default portal' tick in the portal window; the value is that portal's position, " +
                "(0, 0, 0) means none. Client-side setting, not synchronized with the server.",
                synchronizedSetting: false);

            // The type is OnOff rather than bool, so the config file shows the words On and Off
            // for this entry.
            HideMapPins = ConfigBinding.Bind(config, Section, "Hide map pins", OnOff.On,
                "[TargetPortal] Hides all other map pins while you pick a destination, so only the portals are left. " +
                "Client-side setting, not synchronized with the server.",
                synchronizedSetting: false);
        }
    }
}
