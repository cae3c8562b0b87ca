using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// How each finished portal looks and what it is made of, plus the fixed
    /// values used for its icon, snap points and loading screen.
    /// </summary>
    internal static class PortalVisualSettings
    {
        /// <summary>Side of the UI icon's square image.</summary>
        internal const int IconSize = 64;

        internal const float IconPadding = 1.25f;

        internal const float IconEffectSeconds = 2f;

        /// <summary>
        /// One portal: the material the finished portal is made of, how much
        /// health it gains, and the colours of its effects.
        /// </summary>
        internal sealed class Look
        {
            internal readonly string PrefabName;

            /// <summary>The WearNTear.MaterialType the clone is turned into.</summary>
            internal WearNTear.MaterialType Material { get; set; }

            /// <summary>Added to the clone's health.</summary>
            internal float HealthBonus { get; set; }

            /// <summary>The general hue of the portal's effects; empty keeps the vanilla colours.</summary>
            internal string Colour { get; set; }

            /// <summary>The main particle system; empty follows <see cref="Colour"/>.</summary>
            internal string ParticleSystemColour { get; set; }

            /// <summary>The Black Suck pieces; empty keeps the vanilla colour.</summary>
            internal string BlackSuckColour { get; set; }

            /// <summary>The blue flames; empty follows <see cref="Colour"/>.</summary>
            internal string BlueFlamesColour { get; set; }

            /// <summary>The suck particles; empty follows <see cref="Colour"/>.</summary>
            internal string SuckParticlesColour { get; set; }

            /// <summary>The effect lights; empty follows <see cref="Colour"/>.</summary>
            internal string LightColour { get; set; }

            /// <summary>The frame glow, TeleportWorld's target-found colour; empty follows <see cref="Colour"/>.</summary>
            internal string FrameGlowColour { get; set; }

            internal string LoadingScreenColour { get; set; }

            internal Look(string prefabName)
            {
                PrefabName = prefabName;
            }

            /// <summary>True if the portal has at least one effect colour of its own.</summary>
            internal bool HasAnyColour
            {
                get
                {
                    // Whitespace-only strings count as unset, as in TryColour. A malformed but
                    // non-empty value still counts here, although TryColour later ignores it.
                    // portal_flametal sets no colour, so only a PNG gives it a look of its own.
                    return !string.IsNullOrWhiteSpace(Colour) || !string.IsNullOrWhiteSpace(ParticleSystemColour) ||
                           !string.IsNullOrWhiteSpace(BlackSuckColour) || !string.IsNullOrWhiteSpace(BlueFlamesColour) ||
                           !string.IsNullOrWhiteSpace(SuckParticlesColour) || !string.IsNullOrWhiteSpace(LightColour) ||
                           !string.IsNullOrWhiteSpace(FrameGlowColour);
                }
            }
        }

        /// <summary>
        /// A linear, case-insensitive search over Portals. If names are duplicated, only the first
        /// entry is ever used. Returns null when there is no entry, which Apply treats as leaving
        /// the prefab as it is.
        /// </summary>
        internal static Look Find(string prefabName)
        {
            foreach (Look look in Portals)
            {
                if (string.Equals(look.PrefabName, prefabName, StringComparison.OrdinalIgnoreCase))
                {
                    return look;
                }
            }

            return null;
        }

        /// <summary>The finished portals, by prefab name.</summary>
        internal static readonly Look[] Portals = new[]
        {
            new Look("portal_wood")             { Material = WearNTear.MaterialType.Wood,       HealthBonus = 0f, Colour = "#F0DC82" },
            new Look("portal_corewood")         { Material = WearNTear.MaterialType.Wood,       HealthBonus = 100f, Colour = "#993300" },
            new Look("portal_ancient")          { Material = WearNTear.MaterialType.Wood,       HealthBonus = 200f, Colour = "#008000" },
            new Look("portal_obsidian")         { Material = WearNTear.MaterialType.Stone,      HealthBonus = 300f, Colour = "#007DFF" },
            new Look("portal_blackmetal")       { Material = WearNTear.MaterialType.Iron,       HealthBonus = 400f, Colour = "#A4C639" },
            new Look("portal_blackmarble")      { Material = WearNTear.MaterialType.Marble,     HealthBonus = 500f, Colour = "#B500B5" },
            new Look("portal_flametal")         { Material = WearNTear.MaterialType.Iron,       HealthBonus = 600f },
            new Look("portal_bloodgold")        { Material = WearNTear.MaterialType.Marble,     HealthBonus = 800f, Colour = "#52DAEE",
                ParticleSystemColour = "#FFBB00", SuckParticlesColour = "#FFBB00", FrameGlowColour = "#FFBB00" }
        };

        internal static readonly float LoadingScreenHueSpread = 0.5f;

        internal static readonly float LoadingSwirlOuterAlpha = 0.5f;
        internal static readonly float LoadingSwirlInnerAlpha = 0.15f;

        internal static readonly float LoadingDestinationSize = 0.42f;
        internal static readonly float LoadingDestinationSoftEdge = 0.3f;
        internal static readonly float LoadingDestinationAlpha = 0.9f;

        internal static readonly bool LoadingBackgroundFill = true;

        /// <summary>
        /// Snap points added to a finished portal, positioned relative to its root.
        /// </summary>
        internal static readonly SnapPointDefinition[] SnapPoints = new[]
        {
            new SnapPointDefinition("$EPS_snap_center", new Vector3(0.033f, 0f, 0.148f)),
            new SnapPointDefinition("$EPS_snap_front", new Vector3(0.033f, 0f, 0.737f)),
            new SnapPointDefinition("$EPS_snap_back", new Vector3(0.033f, 0f, -0.426f))
        };

        /// <summary>
        /// ObjectName is both the child's name and the key AddSnapPoints uses to skip existing
        /// points, so names must be unique per portal. Position is local to the portal root.
        /// </summary>
        internal sealed class SnapPointDefinition
        {
            internal readonly string ObjectName;
            internal readonly Vector3 Position;

            internal SnapPointDefinition(string objectName, Vector3 position)
            {
                ObjectName = objectName;
                Position = position;
            }
        }

        /// <summary>
        /// Whether the effect materials' textures are hue-shifted as well as tinted.
        /// </summary>
        internal static readonly bool RecolourEffectTextures = false;

        internal static readonly Quaternion IconRotation = Quaternion.Euler(10f, 0f, 0f);
    }
}
