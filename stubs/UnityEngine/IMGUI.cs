// Stand-in for the Unity engine (immediate-mode GUI: GUI, GUILayout, Event), written for this project's tests; it is not Unity's code.
using System.Collections.Generic;

namespace UnityEngine;

public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

public partial class Event
{
    public EventType type { get; set; }
    public KeyCode keyCode { get; set; }

    // The scripted key press (GUIStandIn.PressKey) until ClearEvent; otherwise a repaint.
    public static Event current => GUIStandIn.s_keyEvent ?? new Event { type = EventType.Repaint };
    public void Use() => type = EventType.Used;
}

public sealed partial class GUILayoutOption
{
    internal readonly string m_kind;
    internal readonly object m_value;
    internal GUILayoutOption(string kind, object value) { m_kind = kind; m_value = value; }
}

public partial class GUIStyle
{
    public GUIStyle() { }
    public string name { get; set; } = "";
}

public sealed partial class GUISkin : Object
{
    public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
}

public static partial class GUI
{
    private static GUISkin s_skin;
    public static Color color { get; set; } = Color.white;
    public static GUISkin skin { get => s_skin ??= new GUISkin(); set => s_skin = value; }
    public static void SetNextControlName(string name) => GUIStandIn.s_nextName = name;
    public static string GetNameOfFocusedControl() => GUIStandIn.s_focus ?? "";
}

// Controls answer what GUIStandIn scripted; layout itself is not computed.
public static partial class GUILayout
{
    public static bool Button(string text, params GUILayoutOption[] options) =>
        GUIStandIn.Take(GUIStandIn.s_buttonClicks, GUIStandIn.s_buttonsSeen, text);

    public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
        GUIStandIn.Take(GUIStandIn.s_toggleClicks, GUIStandIn.s_togglesSeen, text) ? !value : value;

    /// <summary>
    /// Unity returns the text as the user edits it; this stub returns the text that GUIStandIn.Type
    /// set, and only for the control named just before by GUI.SetNextControlName. That text is used
    /// up on the first call, and any other call gives back the text passed in unchanged.
    /// </summary>
    public static string TextField(string text, params GUILayoutOption[] options)
    {
        string name = GUIStandIn.s_nextName;
        GUIStandIn.s_nextName = null;
        return name != null && GUIStandIn.s_typed.Remove(name, out string typed) ? typed : text;
    }

    public static void Label(string text, params GUILayoutOption[] options) => GUIStandIn.Drawn(text);
    public static void BeginVertical(params GUILayoutOption[] options) { }
    public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
    public static void EndVertical() { }
    public static void BeginHorizontal(params GUILayoutOption[] options) { }
    public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
    public static void EndHorizontal() { }
    public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
    public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
    public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
}

// Stand-in only: a test acts as the user of an IMGUI window.
public static partial class GUIStandIn
{
    internal static readonly List<(string, int)> s_buttonClicks = new List<(string, int)>(), s_toggleClicks = new List<(string, int)>();
    internal static readonly Dictionary<string, int> s_buttonsSeen = new Dictionary<string, int>(), s_togglesSeen = new Dictionary<string, int>();
    internal static readonly Dictionary<string, string> s_typed = new Dictionary<string, string>();
    internal static string s_focus, s_nextName;
    internal static Event s_keyEvent;

    // Every Button, Label and Toggle text drawn since BeginDraw.
    public static List<string> Labels { get; } = new List<string>();

    public static void ClickButton(string label, int occurrence = 0) => s_buttonClicks.Add((label, occurrence));
    public static void ClickToggle(string label, int occurrence = 0) => s_toggleClicks.Add((label, occurrence));
    public static void Type(string controlName, string text) => s_typed[controlName] = text;
    public static void Focus(string controlName) => s_focus = controlName;
    public static void PressKey(KeyCode key) => s_keyEvent = new Event { type = EventType.KeyDown, keyCode = key };
    public static void ClearEvent() => s_keyEvent = null;

    public static void BeginDraw()
    {
        s_buttonsSeen.Clear();
        s_togglesSeen.Clear();
        Labels.Clear();
        s_nextName = null;
    }

    internal static void Drawn(string text)
    {
        s_nextName = null;
        Labels.Add(text ?? "");
    }

    // Counts this control among those with its text; true once when that occurrence was clicked.
    internal static bool Take(List<(string, int)> clicks, Dictionary<string, int> seen, string text)
    {
        Drawn(text);
        text ??= "";
        seen.TryGetValue(text, out int occurrence);
        seen[text] = occurrence + 1;
        return clicks.Remove((text, occurrence));
    }
}
