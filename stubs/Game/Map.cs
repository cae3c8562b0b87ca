// Stand-in for the game (the map and its pins), written for this project's tests; it is not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform
{
    public struct PlatformUserID { }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_checked;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    // Stand-in: the world width the large map spans across the screen at zoom 1 (the game's
    // 2048 map pixels of 12 m).
    public const float WorldSize = 24576f;
    private static Minimap m_instance;
    public static Minimap instance => m_instance;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public bool[] m_visibleIconTypes = new bool[0];
    public List<PinData> m_pins = new List<PinData>();
    public float m_removeRadius = 128f;
    public float m_largeZoom = 0.1f;
    public byte[] m_savedMapData; // stand-in: what the last SaveMapData wrote
    private bool m_pinUpdateRequired;
    private MapMode m_mode = MapMode.None;
    private Vector3 m_mapOffset;
    private GameObject m_largeRoot;
    private RectTransform m_pinRootLarge;

    private void Awake()
    {
        m_instance = this;
        m_largeRoot = new GameObject("large", typeof(RectTransform));
        m_largeRoot.transform.SetParent(transform, false);
        m_largeRoot.SetActive(false);
        GameObject pins = new GameObject("pins", typeof(RectTransform));
        pins.transform.SetParent(m_largeRoot.transform, false);
        m_pinRootLarge = (RectTransform)pins.transform;
    }

    // Public here because the plugin names it with nameof (it builds against a publicized game).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
        SetMapMode(MapMode.Small);
    }

    private void Update()
    {
        if (!m_pinUpdateRequired) return;
        m_pinUpdateRequired = false;
        UpdatePins();
    }

    public static bool IsOpen() => m_instance != null && m_instance.m_mode == MapMode.Large;

    // Opening the large map centres it on the player; without a map nothing opens.
    public void SetMapMode(MapMode mode)
    {
        if (Game.m_noMap) mode = MapMode.None;
        if (mode == m_mode) return;
        if (mode == MapMode.Large) m_mapOffset = Vector3.zero;
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_pinUpdateRequired = true;
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        if (m_mode == MapMode.Large) m_mapOffset = point - PlayerPosition();
    }

    private static Vector3 PlayerPosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    private Vector3 MapCentre() => PlayerPosition() + m_mapOffset;
    private float MetresPerPixel() => m_largeZoom * WorldSize / Screen.width;

    // Stand-in mapping: the screen centre shows the map centre (player + offset), screen x runs
    // along world x and screen y along world z, at m_largeZoom * WorldSize / Screen.width metres
    // per pixel; the result lies on y = 0.
    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        Vector3 centre = MapCentre();
        float scale = MetresPerPixel();
        return new Vector3(centre.x + (mousePos.x - Screen.width / 2f) * scale, 0f, centre.z + (mousePos.y - Screen.height / 2f) * scale);
    }

    private Sprite GetSprite(PinType type)
    {
        if (type == PinType.None) return null;
        foreach (SpriteData data in m_icons) if (data.m_name == type) return data.m_icon;
        return null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default(PlatformUserID))
    {
        PinData pin = new PinData
        {
            m_type = type, m_name = name, m_pos = pos, m_icon = GetSprite(type),
            m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData pin = GetClosestPin(pos, radius);
        if (pin == null) return false;
        RemovePin(pin);
        return true;
    }

    private bool IsPinVisible(PinData pin) => (int)pin.m_type >= 0 && (int)pin.m_type < m_visibleIconTypes.Length && m_visibleIconTypes[(int)pin.m_type];

    // The closest shown pin on the ground plane within radius.
    private PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData best = null;
        float bestDistance = radius;
        foreach (PinData pin in m_pins)
        {
            float distance = new Vector2(pin.m_pos.x - pos.x, pin.m_pos.z - pos.z).magnitude;
            if (IsPinVisible(pin) && distance <= bestDistance) { best = pin; bestDistance = distance; }
        }
        return best;
    }

    private float ClickRadius() => m_removeRadius * m_largeZoom * 2f;

    // Map input, called where the map's UI would call it; the pointer is Input.mousePosition.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), ClickRadius());
        if (pin == null) return;
        pin.m_checked = !pin.m_checked;
        m_pinUpdateRequired = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick() => AddPin(ScreenToWorldPoint(Input.mousePosition), PinType.Icon0, "", true, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapMiddleClick()
    {
        if (Chat.instance != null) Chat.instance.SendPing(ScreenToWorldPoint(Input.mousePosition));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePinUnderPointer() => RemovePin(ScreenToWorldPoint(Input.mousePosition), ClickRadius());

    // Redraw: a shown pin gets its marker (RectTransform + Image with its sprite), a hidden one loses it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        Vector3 centre = MapCentre();
        float scale = MetresPerPixel();
        foreach (PinData pin in m_pins)
        {
            if (!IsPinVisible(pin))
            {
                DestroyPinMarker(pin);
                continue;
            }
            if (pin.m_uiElement == null)
            {
                GameObject marker = new GameObject("pin", typeof(RectTransform), typeof(Image));
                marker.transform.SetParent(m_pinRootLarge, false);
                pin.m_uiElement = (RectTransform)marker.transform;
                pin.m_iconElement = marker.GetComponent<Image>();
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = pin.m_checked ? new Color(0.7f, 0.7f, 0.7f, 0.8f) : Color.white;
            pin.m_uiElement.anchoredPosition = new Vector2((pin.m_pos.x - centre.x) / scale, (pin.m_pos.z - centre.z) / scale);
        }
    }

    private static void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
    }

    // Map data: a ZPackage of the saved pins: count, then per pin name, position, (int) type, checked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetMapData()
    {
        List<PinData> saved = m_pins.FindAll(pin => pin.m_save);
        ZPackage package = new ZPackage();
        package.Write(saved.Count);
        foreach (PinData pin in saved)
        {
            package.Write(pin.m_name ?? "");
            package.Write(pin.m_pos);
            package.Write((int)pin.m_type);
            package.Write(pin.m_checked);
        }
        return package.GetArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveMapData() => m_savedMapData = GetMapData();
}
