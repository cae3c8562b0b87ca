// Stand-in for the Unity engine (uGUI: graphics, text, images, buttons, toggles, input fields, drop-downs), written for this project's tests; it is not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI;

[RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
public abstract partial class Graphic : MonoBehaviour
{
    public virtual Color color { get; set; } = Color.white;
    public virtual bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}

public abstract partial class MaskableGraphic : Graphic { }

public partial class Image : MaskableGraphic
{
    public Sprite sprite { get; set; }
    public bool preserveAspect { get; set; }
}

public partial class Text : MaskableGraphic
{
    private string m_Text = "";
    [NonSerialized] private TextGenerator m_layout;

    public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    public Font font { get; set; }
    public int fontSize { get; set; } = 14;
    public bool supportRichText { get; set; } = true;
    public TextAnchor alignment { get; set; }
    public HorizontalWrapMode horizontalOverflow { get; set; }
    public VerticalWrapMode verticalOverflow { get; set; }
    public bool resizeTextForBestFit { get; set; }
    public TextGenerator cachedTextGeneratorForLayout => m_layout ??= new TextGenerator();
    public virtual float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero));

    public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
    {
        font = font, fontSize = fontSize, richText = supportRichText, scaleFactor = 1f, textAnchor = alignment,
        horizontalOverflow = horizontalOverflow, verticalOverflow = verticalOverflow, generationExtents = extents
    };
}

public partial class Shadow : MonoBehaviour
{
    public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
}

public partial class Outline : Shadow { }

[RequireComponent(typeof(RectTransform))]
public partial class Selectable : MonoBehaviour
{
    public bool interactable { get; set; } = true;
    public Graphic targetGraphic { get; set; }
}

public partial class Button : Selectable
{
    public partial class ButtonClickedEvent : UnityEvent { }
    public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
}

public partial class Toggle : Selectable
{
    public partial class ToggleEvent : UnityEvent<bool> { }
    private bool m_IsOn = true;

    public Graphic graphic { get; set; }
    public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
    public bool isOn { get => m_IsOn; set => Set(value, true); }
    public void SetIsOnWithoutNotify(bool value) => Set(value, false);

    private void Set(bool value, bool notify)
    {
        if (m_IsOn == value) return;
        m_IsOn = value;
        if (notify) onValueChanged.Invoke(value);
    }
}

public partial class InputField : Selectable
{
    public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
    public partial class SubmitEvent : UnityEvent<string> { }
    public partial class OnChangeEvent : UnityEvent<string> { }

    private string m_Text = "";
    private int m_CharacterLimit;

    public Text textComponent { get; set; }
    public Graphic placeholder { get; set; }
    /// <summary>
    /// contentType is only stored in this stub, and assigned text is never filtered by it. In
    /// Unity, a content type such as IntegerNumber sets a character validation that drops
    /// characters which do not fit when text is assigned.
    /// </summary>
    public ContentType contentType { get; set; }
    public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
    public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
    public bool isFocused { get; private set; }

    // Assigned text is cut to the limit (0 = none), as typed text would be.
    public string text { get => m_Text; set => SetText(value, true); }

    public int characterLimit
    {
        get => m_CharacterLimit;
        set
        {
            m_CharacterLimit = Math.Max(0, value);
            SetText(m_Text, true);
        }
    }

    private void SetText(string value, bool notify)
    {
        value ??= "";
        if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
        if (textComponent != null) textComponent.text = value;
        if (placeholder != null) placeholder.enabled = value.Length == 0;
        if (m_Text == value) return;
        m_Text = value;
        if (notify) onValueChanged.Invoke(value);
    }

    /// <summary>
    /// Focus is set at once here, while Unity's ActivateInputField only asks for focus, which the
    /// field takes on its next update.
    /// </summary>
    public void ActivateInputField() => isFocused = true;

    // Ends editing: onEndEdit gets the text, as when the user leaves the field.
    public void DeactivateInputField()
    {
        if (!isFocused) return;
        isFocused = false;
        onEndEdit.Invoke(m_Text);
    }
}

public partial class Dropdown : Selectable
{
    public partial class OptionData
    {
        public OptionData() { }
        public OptionData(string text) { this.text = text; }
        public string text { get; set; }
        public Sprite image { get; set; }
    }

    public partial class DropdownEvent : UnityEvent<int> { }

    private int m_Value;

    public RectTransform template { get; set; }
    public Text captionText { get; set; }
    public Text itemText { get; set; }
    public List<OptionData> options { get; set; } = new List<OptionData>();
    public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
    public int value
    {
        get => m_Value;
        set
        {
            if (value == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(value, 0, options.Count - 1);
            RefreshShownValue();
            onValueChanged.Invoke(m_Value);
        }
    }

    public void RefreshShownValue()
    {
        if (captionText != null) captionText.text = options.Count > 0 ? options[Mathf.Clamp(m_Value, 0, options.Count - 1)].text ?? "" : "";
    }

    public void AddOptions(List<string> options)
    {
        foreach (string option in options) this.options.Add(new OptionData(option));
        RefreshShownValue();
    }

    public void ClearOptions()
    {
        options.Clear();
        m_Value = 0;
        RefreshShownValue();
    }

    // Opens the list: an active child "Dropdown List" copied from the template.
    public void Show()
    {
        // Only the template is copied here: no item is made for each option and no blocker is
        // added, both of which Unity's Show does.
        if (template == null || transform.Find("Dropdown List") != null) return;
        GameObject list = Instantiate(template.gameObject, transform, false);
        list.name = "Dropdown List";
        list.SetActive(true);
    }

    public void Hide()
    {
        Transform list = transform.Find("Dropdown List");
        if (list == null) return;
        // The list goes at once here, while Unity's Hide fades it out and destroys it after a
        // delay.
        DestroyImmediate(list.gameObject);
    }
}

[RequireComponent(typeof(RectTransform))]
public partial class AspectRatioFitter : MonoBehaviour
{
    public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
    public AspectMode aspectMode { get; set; }
    public float aspectRatio { get; set; } = 1f;
}
