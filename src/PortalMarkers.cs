using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Shows every portal as its own marker on the map, in the colour of its portal.
    /// </summary>
    internal static class PortalMarkers
    {
        /// <summary>
        /// Markers and MarkerAt are kept in step: every pin in one has its key in the other, and
        /// Add and Remove change both together.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, PortalRecord> Markers = new Dictionary<Minimap.PinData, PortalRecord>();
        private static readonly Dictionary<string, Minimap.PinData> MarkerAt = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// This can be null, so ChooseIcon checks it before the call.
        /// </summary>
        private static readonly MethodInfo GetSpriteMethod = AccessTools.Method(typeof(Minimap), "GetSprite", new[] { typeof(Minimap.PinType) });
        /// <summary>
        /// This is the position of this mod's row in Minimap.m_icons. It stays -1 until the map has
        /// been built.
        /// </summary>
        private static int _ownIndex = -1;
        /// <summary>
        /// This can be null, so RequestRedraw checks it before setting the flag.
        /// </summary>
        private static readonly FieldInfo RedrawFlag = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");
        /// <summary>
        /// Sync does nothing until OnMapCreated has added the pin types.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// This is true only while Remove calls RemovePin, so MarkersRemovalPatch lets that call
        /// through.
        /// </summary>
        private static bool _removingOurs;

        /// <summary>
        /// The map's original hand-placed portal icon, captured before any other mod can replace it.
        /// Used when the replaced-icon setting is off.
        /// </summary>
        private static Sprite? _originalIcon;

        /// <summary>
        /// Per-marker scaling to match a replacing icon's size, restored when the icon changes back.
        /// </summary>
        private sealed class ScaleState
        {
            public RectTransform Element = null!;
            public Vector3 Original;
        }

        private static readonly Dictionary<Minimap.PinData, ScaleState> Scales = new Dictionary<Minimap.PinData, ScaleState>();

        /// <summary>
        /// AutoMapPins' map-override lookup, found by name rather than by reference so this mod does
        /// not have to depend on that plugin being present. Null when it is absent.
        /// </summary>
        private static MethodInfo? _replacementLookup;
        /// <summary>
        /// The search runs once. If it finds nothing, or the lookup later throws, the lookup stays
        /// off for the rest of the session.
        /// </summary>
        private static bool _replacementLookupSearched;

        /// <summary>The pin type added for the markers.</summary>
        internal static int PinType { get; private set; }

        /// <summary>A pin type that is never shown on the map.</summary>
        internal static int HiddenPinType { get; private set; }

        internal static IEnumerable<Minimap.PinData> All => Markers.Keys;
        internal static bool IsMarker(Minimap.PinData? pin) => pin != null && Markers.ContainsKey(pin);

        /// <summary>
        /// Falls back to white when the portal's definition is missing or its colour text does not
        /// parse.
        /// </summary>
        internal static Color ColourOf(PortalRecord portal)
        {
            PortalDefinition? definition = PortalManager.FindByHash(portal.PrefabHash);
            return definition != null && ColorUtil.TryParse(definition.Cfg.Colour.Value, out Color colour)
                ? colour
                : Color.white;
        }

        /// <summary>
        /// Brings the set of markers into line with the set of portals. Running it again changes nothing.
        /// </summary>
        internal static void Sync()
        {
            if (!_ready || Minimap.instance == null)
            {
                return;
            }

            HashSet<string> current = new HashSet<string>();
            foreach (PortalRecord record in PortalDirectory.Records)
            {
                string key = KeyOf(record);
                current.Add(key);

                if (MarkerAt.TryGetValue(key, out Minimap.PinData? existing))
                {
                    // When the name is unchanged, the pin is kept and only the record is
                    // refreshed. A renamed portal gets a new pin, so the new name shows.
                    if (existing.m_name == record.Name)
                    {
                        Markers[existing] = record;
                        continue;
                    }

                    Remove(key);
                }

                Add(key, record);
            }

            // The keys are copied first, because Remove changes MarkerAt during the loop.
            foreach (string key in MarkerAt.Keys.Where(k => !current.Contains(k)).ToList())
            {
                Remove(key);
            }
        }

        /// <summary>Rounded to 0.1 m, so floating point rounding in either direction cannot split two portals.</summary>
        private static string KeyOf(PortalRecord record)
            => $"{record.Position.x:0.0}|{record.Position.y:0.0}|{record.Position.z:0.0}";

        /// <summary>
        /// Two portals whose positions round to the same key share one marker. For example, (12.34,
        /// 30.06, -5.0) gives "12.3|30.1|-5.0".
        /// </summary>
        private static void Add(string key, PortalRecord record)
        {
            Minimap.PinData pin = Minimap.instance.AddPin(record.Position, (Minimap.PinType)PinType, record.Name, false, false, 0L, default(Splatform.PlatformUserID));
            Markers[pin] = record;
            MarkerAt[key] = pin;
        }

        private static void Remove(string key)
        {
            if (!MarkerAt.TryGetValue(key, out Minimap.PinData? pin))
            {
                return;
            }

            MarkerAt.Remove(key);
            Markers.Remove(pin);
            Scales.Remove(pin);

            // The finally block clears the flag even if RemovePin throws, so a failed removal
            // cannot leave every marker open to removal.
            _removingOurs = true;
            try
            {
                Minimap.instance.RemovePin(pin);
            }
            finally
            {
                _removingOurs = false;
            }
        }

        internal static void OnMapCreated(Minimap map)
        {
            // Two slots are added after the game's pin types. If the array had 20 entries, PinType
            // becomes 20 (shown) and HiddenPinType becomes 21 (never shown).
            int vanilla = map.m_visibleIconTypes.Length;
            bool[] visible = new bool[vanilla + 2];
            Array.Copy(map.m_visibleIconTypes, visible, vanilla);

            // Only looked up here when the prefix did not already remember it.
            if (_originalIcon == null)
            {
                // The prefix normally sets this. It is looked up here only when the map had no
                // icons at that point.
                _originalIcon = FindIcon(map);
            }

            Sprite? icon = ChooseIcon(map, out float scale);
            PinType = vanilla;
            HiddenPinType = vanilla + 1;
            visible[PinType] = true;
            visible[HiddenPinType] = false;
            // The row's index is remembered so AfterRedraw can swap its sprite later.
            _ownIndex = map.m_icons.Count;
            map.m_icons.Add(new Minimap.SpriteData { m_name = (Minimap.PinType)PinType, m_icon = icon });
            map.m_visibleIconTypes = visible;
            // The old pins belong to the previous map, so they are forgotten before Sync adds new
            // ones.
            Markers.Clear();
            MarkerAt.Clear();
            Scales.Clear();
            // This is set before Sync, because Sync returns early while it is false.
            _ready = true;
            Sync();
        }

        private static Sprite? FindIcon(Minimap map)
        {
            // Falls back to the first row when no Icon4 row exists, and to null when there are no
            // rows at all.
            Sprite? icon = map.m_icons.Count > 0 ? map.m_icons[0].m_icon : null;
            foreach (Minimap.SpriteData row in map.m_icons)
            {
                if (row.m_name == Minimap.PinType.Icon4)
                {
                    icon = row.m_icon;
                    break;
                }
            }

            return icon;
        }

        /// <summary>
        /// Asks AutoMapPins, if it is installed, for the picture another mod has placed over the
        /// vanilla Icon4 slot. Returns false when no such mod is present or when nothing replaced the slot.
        /// </summary>
        private static bool TryGetReplacedIcon(out Sprite? icon, out float scale)
        {
            icon = null;
            scale = 1f;

            if (!_replacementLookupSearched)
            {
                _replacementLookupSearched = true;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name != "AutoMapPins")
                    {
                        continue;
                    }

                    _replacementLookup = assembly.GetType("AutoMapPins.Icons.Assets", false)
                        ?.GetMethod("TryGetVanillaMapOverride",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    break;
                }
            }

            if (_replacementLookup == null)
            {
                return false;
            }

            try
            {
                // Reflection writes out and ref parameters back into this array. Slot 1 receives
                // the sprite and slot 2 the scale.
                object?[] arguments = { Minimap.PinType.Icon4, null, 1f };
                // "is not true" treats both false and a return value that is not a bool as no
                // replacement.
                if (_replacementLookup.Invoke(null, arguments) is not true)
                {
                    return false;
                }

                icon = arguments[1] as Sprite;
                scale = arguments[2] is float configured ? configured : 1f;
                return icon != null;
            }
            catch (Exception)
            {
                _replacementLookup = null;
                return false;
            }
        }

        /// <summary>
        /// Which picture the markers use right now.
        /// </summary>
        private static Sprite? ChooseIcon(Minimap map, out float scale)
        {
            scale = 1f;

            // When the setting is off, the original hand-placed portal icon is used even though
            // another mod may have replaced it: the setting means the player does not want it to change.
            if (!GeneralSettings.UseReplacedPortalIcon.Value && _originalIcon != null)
            {
                return _originalIcon;
            }

            if (TryGetReplacedIcon(out Sprite? replaced, out scale))
            {
                return replaced;
            }

            // Fallback order: the game's GetSprite, then a scan for Icon4, then the remembered
            // original.
            scale = 1f;
            Sprite? icon = null;
            if (GetSpriteMethod != null)
            {
                try { icon = GetSpriteMethod.Invoke(map, new object[] { Minimap.PinType.Icon4 }) as Sprite; }
                catch (Exception) { icon = null; }
            }

            return icon ?? FindIcon(map) ?? _originalIcon;
        }

        /// <summary>
        /// Applies a size factor to a marker, remembering the original scale so it can be restored.
        /// </summary>
        private static void ApplyScale(Minimap.PinData pin, float scale)
        {
            RectTransform? element = pin.m_uiElement;
            if (element == null)
            {
                Scales.Remove(pin);
                return;
            }

            // The original scale is captured once per UI element. The factor is always applied to
            // that original, so repeated redraws do not compound it: an original of 1 with a
            // factor of 1.5 stays at 1.5.
            if (!Scales.TryGetValue(pin, out ScaleState state) || state.Element != element)
            {
                // With a factor of 1 and no stored state, the element is left untouched.
                if (Mathf.Approximately(scale, 1f))
                {
                    Scales.Remove(pin);
                    return;
                }

                Scales[pin] = state = new ScaleState { Element = element, Original = element.localScale };
            }

            element.localScale = state.Original * scale;
        }

        /// <summary>
        /// Called while the map is being built, before overriding mods replace any icon.
        /// </summary>
        internal static void RememberOriginalIcon(Minimap map)
        {
            // When the map has no icons yet, OnMapCreated looks the icon up instead.
            if (map.m_icons != null && map.m_icons.Count > 0)
            {
                _originalIcon = FindIcon(map);
            }
        }

        internal static bool IsBeingRemovedByUs => _removingOurs;

        /// <summary>
        /// Puts the icon and the visibility back, so a replacement applied after the map was built
        /// still takes effect and the markers are not hidden.
        /// </summary>
        internal static void AfterRedraw()
        {
            if (Minimap.instance == null)
            {
                return;
            }

            bool[] visible = Minimap.instance.m_visibleIconTypes;
            if (PinType < visible.Length)
            {
                // Visibility is set again on every redraw. The length check keeps a shorter array
                // from throwing.
                visible[PinType] = true;
            }

            Sprite? icon = ChooseIcon(Minimap.instance, out float scale);
            List<Minimap.SpriteData> icons = Minimap.instance.m_icons;
            // The row is overwritten only if it still sits at _ownIndex with this mod's pin type,
            // so a reordered list is left alone.
            if (icon != null && _ownIndex >= 0 && _ownIndex < icons.Count && (int)icons[_ownIndex].m_name == PinType)
            {
                // The entry is copied out, changed and written back, so the change also holds if
                // SpriteData is a value type.
                Minimap.SpriteData entry = icons[_ownIndex];
                entry.m_icon = icon;
                icons[_ownIndex] = entry;
            }

            foreach (KeyValuePair<Minimap.PinData, PortalRecord> marker in Markers)
            {
                marker.Key.m_checked = false;
                if (marker.Key.m_iconElement == null)
                {
                    Scales.Remove(marker.Key);
                    continue;
                }

                // Colour, sprite and size are reapplied after every redraw, because the redraw may
                // have reset them.
                marker.Key.m_iconElement.color = ColourOf(marker.Value);
                if (icon != null && marker.Key.m_iconElement.sprite != icon)
                {
                    marker.Key.m_iconElement.sprite = icon;
                }

                ApplyScale(marker.Key, scale);
            }
        }

        internal static void RequestRedraw()
        {
            if (Minimap.instance != null && RedrawFlag != null)
            {
                RedrawFlag.SetValue(Minimap.instance, true);
            }
        }
    }

    /// <summary>
    /// Remembers the original portal icon before other mods' prefixes run, and sets up the
    /// markers once the map has been built.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Start))]
    internal static class MarkersMapCreatedPatch
    {
        /// <summary>
        /// This runs first, so the icon is captured before other mods' prefixes can replace it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Minimap __instance)
        {
            PortalMarkers.RememberOriginalIcon(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(Minimap __instance)
        {
            PortalMarkers.OnMapCreated(__instance);
        }
    }

    /// <summary>
    /// After each redraw of the pins, puts the markers' icon, colour and size back.
    /// </summary>
    [HarmonyPatch]
    internal static class MarkersRedrawPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            => Patching.Overloads(typeof(Minimap), nameof(Minimap.UpdatePins), required: false);

        [HarmonyPostfix]
        // Last, so this runs after other mods' postfixes.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix() => PortalMarkers.AfterRedraw();
    }

    /// <summary>
    /// Only this mod may remove a portal marker.
    /// </summary>
    [HarmonyPatch]
    internal static class MarkersRemovalPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            => Patching.Overloads(typeof(Minimap), nameof(Minimap.RemovePin), required: false);

        [HarmonyPrefix]
        private static bool Prefix(object[]? __args)
        {
            // Removal goes ahead when this mod itself is removing the pin, or when there are no
            // arguments to inspect.
            if (PortalMarkers.IsBeingRemovedByUs || __args == null)
            {
                return true;
            }

            foreach (object? arg in __args)
            {
                if (arg is Minimap.PinData pin && PortalMarkers.IsMarker(pin))
                {
                    // A prefix that returns false skips RemovePin, so the marker stays on the map.
                    return false;
                }
            }

            return true;
        }
    }
}
