// Stand-in for the Unity engine (rect transforms, canvas, fonts, text measuring), written for this project's tests; it is not Unity's code.
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine;

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum HorizontalWrapMode { Wrap, Overflow }
public enum VerticalWrapMode { Truncate, Overflow }

public partial class RectTransform : Transform
{
    internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f);
    internal Vector2 m_anchoredPosition, m_sizeDelta = new Vector2(100f, 100f);

    public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
    public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
    public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
    public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
    public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }

    public Vector2 offsetMin
    {
        get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
        set
        {
            Vector2 change = value - offsetMin;
            m_sizeDelta -= change;
            m_anchoredPosition += Vector2.Scale(change, Vector2.one - m_pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
        set
        {
            Vector2 change = value - offsetMax;
            m_sizeDelta += change;
            m_anchoredPosition += Vector2.Scale(change, m_pivot);
        }
    }

    // A root screen-space canvas is the size of the screen; others follow their anchors.
    public Rect rect
    {
        get
        {
            Vector2 size;
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null && canvas.renderMode != RenderMode.WorldSpace && (m_parent == null || m_parent.GetComponentInParent<Canvas>(true) == null))
            {
                size = new Vector2(Screen.width, Screen.height);
            }
            else
            {
                Vector2 parentSize = m_parent is RectTransform p ? p.rect.size : Vector2.zero;
                size = Vector2.Scale(parentSize, m_anchorMax - m_anchorMin) + m_sizeDelta;
            }
            return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
        }
    }
}

[RequireComponent(typeof(RectTransform))]
public sealed partial class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
}

public sealed partial class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
}

public sealed partial class CanvasRenderer : Component { }

public sealed partial class Font : Object
{
    public Font() { }
    public Font(string name) { this.name = name; }
}

public partial struct TextGenerationSettings
{
    public Font font;
    public int fontSize;
    public bool richText;
    public float scaleFactor;
    public TextAnchor textAnchor;
    public HorizontalWrapMode horizontalOverflow;
    public VerticalWrapMode verticalOverflow;
    public Vector2 generationExtents;
    public bool generateOutOfBounds;
}

public sealed partial class TextGenerator
{
    private static readonly Regex RichTag = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

    // Width of the widest line: its visible characters (rich-text tags removed) times half the font size.
    public float GetPreferredWidth(string str, TextGenerationSettings settings)
    {
        string visible = settings.richText ? RichTag.Replace(str ?? "", "") : str ?? "";
        // Every visible character counts as half the font size here, whatever the font, glyph or
        // scale factor; Unity measures the real glyphs of the given font, so widths here will not
        // match the engine's.
        return visible.Split('\n').Max(line => line.Length) * settings.fontSize * 0.5f;
    }
}
