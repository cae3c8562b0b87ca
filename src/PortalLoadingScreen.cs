using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Makes the swirl on the portal loading screen look like the portal.
    ///
    /// Both options are independent: the recolour tints the swirl layers in
    /// the colour of the portal's look entry, the fade lowers the alpha of the
    /// layers from the outer to the inner one. With the fade on, a picture of
    /// the biome left behind is placed behind the screen and, when the
    /// destination lies in another biome, a circle of that biome's picture is
    /// put under the swirl. Everything is put back once the screen is gone.
    /// </summary>
    static class PortalLoadingScreen
    {
        static readonly FieldInfo TeleportingField = AccessTools.Field(typeof(Hud), "m_teleportingProgress");
        static readonly FieldInfo LoadingField = AccessTools.Field(typeof(Hud), "m_loadingScreen");

        // Every layer of the swirl with the colour and sprite it had before it
        // was changed.
        static readonly Dictionary<Image, Original> Originals = new Dictionary<Image, Original>();

        // Which pictures have no colour, measured once per sprite.
        static readonly Dictionary<Sprite, bool> GreyCache = new Dictionary<Sprite, bool>();

        // Recoloured copies, keyed by the source sprite and the tint.
        static readonly Dictionary<string, Sprite> Coloured = new Dictionary<string, Sprite>();

        static float _destinationAt = float.NegativeInfinity;

        static bool _backgroundApplied;
        static GameObject _backgroundObject;
        static GameObject _destinationObject;
        static Sprite _destinationSprite;
        static PortalDefinition _entered;
        static float _enteredAt;
        static Vector3 _origin;
        static Vector3 _destination;
        static bool _wasTeleporting;

        // Which recolourings of the game's own swirl are on it right now.
        static bool _swirlApplied;
        static bool _appliedRecolour;
        static bool _appliedFade;
        static bool _warned;

        const float EnteredLifetime = 300f;

        /// <summary>
        /// Below this average saturation a picture counts as grey: it is
        /// tinted as a whole instead of being recoloured pixel by pixel.
        /// </summary>
        const float GreySaturation = 0.1f;

        /// <summary>
        /// How long a reported destination is believed.
        /// </summary>
        const float DestinationLifetime = 10f;

        sealed class Original
        {
            internal Color Colour;
            internal Sprite Sprite;
        }

        internal static void Entered(PortalDefinition portal, Player player)
        {
            if (portal == null || player == null || player != Player.m_localPlayer)
            {
                return;
            }

            _entered = portal;
            _enteredAt = Time.unscaledTime;
        }

        internal static void Destination(Vector3 origin, Vector3 destination)
        {
            _origin = origin;
            _destination = destination;
            _destinationAt = Time.unscaledTime;
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            bool isTeleporting = player != null && player.IsTeleporting();

            bool colourWanted = GeneralSettings.UseRecolouredLoadingScreen.Value;
            bool backgroundWanted = GeneralSettings.UseNewLoadingBackgrounds.Value;

            // A setting changed while the screen is up undoes what it no
            // longer wants.
            if (_swirlApplied && (colourWanted != _appliedRecolour || backgroundWanted != _appliedFade))
            {
                RestoreSwirl();
            }
            if (!backgroundWanted && _backgroundApplied)
            {
                RemoveBackgrounds();
            }

            // With both options off nothing is tracked. The edge state still follows the player,
            // so turning an option on mid-teleport doesn't look like a fresh start.
            if (!colourWanted && !backgroundWanted)
            {
                _entered = null;
                _wasTeleporting = isTeleporting;
                return;
            }

            if (isTeleporting && !_wasTeleporting)
            {
                // Only the rising edge of IsTeleporting applies anything. The entered portal
                // counts only if it was stepped into within the last 300 seconds.
                if (_entered != null && Time.unscaledTime - _enteredAt < EnteredLifetime)
                {
                    ApplySwirl(_entered, colourWanted, backgroundWanted);
                    if (backgroundWanted)
                    {
                        ApplyBackgrounds();
                    }
                }
                // Used or stale: either way it is not for the next teleport.
                _entered = null;
            }

            _wasTeleporting = isTeleporting;

            // Once the screen is gone, everything is put back.
            if ((_swirlApplied || _backgroundApplied) && !isTeleporting && !SwirlVisible())
            {
                RestoreSwirl();
                RemoveBackgrounds();
            }
        }

        static GameObject SwirlRoot()
        {
            Hud hud = Hud.instance;
            if (hud == null || TeleportingField == null)
            {
                return null;
            }

            return TeleportingField.GetValue(hud) as GameObject;
        }

        static bool SwirlVisible()
        {
            GameObject root = SwirlRoot();
            return root != null && root.activeInHierarchy;
        }

        /// <summary>
        /// Recolours and fades the layers of the game's own swirl. Coloured
        /// pictures get a recoloured copy of their sprite, grey ones are
        /// tinted with the brightest shade of the colour. The originals are
        /// restored when the screen goes down.
        /// </summary>
        static void ApplySwirl(PortalDefinition portal, bool recolour, bool fade)
        {
            GameObject root = SwirlRoot();
            if (root == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Log.Warn("Hud.m_teleportingProgress was not found in this game version: the loading screen is not changed.");
                }
                return;
            }

            Color tint = Color.white;
            bool recoloured = false;

            if (recolour)
            {
                // The look entry's loading screen colour wins over its
                // general colour.
                PortalVisualSettings.Look look = PortalVisualSettings.Find(portal.PrefabName);

                string hex = look != null
                    ? (string.IsNullOrWhiteSpace(look.LoadingScreenColour) ? look.Colour : look.LoadingScreenColour)
                    : null;

                if (!string.IsNullOrWhiteSpace(hex))
                {
                    hex = hex.Trim();
                    if (!hex.StartsWith("#"))
                    {
                        hex = "#" + hex;
                    }
                    // A colour that fails to parse leaves the swirl uncoloured, and only the fade
                    // may still apply.
                    recoloured = ColorUtility.TryParseHtmlString(hex, out tint);
                }
            }

            if (!recoloured && !fade)
            {
                return;
            }

            var swirls = new List<Image>();
            foreach (Image image in root.GetComponentsInChildren<Image>(true))
            {
                if (image != null && image.sprite != null)
                {
                    swirls.Add(image);
                }
            }

            // Largest layer first, so the fade runs from the outer layer to
            // the inner one.
            swirls.Sort((x, y) => LayerSize(y).CompareTo(LayerSize(x)));

            for (int n = 0; n < swirls.Count; n++)
            {
                Image image = swirls[n];
                Original original;
                // The first value seen is kept. A second apply before a restore starts from the
                // game's own colour and sprite, so the tint and fade don't stack.
                if (!Originals.TryGetValue(image, out original))
                {
                    original = new Original { Colour = image.color, Sprite = image.sprite };
                    Originals[image] = original;
                }

                Color colour = original.Colour;
                Sprite picture = original.Sprite;

                if (recoloured)
                {
                    Sprite copy = null;
                    if (!IsGrey(original.Sprite))
                    {
                        copy = ColouredCopy(original.Sprite, tint);
                    }

                    // No copy means a grey picture or one that can't be read, so the whole layer
                    // is multiplied by the full-brightness tint instead.
                    if (copy != null)
                    {
                        picture = copy;
                    }
                    else
                    {
                        Color bright = BrightOf(tint);
                        colour = new Color(colour.r * bright.r, colour.g * bright.g, colour.b * bright.b, colour.a);
                    }
                }

                if (fade)
                {
                    // The layer's position from outer (0) to inner (1). Three layers give 0, 0.5
                    // and 1; a single layer gets the outer alpha.
                    float inner = swirls.Count > 1 ? n / (swirls.Count - 1f) : 0f;
                    colour.a *= Mathf.Lerp(PortalVisualSettings.LoadingSwirlOuterAlpha, PortalVisualSettings.LoadingSwirlInnerAlpha, inner);
                }

                image.sprite = picture;
                image.color = colour;
            }

            _swirlApplied = true;
            _appliedRecolour = recolour;
            _appliedFade = fade;
        }

        /// <summary>
        /// The drawn width of a layer on screen.
        /// </summary>
        static float LayerSize(Image image)
        {
            RectTransform rect = image.rectTransform;
            return rect.rect.width * Mathf.Abs(rect.lossyScale.x);
        }

        static void RestoreSwirl()
        {
            foreach (KeyValuePair<Image, Original> entry in Originals)
            {
                // Images destroyed since they were recorded compare equal to null in Unity and are
                // skipped.
                if (entry.Key == null)
                {
                    continue;
                }
                entry.Key.sprite = entry.Value.Sprite;
                entry.Key.color = entry.Value.Colour;
            }
            // Cleared so the next apply records the layers afresh.
            Originals.Clear();
            _swirlApplied = false;
        }

        /// <summary>
        /// The backgrounds behind the screen: the picture of the biome left
        /// behind and, if the destination lies in another biome, a circle of
        /// that biome's picture under the swirl.
        /// </summary>
        static void ApplyBackgrounds()
        {
            // Only a fresh report belongs to this load.
            if (Time.unscaledTime - _destinationAt > DestinationLifetime || WorldGenerator.instance == null)
            {
                return;
            }

            RectTransform screenRect = LoadingRect();
            if (screenRect == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Log.Warn("Hud.m_loadingScreen was not found in this game version: the new loading backgrounds are not shown.");
                }
                return;
            }

            string originMask = LoadingBackgrounds.MaskOf(WorldGenerator.instance.GetBiome(_origin));
            string destinationMask = LoadingBackgrounds.MaskOf(WorldGenerator.instance.GetBiome(_destination));

            Sprite backgroundSprite = LoadingBackgrounds.Pick(originMask);
            if (backgroundSprite == null)
            {
                return;
            }

            _backgroundObject = NewPicture("EPS_Background", screenRect);
            RectTransform rect = (RectTransform)_backgroundObject.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;

            // Placed right after the game's own background, found by its name.
            Transform backgroundQuad = screenRect.Find("Bkg");
            if (backgroundQuad != null)
            {
                rect.SetSiblingIndex(backgroundQuad.GetSiblingIndex() + 1);
            }

            Image image = _backgroundObject.GetComponent<Image>();
            image.sprite = backgroundSprite;

            // The picture keeps its own proportions on every screen.
            AspectRatioFitter fitter = _backgroundObject.GetComponent<AspectRatioFitter>();
            // Texture pixels, e.g. 1920×1080 gives 1.78. EnvelopeParent covers the screen and may
            // crop; FitInParent shows the whole picture inside it.
            fitter.aspectRatio = (float)backgroundSprite.texture.width / backgroundSprite.texture.height;

            fitter.aspectMode = PortalVisualSettings.LoadingBackgroundFill
                ? AspectRatioFitter.AspectMode.EnvelopeParent
                : AspectRatioFitter.AspectMode.FitInParent;

            _backgroundApplied = true;

            // Same biome at both ends: only the background is shown, without the circle.
            if (originMask == destinationMask)
            {
                return;
            }

            ApplyDestinationPicture(destinationMask);
        }

        static void ApplyDestinationPicture(string mask)
        {
            GameObject root = SwirlRoot();
            Transform core = root != null ? root.transform.Find("Swirl") : null;
            Sprite picture = LoadingBackgrounds.Pick(mask);
            if (core == null || picture == null)
            {
                return;
            }

            // The circle is sized after the largest layer of the swirl.
            float diameter = 0f;
            foreach (Image layer in core.GetComponentsInChildren<Image>(true))
            {
                diameter = Mathf.Max(diameter, LayerSize(layer));
            }

            if (diameter <= 0f)
            {
                return;
            }

            _destinationSprite = LoadingBackgrounds.Circle(
                picture,
                512,
                PortalVisualSettings.LoadingDestinationSoftEdge);

            _destinationObject = NewPicture("EPS_Destination", root.transform);
            RectTransform rect = (RectTransform)_destinationObject.transform;

            // Under the game's own layers.
            rect.SetAsFirstSibling();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            // Placed at the swirl's world position, so it centres under the swirl whatever the
            // parent's layout.
            rect.position = core.position;

            // The drawn size is turned back into local units.
            float scale = Mathf.Max(0.0001f, Mathf.Abs(rect.lossyScale.x));
            float size = diameter * PortalVisualSettings.LoadingDestinationSize / scale;
            rect.sizeDelta = new Vector2(size, size);

            Image image = _destinationObject.GetComponent<Image>();
            image.sprite = _destinationSprite;
            image.preserveAspect = true;
            image.color = new Color(1f, 1f, 1f, Mathf.Clamp01(PortalVisualSettings.LoadingDestinationAlpha));
        }

        static GameObject NewPicture(string name, Transform parent)
        {
            GameObject picture = new GameObject(
                name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(AspectRatioFitter));

            picture.transform.SetParent(parent, false);

            Image image = picture.GetComponent<Image>();

            // The bar and the swirl keep the input.
            image.raycastTarget = false;
            return picture;
        }

        static void RemoveBackgrounds()
        {
            if (_backgroundObject != null)
            {
                UnityEngine.Object.Destroy(_backgroundObject);
            }
            if (_destinationObject != null)
            {
                UnityEngine.Object.Destroy(_destinationObject);
            }
            // Only the circle is this mod's own copy; the picked pictures are
            // shared.
            if (_destinationSprite != null)
            {
                UnityEngine.Object.Destroy(_destinationSprite.texture);
                UnityEngine.Object.Destroy(_destinationSprite);
            }

            // Destroy takes effect at the end of the frame, so the fields are cleared here to stop
            // later checks seeing the dying objects.
            _backgroundObject = null;
            _destinationObject = null;
            _destinationSprite = null;
            _backgroundApplied = false;
        }

        /// <summary>
        /// The rect of the game's loading screen, which the background picture
        /// is parented to.
        /// </summary>
        static RectTransform LoadingRect()
        {
            Hud hud = Hud.instance;
            CanvasGroup loading = hud != null && LoadingField != null ? LoadingField.GetValue(hud) as CanvasGroup : null;
            return loading != null ? loading.transform as RectTransform : null;
        }

        /// <summary>
        /// The brightest colour with the same hue and saturation as the tint.
        /// </summary>
        static Color BrightOf(Color tint)
        {
            float hue, saturation, value;
            Color.RGBToHSV(tint, out hue, out saturation, out value);
            return Color.HSVToRGB(hue, saturation, 1f);
        }

        /// <summary>
        /// The sprite's rectangle within its texture, as blit scale and offset
        /// and as pixel size, and whether it can be read directly: a packed
        /// sprite that is rotated in its atlas is skipped.
        /// </summary>
        static bool Region(Sprite sprite, out Vector2 scale, out Vector2 offset, out int width, out int height)
        {
            Texture2D texture = sprite.texture;
            Rect rectangle = sprite.textureRect;

            // Normalised blit scale and offset of the sprite's rectangle. A 256×128 rect at (512,
            // 0) in a 1024×1024 texture gives scale (0.25, 0.125) and offset (0.5, 0).
            scale = new Vector2(rectangle.width / texture.width, rectangle.height / texture.height);
            offset = new Vector2(rectangle.x / texture.width, rectangle.y / texture.height);
            width = Mathf.Max(1, Mathf.RoundToInt(rectangle.width));
            height = Mathf.Max(1, Mathf.RoundToInt(rectangle.height));

            return !sprite.packed || sprite.packingRotation == SpritePackingRotation.None;
        }

        /// <summary>
        /// Whether the picture has nearly no colour in it, measured by the
        /// average saturation of a small downscaled copy, weighted by how
        /// bright and opaque each pixel is.
        /// </summary>
        static bool IsGrey(Sprite sprite)
        {
            bool measured;
            if (GreyCache.TryGetValue(sprite, out measured))
            {
                return measured;
            }

            bool grey = true;

            Vector2 scale, offset;
            int width, height;
            if (sprite.texture != null && Region(sprite, out scale, out offset, out width, out height))
            {
                RenderTexture foldedDown = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32);
                RenderTexture previous = RenderTexture.active;
                Texture2D reading = null;

                try
                {
                    // Blitting through a render texture reads the pixels even when the source
                    // texture is not CPU-readable. It only reads the sprite's own rectangle.
                    Graphics.Blit(sprite.texture, foldedDown, scale, offset);

                    // ReadPixels reads from the active render texture. The previous one is put
                    // back in the finally block.
                    RenderTexture.active = foldedDown;
                    reading = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                    reading.ReadPixels(new Rect(0f, 0f, 16f, 16f), 0, 0);

                    float totalWeight = 0f;
                    float chroma = 0f;
                    Color32[] pixels = reading.GetPixels32();
                    for (int n = 0; n < pixels.Length; n++)
                    {
                        Color32 pixel = pixels[n];
                        float hue, saturation, value;
                        Color.RGBToHSV(pixel, out hue, out saturation, out value);

                        // Transparent pixels are not part of the picture.
                        float weight = value * (pixel.a / 255f);
                        totalWeight += weight;
                        chroma += weight * saturation;
                    }

                    // Nothing bright or opaque counts as grey. So does a sprite that can't be
                    // read, and that result is cached as well.
                    grey = totalWeight <= 0.0001f || chroma / totalWeight < GreySaturation;
                }
                finally
                {
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(foldedDown);
                    if (reading != null)
                    {
                        UnityEngine.Object.Destroy(reading);
                    }
                }
            }

            // Cached per sprite for good, so a sprite is measured on the GPU only once.
            GreyCache[sprite] = grey;
            return grey;
        }

        /// <summary>
        /// A copy of the sprite at half size in the tint's colour. The
        /// picture's main hue is measured as the weighted average of its
        /// pixels' hues; every pixel keeps its brightness and alpha, takes the
        /// tint's hue shifted by its own distance from that main hue (scaled
        /// by the hue spread setting), and has its saturation scaled by the
        /// tint's. Copies are kept per sprite and tint.
        /// </summary>
        static Sprite ColouredCopy(Sprite source, Color tint)
        {
            const int PixelStride = 5;
            const float GlowThreshold = 0.02f;

            // Keyed by instance ID and the RGB of the tint only, so tints that differ only in
            // alpha share one copy.
            string key = source.GetInstanceID().ToString() + ":" + ColorUtility.ToHtmlStringRGB(tint);

            Sprite kept;
            // A cached copy that Unity has since destroyed is built again.
            if (Coloured.TryGetValue(key, out kept) && kept != null)
            {
                return kept;
            }

            Vector2 scale, offset;
            int width, height;
            if (source.texture == null || !Region(source, out scale, out offset, out width, out height))
            {
                return null;
            }

            float hue, saturation, value;
            Color.RGBToHSV(tint, out hue, out saturation, out value);

            // Saturation is scaled by 0.5 to 1 depending on the tint. A tint saturation of 0.6
            // gives 0.8, so a pixel at 0.5 becomes 0.4.
            float saturationScale = 0.5f + 0.5f * saturation;
            float spread = Mathf.Clamp01(PortalVisualSettings.LoadingScreenHueSpread);

            // Half size with at least one pixel per side. A 1-pixel-wide sprite stays 1 wide.
            int foldedWidth = Mathf.Max(1, width / 2);
            int foldedHeight = Mathf.Max(1, height / 2);

            RenderTexture foldedDown = RenderTexture.GetTemporary(foldedWidth, foldedHeight, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;

            try
            {
                Graphics.Blit(source.texture, foldedDown, scale, offset);

                RenderTexture.active = foldedDown;
                Texture2D reading = new Texture2D(foldedWidth, foldedHeight, TextureFormat.RGBA32, false);
                reading.ReadPixels(new Rect(0f, 0f, foldedWidth, foldedHeight), 0, 0);

                Color32[] pixels = reading.GetPixels32();

                // The main hue as a vector sum over a sample of the pixels.
                float vectorX = 0f;
                float vectorY = 0f;
                // Only every fifth pixel is sampled. Pixels with no colour, light or alpha add
                // nothing.
                for (int n = 0; n < pixels.Length; n += PixelStride)
                {
                    float pixelHue, pixelSaturation, pixelValue;
                    Color.RGBToHSV(pixels[n], out pixelHue, out pixelSaturation, out pixelValue);
                    float weight = pixelSaturation * pixelValue * (pixels[n].a / 255f);

                    if (weight <= 0f)
                    {
                        continue;
                    }

                    vectorX += weight * Mathf.Cos(pixelHue * 2f * Mathf.PI);
                    vectorY += weight * Mathf.Sin(pixelHue * 2f * Mathf.PI);
                }

                // Averaging angles copes with hue wrapping: hues 0.95 and 0.05 average to 0, not
                // 0.5. An all-grey sample gives Atan2(0, 0), so the main hue is 0.
                float mainHue = Mathf.Repeat(Mathf.Atan2(vectorY, vectorX) / (2f * Mathf.PI), 1f);

                for (int n = 0; n < pixels.Length; n++)
                {
                    Color32 pixel = pixels[n];
                    float pixelHue, pixelSaturation, pixelValue;
                    Color.RGBToHSV(pixel, out pixelHue, out pixelSaturation, out pixelValue);

                    // Pixels without colour are left as they are.
                    if (pixelSaturation < GlowThreshold)
                    {
                        continue;
                    }

                    // The signed wrapped hue distance lies in [-0.5, 0.5). Pixel hue 0.9 against a
                    // main hue of 0.1 gives -0.2. With a tint hue of 0.6 and a spread of 0.5, that
                    // pixel gets hue 0.5.
                    float distance = Mathf.Repeat(pixelHue - mainHue + 0.5f, 1f) - 0.5f;
                    Color shade = Color.HSVToRGB(
                        Mathf.Repeat(hue + distance * spread, 1f),
                        Mathf.Clamp01(pixelSaturation * saturationScale),
                        pixelValue);

                    pixels[n] = new Color32(
                        (byte)Mathf.RoundToInt(shade.r * 255f),
                        (byte)Mathf.RoundToInt(shade.g * 255f),
                        (byte)Mathf.RoundToInt(shade.b * 255f),
                        pixel.a);
                }

                reading.SetPixels32(pixels);
                // The copy is made non-readable, which drops its CPU-side pixel copy after upload.
                reading.Apply(false, true);
                reading.name = source.name + "_eps";

                // The same pivot relative to the same picture.
                var pivot = new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height);
                // Halving pixels per unit keeps the drawn size equal to the original's.
                Sprite copy = Sprite.Create(reading, new Rect(0f, 0f, foldedWidth, foldedHeight), pivot, source.pixelsPerUnit / 2f);
                copy.name = source.name + "_eps";

                Coloured[key] = copy;
                return copy;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(foldedDown);
            }
        }
    }
}
