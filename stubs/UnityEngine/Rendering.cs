// Stand-in for the Unity engine (textures, sprites, materials, renderers, lights, cameras), written for this project's tests; it is not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Textures keep their pixels in plain arrays, and Graphics.Blit, Camera.Render and
/// Texture2D.ReadPixels copy between those arrays directly. A test can therefore render into a
/// RenderTexture, make it active and read it back into a Texture2D without a GPU. Materials are
/// name-to-value tables with no shader behind them, and the camera only paints flat-coloured boxes,
/// so rendered images match Unity's only in coarse layout and colour.
/// </summary>
public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
public enum RenderTextureReadWrite { Default, Linear, sRGB }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum SpritePackingRotation { None = 0, FlipHorizontal = 1, FlipVertical = 2, Rotate180 = 3, Any = 15 }
public enum LightType { Spot, Directional, Point, Area }
public enum LightShadows { None, Hard, Soft }
public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Color = 2, Depth = 3, Nothing = 4 }

// Pixels are kept row by row, row 0 at the bottom.
public partial class Texture : Object
{
    internal int m_width, m_height;
    internal Color32[] m_pixels = new Color32[0];
    internal bool m_mipChain;

    public virtual int width => m_width;
    public virtual int height => m_height;
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
    public int mipmapCount => m_mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(m_width, m_height)), 2)) : 1;

    internal void Allocate(int w, int h)
    {
        m_width = w;
        m_height = h;
        m_pixels = new Color32[w * h];
    }
}

public sealed partial class Texture2D : Texture
{
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

    /// <summary>
    /// linear is ignored and no colour-space flag is kept; in Unity it decides whether the texture
    /// data is treated as linear or sRGB.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        format = textureFormat;
        m_mipChain = mipChain;
        Allocate(width, height);
        isReadable = true;
    }

    public TextureFormat format { get; private set; }
    public bool isReadable { get; private set; }

    private void CheckReadable()
    {
        if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
    }

    public Color32[] GetPixels32() { CheckReadable(); return (Color32[])m_pixels.Clone(); }

    public void SetPixels32(Color32[] colors)
    {
        CheckReadable();
        if (colors == null || colors.Length != m_pixels.Length) throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
        Array.Copy(colors, m_pixels, colors.Length);
    }

    /// <summary>
    /// Coordinates outside the texture are always clamped to the nearest edge pixel here, whatever
    /// wrapMode is set; Unity clamps or repeats them according to the texture's wrap mode.
    /// </summary>
    public Color GetPixel(int x, int y)
    {
        CheckReadable();
        return m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
    }

    /// <summary>
    /// Only makeNoLongerReadable has an effect, because pixel writes already change the array that
    /// every read uses. updateMipmaps builds nothing, whereas Unity's Apply uploads the pixels to
    /// the GPU and can rebuild the mip chain.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        if (makeNoLongerReadable) isReadable = false;
    }

    // Reads a rectangle of the active render texture into this texture at (destX, destY).
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
    {
        RenderTexture from = RenderTexture.active;
        if (from == null) throw new UnityException("ReadPixels: no active render texture (the screen is not kept by the stand-in).");
        CheckReadable();
        int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int fx = x0 + x, fy = y0 + y, tx = destX + x, ty = destY + y;
                if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height || tx < 0 || ty < 0 || tx >= m_width || ty >= m_height) continue;
                m_pixels[ty * m_width + tx] = from.m_pixels[fy * from.width + fx];
            }
        }
    }

    public bool Reinitialize(int width, int height)
    {
        Allocate(width, height);
        isReadable = true;
        return true;
    }

    public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
    {
        this.format = format;
        m_mipChain = hasMipMap;
        return Reinitialize(width, height);
    }
}

public partial class RenderTexture : Texture
{
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
    {
        Allocate(width, height);
        this.depth = depth;
        this.format = format;
    }

    public int depth { get; set; }
    public RenderTextureFormat format { get; set; }
    public int antiAliasing { get; set; } = 1;
    public static RenderTexture active { get; set; }

    /// <summary>
    /// readWrite is ignored, so every temporary is made the same way; in Unity it chooses whether
    /// the texture is read and written as linear or sRGB.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
        RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1) =>
        new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing };

    // Temporaries are not pooled by the stand-in.
    public static void ReleaseTemporary(RenderTexture temp) { }
}

public static partial class Graphics
{
    public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

    // Each destination pixel samples the source (nearest) at uv * scale + offset.
    public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
    {
        if (dest == null || source == null) return;
        int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
        if (sw == 0 || sh == 0) return;
        for (int y = 0; y < dh; y++)
        {
            int sy = Mathf.Clamp(Mathf.FloorToInt(((y + 0.5f) / dh * scale.y + offset.y) * sh), 0, sh - 1);
            for (int x = 0; x < dw; x++)
            {
                int sx = Mathf.Clamp(Mathf.FloorToInt(((x + 0.5f) / dw * scale.x + offset.x) * sw), 0, sw - 1);
                dest.m_pixels[y * dw + x] = source.m_pixels[sy * sw + sx];
            }
        }
    }
}

public sealed partial class Sprite : Object
{
    private Sprite() { }

    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect => rect;
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public bool packed => false;
    public SpritePackingRotation packingRotation => SpritePackingRotation.None;

    // pivot is given relative to the rect (0..1) and kept in pixels, as Unity does.
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
    {
        texture = texture,
        rect = rect,
        pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
        pixelsPerUnit = pixelsPerUnit
    };
}

public sealed partial class Shader : Object
{
    private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();

    /// <summary>
    /// Any name yields a shader, the same object each time for the same name, and never null;
    /// Unity's Shader.Find returns null for a shader it cannot find.
    /// </summary>
    public static Shader Find(string name)
    {
        if (!s_found.TryGetValue(name, out Shader shader)) s_found[name] = shader = new Shader { name = name };
        return shader;
    }
}

// A material is a bag of named properties: a property exists once it has been set.
public partial class Material : Object
{
    private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
    private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
    private readonly HashSet<string> m_keywords = new HashSet<string>();

    public Material(Shader shader) { this.shader = shader; }

    public Material(Material source)
    {
        name = source.name;
        shader = source.shader;
        m_colors = new Dictionary<string, Color>(source.m_colors);
        m_textures = new Dictionary<string, Texture>(source.m_textures);
        m_keywords = new HashSet<string>(source.m_keywords);
    }

    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

    public bool HasProperty(string name) => m_colors.ContainsKey(name) || m_textures.ContainsKey(name);
    public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : default;
    public void SetColor(string name, Color value) => m_colors[name] = value;
    public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture t) ? t : null;
    public void SetTexture(string name, Texture value) => m_textures[name] = value;
    public string[] GetTexturePropertyNames() => m_textures.Keys.ToArray();
    public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
}

public partial class Renderer : Component
{
    internal Material[] m_materials = new Material[0];
    [NonSerialized] private Material m_instance;

    public bool enabled { get; set; } = true;

    public Material sharedMaterial
    {
        get => m_materials.Length > 0 ? m_materials[0] : null;
        set
        {
            if (m_materials.Length == 0) m_materials = new Material[1];
            m_materials[0] = value;
        }
    }

    public Material[] sharedMaterials
    {
        get => (Material[])m_materials.Clone();
        set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
    }

    // The renderer's own copy of its first material, made on first use.
    public Material material
    {
        get
        {
            Material shared = sharedMaterial;
            if (shared == null) return null;
            if (!ReferenceEquals(shared, m_instance))
            {
                m_instance = new Material(shared) { name = shared.name + " (Instance)" };
                m_materials[0] = m_instance;
            }
            return m_instance;
        }
        set => sharedMaterial = value;
    }

    // The world box around a unit cube placed by the transform.
    public Bounds bounds
    {
        get
        {
            Transform t = transform;
            Bounds b = new Bounds(t.TransformPoint(new Vector3(-0.5f, -0.5f, -0.5f)), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? 0.5f : -0.5f, (i & 2) != 0 ? 0.5f : -0.5f, (i & 4) != 0 ? 0.5f : -0.5f)));
            }
            return b;
        }
    }
}

public partial class MeshRenderer : Renderer { }

public partial class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
    public int cullingMask { get; set; } = -1;
}

public partial class LODGroup : Component
{
    internal int m_forcedLod = -1;
    public void ForceLOD(int index) => m_forcedLod = index;
}

public partial class AudioSource : Behaviour { }

public partial class Camera : Behaviour
{
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
    public RenderTexture targetTexture { get; set; }
    public bool allowHDR { get; set; } = true;
    public bool allowMSAA { get; set; } = true;

    // Plain orthographic renderer: clears to the background colour, then paints the screen rectangle
    // of each visible mesh renderer's bounds in its material colour, far ones first.
    public void Render()
    {
        // The orthographic flag is never read, so a perspective camera draws as an orthographic
        // one. Skybox clears to backgroundColor where Unity would draw the sky, while Depth and
        // Nothing leave the previous pixels in place. Lights, HDR and MSAA settings have no
        // effect, and each object appears as the screen box of its renderer's bounds rather than
        // its mesh.
        RenderTexture target = targetTexture;
        if (target == null) return;
        int w = target.width, h = target.height;
        if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)
        {
            Array.Fill(target.m_pixels, (Color32)backgroundColor);
        }
        Quaternion toCamera = Quaternion.Inverse(transform.rotation);
        Vector3 eye = transform.position;
        float halfHeight = orthographicSize, halfWidth = halfHeight * w / h;
        var draws = new List<(float depth, float x0, float y0, float x1, float y1, Color32 colour)>();
        foreach (GameObject go in StandInEngine.s_objects)
        {
            if (!go.activeInHierarchy || (cullingMask & (1 << go.layer)) == 0) continue;
            foreach (MeshRenderer r in go.GetComponents<MeshRenderer>())
            {
                if (!r.enabled || r.sharedMaterial == null) continue;
                Bounds b = r.bounds;
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue, zMin = float.MaxValue, zMax = float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) != 0 ? 1f : -1f, (i & 2) != 0 ? 1f : -1f, (i & 4) != 0 ? 1f : -1f));
                    Vector3 v = toCamera * (corner - eye);
                    zMin = Mathf.Min(zMin, v.z);
                    zMax = Mathf.Max(zMax, v.z);
                    x0 = Mathf.Min(x0, v.x / halfWidth); x1 = Mathf.Max(x1, v.x / halfWidth);
                    y0 = Mathf.Min(y0, v.y / halfHeight); y1 = Mathf.Max(y1, v.y / halfHeight);
                }
                if (zMax < nearClipPlane || zMin > farClipPlane) continue;
                Color colour = r.sharedMaterial.color;
                colour.a = 1f;
                draws.Add(((toCamera * (b.center - eye)).z, x0, y0, x1, y1, colour));
            }
        }
        foreach (var d in draws.OrderByDescending(d => d.depth))
        {
            int px0 = Mathf.Max(0, Mathf.CeilToInt((d.x0 * 0.5f + 0.5f) * w - 0.5f)), px1 = Mathf.Min(w - 1, Mathf.FloorToInt((d.x1 * 0.5f + 0.5f) * w - 0.5f));
            int py0 = Mathf.Max(0, Mathf.CeilToInt((d.y0 * 0.5f + 0.5f) * h - 0.5f)), py1 = Mathf.Min(h - 1, Mathf.FloorToInt((d.y1 * 0.5f + 0.5f) * h - 0.5f));
            for (int y = py0; y <= py1; y++) for (int x = px0; x <= px1; x++) target.m_pixels[y * w + x] = d.colour;
        }
    }
}
