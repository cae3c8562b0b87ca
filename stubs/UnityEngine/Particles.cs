// Stand-in for the Unity engine (particle systems and gradients), written for this project's tests; it is not Unity's code.
using System;

namespace UnityEngine;

/// <summary>
/// The particle system only keeps settings in its own fields, which the module structs read and
/// write directly, so a change through any module copy is seen by every other copy. Simulate only
/// moves the clock, of the system and of each particle system below it, and creates or moves no
/// particles, unlike Unity, where it runs the simulation.
/// </summary>
public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
public enum ParticleSystemCustomData { Custom1, Custom2 }
public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
public enum GradientMode { Blend, Fixed, PerceptualBlend }

public partial struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

public partial struct GradientAlphaKey
{
    public float alpha;
    public float time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

public partial class Gradient
{
    private GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
    private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

    public GradientMode mode { get; set; }
    public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colorKeys.Clone(); set => m_colorKeys = (GradientColorKey[])value.Clone(); }
    public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphaKeys.Clone(); set => m_alphaKeys = (GradientAlphaKey[])value.Clone(); }

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = colorKeys;
        this.alphaKeys = alphaKeys;
    }
}

public sealed partial class ParticleSystemRenderer : Renderer
{
    public Material trailMaterial { get; set; }
}

// The modules are views: setting a property on a copy of a module writes to its system.
public sealed partial class ParticleSystem : Component
{
    internal MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
    internal bool m_colorOverLifetimeEnabled;
    internal MinMaxGradient m_colorOverLifetime = new MinMaxGradient(new Gradient());
    internal bool m_customDataEnabled;
    internal ParticleSystemCustomDataMode[] m_customModes = new ParticleSystemCustomDataMode[2];
    internal MinMaxGradient[] m_customColors = { new MinMaxGradient(Color.white), new MinMaxGradient(Color.white) };

    public float time { get; set; }
    public MainModule main => new MainModule(this);
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
    public CustomDataModule customData => new CustomDataModule(this);

    // Advances the system's clock by t seconds (from zero when restart).
    public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
    {
        // Only time changes: no particles are emitted, aged or coloured, so a test can check
        // timing but never particle counts or colours after Simulate.
        time = (restart ? 0f : time) + t;
        if (!withChildren) return;
        foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
        {
            if (!ReferenceEquals(child, this)) child.Simulate(t, false, restart, fixedTimeStep);
        }
    }

    public partial struct MainModule
    {
        private readonly ParticleSystem m_system;
        internal MainModule(ParticleSystem system) { m_system = system; }
        public MinMaxGradient startColor { get => m_system.m_startColor; set => m_system.m_startColor = value; }
    }

    public partial struct ColorOverLifetimeModule
    {
        private readonly ParticleSystem m_system;
        internal ColorOverLifetimeModule(ParticleSystem system) { m_system = system; }
        public bool enabled { get => m_system.m_colorOverLifetimeEnabled; set => m_system.m_colorOverLifetimeEnabled = value; }
        public MinMaxGradient color { get => m_system.m_colorOverLifetime; set => m_system.m_colorOverLifetime = value; }
    }

    public partial struct CustomDataModule
    {
        private readonly ParticleSystem m_system;
        internal CustomDataModule(ParticleSystem system) { m_system = system; }
        public bool enabled { get => m_system.m_customDataEnabled; set => m_system.m_customDataEnabled = value; }
        public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => m_system.m_customModes[(int)stream];
        public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => m_system.m_customModes[(int)stream] = mode;
        public MinMaxGradient GetColor(ParticleSystemCustomData stream) => m_system.m_customColors[(int)stream];
        public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => m_system.m_customColors[(int)stream] = gradient;
    }

    public partial struct MinMaxGradient
    {
        public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
        public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
        public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
        public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

        public ParticleSystemGradientMode mode { get; set; }
        public Color colorMin { get; set; }
        public Color colorMax { get; set; }
        public Gradient gradientMin { get; set; }
        public Gradient gradientMax { get; set; }
        public Color color { get => colorMax; set => colorMax = value; }
        public Gradient gradient { get => gradientMax; set => gradientMax = value; }

        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }
}
