/*
 * Builds a wood panel once and then reuses it for any portal, to rename it, choose its destination
 * and mark it as the default. Show reads the portal's directory record, or a new record made from
 * its ZDO, fills the name field, the destination dropdown and the default toggle, then opens the
 * panel and blocks game input. Tick polls Escape and Enter while the panel is open. Confirm stores
 * the default setting and sends the name and destination through PortalDirectory.RequestChange.
 * Every close is delayed by 0.1 s, and during that delay the _closing flag makes keys and buttons
 * do nothing. All state lives on the single shared Instance and is refilled on each Show.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Wood panel opened from a portal to rename it, pick its destination from a list
    /// and mark it as the default portal.
    /// </summary>
    internal sealed class ListWindow
    {
        /// <summary>
        /// Room left beside the caption text when Build computes _listTextWidth.
        /// </summary>
        private const float TextPadding = 60f;
        /// <summary>
        /// Smallest panel width; Build widens the panel when long labels leave less than
        /// MinFieldWidth for the input controls.
        /// </summary>
        private const float MinWidth = 700f;
        private const float Height = 285f;
        private const float Margin = 22f;
        private const float RowHeight = 34f;
        private const float LabelGap = 12f;
        private const float MinFieldWidth = 360f;
        private const float ButtonWidth = 190f;
        /// <summary>
        /// The one panel that every portal shares, so fields set by one Show are overwritten by the
        /// next.
        /// </summary>
        internal static readonly ListWindow Instance = new ListWindow();

        /// <summary>
        /// Width in layout units that a destination caption may take, set in Build; zero or less
        /// turns off truncation in FitCaption.
        /// </summary>
        private float _listTextWidth;
        private bool _closing;                       // a close is pending; ignore keys meanwhile
        private GameObject _window;
        private InputField _nameField;
        private Dropdown _destinationList;
        private GameObject _mapButton;
        private Toggle _defaultTick;
        /// <summary>
        /// Record of the portal being edited; it may be a new record that is not in
        /// PortalDirectory.
        /// </summary>
        private PortalRecord _portal;
        /// <summary>
        /// Destination currently chosen; null means no destination.
        /// </summary>
        private PortalRecord _destination;
        /// <summary>
        /// Runs parallel to the dropdown options, so option i maps to _choices[i]; entry 0 is
        /// always null for "none".
        /// </summary>
        private readonly List<PortalRecord> _choices = new List<PortalRecord>();

        internal bool IsOpen => _window != null && _window.activeSelf;

        internal bool Show(TeleportWorld portal)
        {
            // Refuses on a headless instance or a portal without a valid network view; false tells
            // the caller nothing opened.
            if (GUIManager.IsHeadless() || portal.m_nview == null || !portal.m_nview.IsValid()) return false;
            if (!Build()) return false;

            ZDO zdo = portal.m_nview.GetZDO();
            // A portal not found in the directory gets a record built from its ZDO: position, yaw,
            // prefab and the "tag" string as its name.
            _portal = PortalDirectory.At(zdo.GetPosition()) ?? new PortalRecord
            {
                Position = zdo.GetPosition(),
                Yaw = zdo.GetRotation().eulerAngles.y,
                PrefabHash = zdo.m_prefab,
                Name = zdo.GetString("tag", "")
            };
            // Whatever the out parameter receives replaces any destination left over from an
            // earlier opening.
            ListMode.TryGetDestination(portal, out _destination);

            // An InputField limit of 0 means no limit, so the setting lifts the 10-character cap.
            _nameField.characterLimit = GeneralSettings.RemoveNameLengthLimit.Value ? 0 : 10;
            _nameField.text = _portal.Name;
            _defaultTick.isOn = ListMode.IsDefault(_portal);

            // The options must be filled before the panel becomes visible.
            FillList();
            SetOpen(true);
            return true;
        }

        private void SetOpen(bool open)
        {
            // Clears a pending close, so a fresh open is not stuck ignoring keys.
            if (open) _closing = false;                   // a fresh open after any earlier close
            GUIManager.BlockInput(open);
            _window.SetActive(open);
            // ListWindow is not a MonoBehaviour, so its coroutines run on the plugin instance.
            if (open) ExtendedPortalSystemPlugin.Instance.StartCoroutine(FocusName());
        }

        private IEnumerator FocusName()
        {
            yield return null;                           // wait until the panel is really active
            if (_nameField != null) _nameField.ActivateInputField();
        }

        private void Close()
        {
            // Repeated close requests start only one delayed close.
            if (_closing) return;
            _closing = true;
            ExtendedPortalSystemPlugin.Instance.StartCoroutine(CloseSoon());
        }

        private IEnumerator CloseSoon()
        {
            // For these 0.1 s the panel stays visible but ignores keys and buttons.
            yield return new WaitForSeconds(0.1f);
            if (_window != null) SetOpen(false);
        }

        internal void Tick()
        {
            // GetKeyDown is true only in the frame of the press, so Tick has to be polled every
            // frame.
            if (!IsOpen || _closing) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (!IsDestinationListOpen()) Confirm();  // enter picks from the list
            }
        }

        private bool IsDestinationListOpen()
        {
            // Unity's Dropdown creates its expanded list as a child named "Dropdown List" and
            // destroys it on close.
            Transform list = _destinationList != null
                ? _destinationList.transform.Find("Dropdown List") : null;
            return list != null && list.gameObject.activeInHierarchy;
        }

        private void Confirm()
        {
            if (_closing) return;
            // Ticked stores this portal's position. Unticked clears the setting to Vector3.zero
            // only when this portal was the default, so another portal's default is left alone.
            if (_defaultTick.isOn) GeneralSettings.DefaultPortal.Value = _portal.Position;
            else if (ListMode.IsDefault(_portal)) GeneralSettings.DefaultPortal.Value = Vector3.zero;

            // The portal's position identifies it. The flag says whether a destination was chosen,
            // and Vector3.zero is sent when none was.
            PortalDirectory.RequestChange(_portal.Position, _nameField.text,
                _destination != null, _destination != null ? _destination.Position : Vector3.zero);
            Close();
        }

        private void ShowChosenOnMap()
        {
            if (_closing) return;
            // With no destination chosen, the button only closes the panel.
            if (_destination != null) ListMode.ShowOnMap(_destination);
            Close();
        }

        private void FillList()
        {
            // The old handler is removed first so that setting value below does not fire it and
            // handlers do not pile up across openings.
            _destinationList.onValueChanged.RemoveAllListeners();
            _destinationList.ClearOptions();
            _choices.Clear();
            _choices.Add(null);                              // no destination
            var captions = new List<string> { Localization.instance.Localize("$EPS_portal_target_none") };

            int selected = 0;
            // Leaves out every record within 0.5 m of this portal (0.5² = 0.25), which hides the
            // portal itself. The rest are ordered by name, ignoring case under the current
            // culture.
            foreach (PortalRecord other in PortalDirectory.Records
                .Where(r => (r.Position - _portal.Position).sqrMagnitude > 0.25f)
                .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Count is read before the Add, so it equals the option index of this record.
                if (_destination != null && other == _destination) selected = _choices.Count;
                _choices.Add(other);
                captions.Add(FitCaption(ListMode.ColourTag(other), other.ShownName, DistanceText(other)));
            }
            _destinationList.AddOptions(captions);
            // The value is set while no listener is attached, so preselecting triggers no
            // callback.
            _destinationList.value = selected;
            _destinationList.RefreshShownValue();
            UpdateMapButton();
            _destinationList.onValueChanged.AddListener(index =>
            {
                // An index outside _choices falls back to no destination.
                _destination = index >= 0 && index < _choices.Count ? _choices[index] : null;
                UpdateMapButton();
            });
        }

        private string FitCaption(string prefix, string name, string suffix)
        {
            // Captions are left whole when no width is known or when the full text already fits.
            if (_listTextWidth <= 0f || MeasureWidth(prefix + name + suffix) <= _listTextWidth)
                return prefix + name + suffix;
            // Binary search for the kept name length. lo always fits and hi is the upper bound.
            // Keep rounds up so the loop ends: for a name of 20, keep is 10; if that fits lo
            // becomes 10, otherwise hi becomes 9.
            int lo = 0, hi = name.Length;                 // longest name prefix that still fits
            while (lo < hi)
            {
                int keep = (lo + hi + 1) / 2;
                string attempt = prefix + name.Substring(0, keep).TrimEnd() + "..." + suffix;
                if (MeasureWidth(attempt) <= _listTextWidth) lo = keep; else hi = keep - 1;
            }
            // If even one character does not fit, lo stays 0 and the caption becomes prefix,
            // "...", and suffix.
            return prefix + name.Substring(0, lo).TrimEnd() + "..." + suffix;
        }

        private float MeasureWidth(string markup)
        {
            // Uses the caption's font and size with both overflows on and scale 1, so the result
            // is the unwrapped width in layout units, the same units as _listTextWidth.
            Text text = _destinationList.captionText;
            TextGenerationSettings settings = text.GetGenerationSettings(Vector2.zero);
            settings.scaleFactor = 1f;
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            settings.generateOutOfBounds = true;
            return text.cachedTextGeneratorForLayout.GetPreferredWidth(markup, settings);
        }

        private string DistanceText(PortalRecord other)
        {
            if (GeneralSettings.HidePortalDistance.Value) return "";
            float distance = Vector3.Distance(_portal.Position, other.Position);
            // Distances of 1000 m or more show one decimal in km (1234.5 becomes "(1.2 km)").
            // Shorter ones are cut to whole metres (850.7 becomes "(850 m)"). Both get two leading
            // spaces.
            return distance >= 1000f ? $"  ({distance / 1000f:0.0} km)" : $"  ({(int)distance} m)";
        }

        private void UpdateMapButton()
        {
            // The map button shows only when a destination is chosen, map pinging is enabled and
            // the world has no "nomap" global key.
            bool show = _destination != null && !GeneralSettings.PingMapDisabled.Value
                && !ZoneSystem.instance.GetGlobalKey("nomap");
            _mapButton.SetActive(show);
        }

        private bool Build()
        {
            // Built only once; later Show calls reuse the same objects.
            if (_window != null) return true;
            if (GUIManager.CustomGUIFront == null)
            {
                Log.Error("The game's front interface layer was not found; the portal window cannot be shown.");
                return false;
            }

            _window = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, MinWidth, Height, false);
            _window.name = "ExtendedPortalSystem_Window";

            Text title = Label("$EPS_portal_title", 0f, -16f, MinWidth, 46f, 30, bold: true, centre: true);
            Text nameLabel = Label("$EPS_portal_tag", Margin, -70f, 100f, RowHeight, 18);
            Text targetLabel = Label("$EPS_portal_target", Margin, -114f, 100f, RowHeight, 18);
            Text defaultLabel = Label("$EPS_portal_default", Margin, -158f, 100f, RowHeight, 18);

            // Each edge is the x where a row's control starts: margin, rounded-up label width,
            // then the gap.
            float tagEdge = Margin + Mathf.Ceil(nameLabel.preferredWidth) + LabelGap;
            float valueEdge = Margin + Mathf.Ceil(targetLabel.preferredWidth) + LabelGap;
            float defaultValueEdge = Margin + Mathf.Ceil(defaultLabel.preferredWidth) + LabelGap;
            // If valueEdge is 150, the needed width is 150 + 360 + 22 = 532, so the panel stays at
            // 700. Only a label edge above 318 widens it.
            float width = Mathf.Max(MinWidth, Mathf.Max(tagEdge, valueEdge) + MinFieldWidth + Margin);
            _window.GetComponent<RectTransform>().sizeDelta = new Vector2(width, Height);
            // With width 700 and valueEdge 150: 700 − 150 − 22 − 60 = 468.
            _listTextWidth = width - valueEdge - Margin - TextPadding;

            Stretch(title.gameObject, 0f, -16f, 0f, 46f);
            // Each label box is shrunk to its measured text width.
            FitWidth(nameLabel, tagEdge - Margin - LabelGap);
            FitWidth(targetLabel, valueEdge - Margin - LabelGap);
            FitWidth(defaultLabel, defaultValueEdge - Margin - LabelGap);

            GameObject nameBox = GUIManager.Instance.CreateInputField(_window.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, InputField.ContentType.Standard,
                Localization.instance.Localize("$chat_entertext"), 18, MinFieldWidth, RowHeight);
            // The name field stretches from tagEdge to Margin from the right edge, so it grows
            // with the panel.
            Stretch(nameBox, tagEdge, -70f, Margin, RowHeight);
            _nameField = nameBox.GetComponent<InputField>();

            GameObject dropdown = GUIManager.Instance.CreateDropDown(_window.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, 18, MinFieldWidth, RowHeight);
            Stretch(dropdown, valueEdge, -114f, Margin, RowHeight);
            _destinationList = dropdown.GetComponent<Dropdown>();
            PrepareDropdownList(_destinationList);

            // The toggle is placed just after the default label, 4 units lower than the label's
            // top so the smaller box sits inside the row.
            GameObject tick = GUIManager.Instance.CreateToggle(_window.transform, 26f, 26f);
            Place(tick, defaultValueEdge, -162f, 26f, 26f);
            _defaultTick = tick.GetComponent<Toggle>();

            _mapButton = GUIManager.Instance.CreateButton(Localization.instance.Localize("$EPS_portal_showonmap"),
                _window.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, ButtonWidth, RowHeight);
            RectTransform mapRect = _mapButton.GetComponent<RectTransform>();
            // Pinned to the top-right corner, Margin in from the right, on the same row as the
            // default label.
            mapRect.anchorMin = mapRect.anchorMax = new Vector2(1f, 1f);
            mapRect.pivot = new Vector2(1f, 1f);
            mapRect.sizeDelta = new Vector2(ButtonWidth, RowHeight);
            mapRect.anchoredPosition = new Vector2(-Margin, -158f);
            _mapButton.GetComponent<Button>().onClick.AddListener(ShowChosenOnMap);

            AddBottomButton("$menu_ok", Margin, Confirm);
            // Cancel sits left of OK, one button width (120) plus a 20 gap further from the right.
            AddBottomButton("$menu_cancel", Margin + 120f + 20f, Close);

            // Kept hidden until Show opens it.
            _window.SetActive(false);
            return true;
        }

        private void AddBottomButton(string token, float fromRight, UnityEngine.Events.UnityAction onClick)
        {
            GameObject button = GUIManager.Instance.CreateButton(Localization.instance.Localize(token),
                _window.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), Vector2.zero, 120f, 46f);
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            rect.sizeDelta = new Vector2(120f, 46f);
            // Pinned to the bottom-right; fromRight is measured from the right edge, and the
            // button sits Margin above the bottom.
            rect.anchoredPosition = new Vector2(-fromRight, Margin);
            button.GetComponent<Button>().onClick.AddListener(onClick);
        }

        private Text Label(string token, float left, float top, float width, float height, int size,
            bool bold = false, bool centre = false)
        {
            GameObject go = GUIManager.Instance.CreateText(Localization.instance.Localize(token),
                _window.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif, size,
                GUIManager.Instance.ValheimOrange, true, Color.black, width, height, false);
            Place(go, left, top, width, height);
            Text text = go.GetComponent<Text>();
            text.alignment = centre ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
            // Overflow keeps preferredWidth at the full text width, which Build uses for its
            // edges.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return text;
        }

        private static void PrepareDropdownList(Dropdown dropdown)
        {
            if (dropdown.captionText != null)
            {
                Text caption = dropdown.captionText;
                // The caption wraps and truncates inside a rect inset 10 on the left and 30 on the
                // right, so text that FitCaption misjudges stays inside the box.
                caption.horizontalOverflow = HorizontalWrapMode.Wrap;
                caption.verticalOverflow = VerticalWrapMode.Truncate;
                caption.resizeTextForBestFit = false;
                RectTransform rect = caption.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(10f, 2f);
                rect.offsetMax = new Vector2(-30f, -2f);
            }
            if (dropdown.itemText != null)
            {
                // Clicks pass through the item text to the row's other graphics, which are all
                // made raycast targets.
                dropdown.itemText.raycastTarget = false;
                dropdown.itemText.horizontalOverflow = HorizontalWrapMode.Overflow;
                dropdown.itemText.verticalOverflow = VerticalWrapMode.Truncate;
                dropdown.itemText.resizeTextForBestFit = false;
            }
            if (dropdown.template == null) return;

            // true is passed to include inactive children, because the template object is normally
            // inactive.
            Toggle itemBox = dropdown.template.GetComponentInChildren<Toggle>(true);
            if (itemBox == null) return;
            foreach (Graphic graphic in itemBox.GetComponentsInChildren<Graphic>(true))
                if (graphic != dropdown.itemText) graphic.raycastTarget = true;
            if (itemBox.GetComponent<Graphic>() == null)
            {
                // A fully transparent Image gives the row a hit area when the toggle itself has no
                // Graphic.
                Image hitArea = itemBox.gameObject.AddComponent<Image>();
                hitArea.color = new Color(0, 0, 0, 0);
                hitArea.raycastTarget = true;
            }
        }

        private static void FitWidth(Text caption, float width)
        {
            RectTransform rect = caption.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
        }

        private static void Stretch(GameObject element, float left, float top, float right, float height)
        {
            // Anchors to the full top edge: left and right are insets, top is the offset of the
            // upper edge, and the lower edge is top − height.
            RectTransform rect = element.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = new Vector2(left, top - height);
            rect.offsetMax = new Vector2(-right, top);
        }

        private static void Place(GameObject element, float left, float top, float width, float height)
        {
            // Fixed size, anchored and pivoted at the top-left corner.
            RectTransform rect = element.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(left, top);
        }
    }
}
