// Stand-in for Jotunn (GUI manager), written for this project's tests; it is not Jotunn's code.
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    // Builds plain uGUI objects: RectTransform plus the UI components, without Valheim's art.
    public class GUIManager
    {
        private static GUIManager _instance;
        public static GUIManager Instance => _instance ??= new GUIManager();

        private static GameObject _front;
        private Font _averiaSerif, _averiaSerifBold;

        /// <summary>
        /// This is always false in this stub, even with no graphics device. Jotunn's version
        /// reports true when the game runs headless.
        /// </summary>
        public static bool IsHeadless() => false;

        // Stand-in: the state BlockInput was last called with.
        public static bool InputBlocked { get; private set; }
        public static void BlockInput(bool block) => InputBlocked = block;

        public static GameObject CustomGUIFront
        {
            get
            {
                if (_front == null)
                {
                    _front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                    _front.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                }
                return _front;
            }
        }

        /// <summary>
        /// This is a new Font that carries only the name. Jotunn hands out the font the game has
        /// loaded.
        /// </summary>
        public Font AveriaSerif => _averiaSerif ??= new Font("AveriaSerif");
        public Font AveriaSerifBold => _averiaSerifBold ??= new Font("AveriaSerifBold");
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            // draggable is ignored here, and the panel gets a flat colour. Jotunn uses the game's
            // wood panel sprite and adds a drag handler when draggable is true.
            GameObject panel = Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
            panel.GetComponent<Image>().color = new Color(0.36f, 0.25f, 0.16f, 0.95f);
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            // addContentSizeFitter is ignored here. Jotunn adds a ContentSizeFitter to the text
            // when it is true.
            GameObject go = Make("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text t = go.GetComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "", int fontSize = 16,
            float width = 0f, float height = 0f)
        {
            GameObject go = Make("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            Text text = Label("Text", go.transform, "", fontSize, Color.white);
            Text placeholder = Label("Placeholder", go.transform, placeholderText, fontSize, new Color(1f, 1f, 1f, 0.5f));
            InputField field = go.GetComponent<InputField>();
            field.targetGraphic = go.GetComponent<Image>();
            field.textComponent = text;
            field.placeholder = placeholder;
            field.contentType = contentType;
            return go;
        }

        // Caption "Label"; an inactive "Template" holding "Item" (a Toggle with "Item Label").
        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            GameObject go = Make("Dropdown", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Dropdown));
            Dropdown dropdown = go.GetComponent<Dropdown>();
            dropdown.targetGraphic = go.GetComponent<Image>();
            dropdown.captionText = Label("Label", go.transform, "", fontSize, Color.white);

            GameObject template = Make("Template", go.transform, Vector2.zero, new Vector2(1f, 0f), Vector2.zero, 0f, 150f, typeof(Image));
            template.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 1f);
            GameObject item = Make("Item", template.transform, new Vector2(0f, 1f), Vector2.one, Vector2.zero, 0f, height, typeof(Toggle));
            Image background = Make("Item Background", item.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Image)).GetComponent<Image>();
            Image check = Make("Item Checkmark", item.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(10f, 0f), 20f, 20f, typeof(Image)).GetComponent<Image>();
            Toggle toggle = item.GetComponent<Toggle>();
            toggle.targetGraphic = background;
            toggle.graphic = check;
            dropdown.itemText = Label("Item Label", item.transform, "", fontSize, Color.white);
            dropdown.template = template.GetComponent<RectTransform>();
            template.SetActive(false);
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            GameObject go = Make("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, typeof(Toggle));
            Image background = Make("Background", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Image)).GetComponent<Image>();
            Image check = Make("Checkmark", background.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Image)).GetComponent<Image>();
            Toggle toggle = go.GetComponent<Toggle>();
            toggle.targetGraphic = background;
            toggle.graphic = check;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            GameObject go = Make("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            Text label = Label("Text", go.transform, text, 16, ValheimOrange);
            label.alignment = TextAnchor.MiddleCenter;
            return go;
        }

        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, params Type[] components)
        {
            var types = new Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            components.CopyTo(types, 1);
            var go = new GameObject(name, types);
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        // A text filling its parent.
        private Text Label(string name, Transform parent, string content, int fontSize, Color color)
        {
            Text t = Make(name, parent, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Text)).GetComponent<Text>();
            t.text = content;
            t.font = AveriaSerif;
            t.fontSize = fontSize;
            t.color = color;
            t.alignment = TextAnchor.MiddleLeft;
            return t;
        }
    }
}
