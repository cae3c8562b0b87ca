/*
 * Turns a cloned portal prefab into its finished form, using the Look found for its prefab name in
 * PortalVisualSettings. Apply runs four steps in turn: it adds missing snap points, sets the
 * WearNTear material and health bonus, swaps in a main texture from the bundled <prefab>.png, and
 * recolours the effects below the effect root. Each effect object takes its own hex colour or
 * falls back to the general one. Retinting takes the target's hue but keeps the existing
 * saturation, brightness and alpha. Materials are copied before they change, and hue-shifted
 * textures are cached by source and shift.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// What a finished portal looks like: snap points, material, health, main
    /// texture and the colours of its effects.
    /// </summary>
    internal static class PortalVisuals
    {
        /// <summary>The child object that holds the portal's effects.</summary>
        private const string EffectRoot = "_target_found_red";

        /// <summary>The tag the game uses for snap points.</summary>
        private const string SnapTag = "snappoint";

        /// <summary>
        /// Normalised names of the effect objects that can get a colour of their own.
        /// </summary>
        private const string ParticleSystemKey = "particlesystem";
        /// <summary>
        /// Each key is the NormaliseName form of an effect object's name, and these keys are also
        /// the keys of the per-object colour table built in ApplyEffectColours.
        /// </summary>
        private const string BlackSuckKey = "blacksuck";
        private const string BlueFlamesKey = "blueflames";
        private const string SuckParticlesKey = "suckparticles";

        /// <summary>HSV hue of the vanilla effect textures.</summary>
        private const float OriginalEffectHue = 0.08f;

        /// <summary>
        /// Lower-cases a name and drops spaces, underscores and hyphens, so
        /// "Black Suck", "Black_Suck" and "blacksuck" are the same key.
        /// </summary>
        internal static string NormaliseName(string name)
        {
            // Example: 'Black_Suck-1' becomes 'blacksuck1'. Null becomes an empty string, so
            // lookups by name never throw here.
            return (name ?? string.Empty).Replace(" ", string.Empty).Replace("_", string.Empty)
                .Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>True if the settings or the bundle give this portal a look of its own.</summary>
        internal static bool HasOwnLook(string prefabName)
        {
            PortalVisualSettings.Look look = PortalVisualSettings.Find(prefabName);
            // A portal with a Look but no colour and no bundled PNG does not count as having a
            // look of its own, although Apply still sets its material, health and snap points.
            return look != null && (look.HasAnyColour || PortalAssets.Has(prefabName + ".png"));
        }

        internal static void Apply(GameObject prefab, string prefabName)
        {
            PortalVisualSettings.Look look = PortalVisualSettings.Find(prefabName);
            // Nothing changes for a null prefab or for a name with no Look. Find matches names
            // ignoring case.
            if (prefab == null || look == null)
            {
                return;
            }

            // Each step reads the prefab as the step before left it. Each returns early when its
            // own parts are missing, which does not stop the later steps.
            AddSnapPoints(prefab);
            ApplyMaterial(prefab, look);
            ApplyMainTexture(prefab, prefabName);
            ApplyEffectColours(prefab, look);
        }

        /// <summary>Adds every configured snap point the portal does not have yet.</summary>
        private static void AddSnapPoints(GameObject prefab)
        {
            PortalVisualSettings.SnapPointDefinition[] definitions = PortalVisualSettings.SnapPoints;
            for (int i = 0; i < definitions.Length; i++)
            {
                string name = definitions[i].ObjectName;
                // Transform.Find matches a direct child by name, so running Apply again on the
                // same prefab adds no second point with that name.
                if (prefab.transform.Find(name) != null)
                {
                    continue;
                }

                GameObject point = new GameObject(name);
                // Passing false for worldPositionStays keeps the configured offset in local
                // coordinates, relative to the portal root.
                point.transform.SetParent(prefab.transform, false);
                point.transform.localPosition = definitions[i].Position;
                try
                {
                    // Assigning an undefined tag throws UnityException. Every point uses the same
                    // tag, so the first failure ends the loop.
                    point.tag = SnapTag;
                }
                catch (UnityException e)
                {
                    Log.Error("The tag 'snappoint' does not exist in this game version," +
                              " no snap points were added to " + prefab.name + ": " + e.Message);
                    UnityEngine.Object.Destroy(point);
                    break;
                }
            }
        }

        private static void ApplyMaterial(GameObject prefab, PortalVisualSettings.Look look)
        {
            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            if (wearNTear == null)
            {
                Log.Warn("[" + look.PrefabName + "] The portal has no WearNTear; its material and health were not changed.");
                return;
            }

            // The material type replaces the prefab's own outright, while the bonus is added to
            // its current health. For example, a health of 1000 with a 300 bonus gives 1300.
            wearNTear.m_materialType = look.Material;
            if (look.HealthBonus != 0f)
            {
                wearNTear.m_health += look.HealthBonus;
            }
        }

        private static void ApplyMainTexture(GameObject prefab, string prefabName)
        {
            // A null result means there is no bundled image for this prefab, so the vanilla
            // texture stays.
            byte[] pngData = PortalAssets.Read(prefabName + ".png");
            if (pngData == null)
            {
                return;
            }

            MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
            Material sharedMaterial = null;
            // The first renderer that has a material decides which material gets the new texture.
            // Any other materials on the model are left as they are.
            foreach (MeshRenderer candidate in renderers)
            {
                if (candidate.sharedMaterial != null)
                {
                    sharedMaterial = candidate.sharedMaterial;
                    break;
                }
            }

            // Without a _MainTex property there is nowhere to put the image, so the PNG is skipped
            // and the material stays as it is.
            if (sharedMaterial == null || !sharedMaterial.HasProperty("_MainTex"))
            {
                Log.Warn("[" + prefabName + "] The portal model has no material with a _MainTex; " +
                         prefabName + ".png was not used.");
                return;
            }

            // This 2×2 texture is a placeholder: LoadImage replaces its size and pixels with the
            // PNG's. markNonReadable drops the CPU-side copy once the image has been uploaded.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: false);
            try
            {
                if (!ImageIO.LoadImage(texture, pngData, markNonReadable: true))
                {
                    Log.Warn("[" + prefabName + "] " + prefabName + ".png could not be read as a PNG; " +
                             "the vanilla texture stays.");
                    // Each failure path destroys the texture, so a failed load leaves no unused
                    // texture behind.
                    UnityEngine.Object.Destroy(texture);
                    return;
                }
            }
            catch (Exception e)
            {
                Log.Warn("[" + prefabName + "] " + prefabName + ".png could not be read: " + e.Message);
                UnityEngine.Object.Destroy(texture);
                return;
            }

            // Inherit the vanilla wrap mode, filter mode and anisotropy: tiling and
            // filtering stay unchanged whatever resolution the image has.
            Texture vanilla = sharedMaterial.GetTexture("_MainTex");
            // Without a vanilla texture, the new one keeps Unity's default wrap mode, filter mode
            // and anisotropy.
            if (vanilla != null)
            {
                texture.wrapMode = vanilla.wrapMode;
                texture.filterMode = vanilla.filterMode;
                texture.anisoLevel = vanilla.anisoLevel;
            }

            texture.name = prefabName + "_eps";

            // Changing a copy leaves every other object that uses the vanilla material as it was.
            Material material = new Material(sharedMaterial);
            material.name = "EPS_" + prefabName;
            material.SetTexture("_MainTex", texture);

            foreach (MeshRenderer meshRenderer in renderers)
            {
                // sharedMaterials returns a copy of the array, so edits only take effect when it
                // is assigned back. That is done only for renderers where a slot matched.
                Material[] materials = meshRenderer.sharedMaterials;
                bool replaced = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    // This compares references, so only slots holding exactly the copied material
                    // are swapped.
                    if (materials[i] == sharedMaterial)
                    {
                        materials[i] = material;
                        replaced = true;
                    }
                }
                if (replaced)
                {
                    meshRenderer.sharedMaterials = materials;
                }
            }
        }

        /// <summary>
        /// Colours the portal's effects, lights and frame glow from the look's
        /// settings; unset entries follow the general colour.
        /// </summary>
        private static void ApplyEffectColours(GameObject prefab, PortalVisualSettings.Look look)
        {
            string label = look.PrefabName;
            // Every setting is parsed up front. A false result means the setting is unset or
            // invalid, and its out colour is then not used.
            bool hasGeneral = TryColour(look.Colour, label, "Colour", out Color general);
            bool hasParticleSystem = TryColour(look.ParticleSystemColour, label, "ParticleSystemColour", out Color particleSystem);
            bool hasBlackSuck = TryColour(look.BlackSuckColour, label, "BlackSuckColour", out Color blackSuck);
            bool hasBlueFlames = TryColour(look.BlueFlamesColour, label, "BlueFlamesColour", out Color blueFlames);
            bool hasSuckParticles = TryColour(look.SuckParticlesColour, label, "SuckParticlesColour", out Color suckParticles);
            bool hasLight = TryColour(look.LightColour, label, "LightColour", out Color lightColour);
            bool hasFrameGlow = TryColour(look.FrameGlowColour, label, "FrameGlowColour", out Color frameGlow);

            // Per-object colours; each falls back to the general colour except Black Suck.
            Dictionary<string, Color> byObject = new Dictionary<string, Color>();
            // With portal_bloodgold's settings (general #52DAEE, ParticleSystemColour #FFBB00),
            // particlesystem gets #FFBB00, blueflames #52DAEE and suckparticles #FFBB00, while
            // blacksuck gets no entry.
            if (hasParticleSystem || hasGeneral)
            {
                byObject[ParticleSystemKey] = hasParticleSystem ? particleSystem : general;
            }
            if (hasBlackSuck)
            {
                byObject[BlackSuckKey] = blackSuck;
            }
            if (hasBlueFlames || hasGeneral)
            {
                byObject[BlueFlamesKey] = hasBlueFlames ? blueFlames : general;
            }
            if (hasSuckParticles || hasGeneral)
            {
                byObject[SuckParticlesKey] = hasSuckParticles ? suckParticles : general;
            }

            // Black Suck keeps its vanilla colour when only the general colour is set.
            RecolourEffect(prefab, byObject, hasGeneral, general, hasLight || hasGeneral,
                hasLight ? lightColour : general);

            if (hasFrameGlow || hasGeneral)
            {
                Color frame = hasFrameGlow ? frameGlow : general;
                TeleportWorld teleport = prefab.GetComponent<TeleportWorld>();
                if (teleport != null)
                {
                    // The glow is scaled to five times its value with full alpha, so #FFBB00 gives
                    // about (5, 3.67, 0, 1). A prefab without a TeleportWorld is skipped without a
                    // warning.
                    teleport.m_colorTargetfound = new Color(frame.r * 5f, frame.g * 5f, frame.b * 5f, 1f);
                }
            }
        }

        /// <summary>
        /// Reads a <c>#RRGGBB</c> (or bare <c>RRGGBB</c>) string.  An empty string is
        /// simply unset; a malformed one is reported and ignored.
        /// </summary>
        private static bool TryColour(string text, string portal, string setting, out Color colour)
        {
            // The colour is set before any return so the out value is defined on every path.
            // Callers ignore it when the result is false.
            colour = Color.white;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim();
            if (!text.StartsWith("#"))
            {
                // The # is added so that bare hex such as 'FF8800' parses. The shorter and alpha
                // hex forms that ColorUtility knows pass as well.
                text = "#" + text;
            }

            if (ColorUtility.TryParseHtmlString(text, out colour))
            {
                return true;
            }

            Log.Warn("[" + portal + "] " + setting + " '" + text +
                     "' in PortalVisualSettings is not a valid #RRGGBB; it is ignored.");
            return false;
        }

        /// <summary>
        /// Recolours the particle systems, their renderers' materials and the lights
        /// below <see cref="EffectRoot"/>, choosing each object's colour by its name.
        /// </summary>
        private static void RecolourEffect(GameObject prefab,
            Dictionary<string, Color> byObject, bool hasGeneral, Color general,
            bool recolourLight, Color lightColour)
        {
            // Transform.Find looks for a direct child with this name. Without that child nothing
            // is recoloured, and the warning is logged only if some colour was actually requested.
            Transform effect = prefab.transform.Find(EffectRoot);
            if (effect == null)
            {
                if (byObject.Count > 0 || recolourLight)
                {
                    Log.Warn("Effect object '" + EffectRoot + "' was not found on " + prefab.name +
                             "; the effect colours were not changed.");
                }
                return;
            }

            // --- Particles ---
            foreach (ParticleSystem particleSystem in effect.GetComponentsInChildren<ParticleSystem>(true))
            {
                // A particle system whose normalised name has no entry and no general fallback
                // keeps its vanilla colours.
                if (!TryColourFor(particleSystem.name, out Color tint))
                {
                    continue;
                }

                // The module structs write through to the particle system, so setting startColor
                // on this local changes the system itself.
                ParticleSystem.MainModule main = particleSystem.main;
                main.startColor = RetintMinMax(main.startColor, tint);

                ParticleSystem.ColorOverLifetimeModule overLifetime = particleSystem.colorOverLifetime;
                // Colour over lifetime is only changed when the module is enabled, so a disabled
                // module keeps its stored gradient.
                if (overLifetime.enabled)
                {
                    overLifetime.color = RetintMinMax(overLifetime.color, tint);
                }

                // Custom data channels that hold colours are retinted as well.
                ParticleSystem.CustomDataModule customData = particleSystem.customData;
                if (customData.enabled)
                {
                    // Only the two custom channels exist. A channel in a mode other than Color is
                    // left alone.
                    foreach (ParticleSystemCustomData channel in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                    {
                        if (customData.GetMode(channel) == ParticleSystemCustomDataMode.Color)
                        {
                            customData.SetColor(channel, RetintMinMax(customData.GetColor(channel), tint));
                        }
                    }
                }
            }

            // --- Materials ---
            HashSet<Material> processed = new HashSet<Material>();
            // The processed set holds the copies made during this call. A material that is already
            // one of those copies is returned as it is and is not tinted a second time.
            foreach (ParticleSystemRenderer particleRenderer in effect.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (!TryColourFor(particleRenderer.name, out Color tint))
                {
                    continue;
                }

                // The hue shift is the tint's hue minus the vanilla texture hue. For #007DFF the
                // hue is about 0.585, so hueDelta is about 0.505. The shift is only used when
                // textures are recoloured.
                Color.RGBToHSV(tint, out float tintHue, out _, out _);
                float hueDelta = tintHue - OriginalEffectHue;

                Material[] materials = particleRenderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    materials[i] = RecolourMaterial(materials[i], tint, hueDelta, processed, prefab.name);
                }
                // The array is written back because sharedMaterials returns a copy. Null entries
                // stay null.
                particleRenderer.sharedMaterials = materials;

                Material trail = particleRenderer.trailMaterial;
                if (trail != null)
                {
                    // The trail material goes through the same processed set as the renderer's
                    // other materials.
                    particleRenderer.trailMaterial = RecolourMaterial(trail, tint, hueDelta, processed, prefab.name);
                }
            }

            // --- Lights ---
            if (recolourLight)
            {
                // Every light below the effect root, active or not, gets this one colour. Lights
                // are not matched by name.
                foreach (Light light in effect.GetComponentsInChildren<Light>(true))
                {
                    light.color = lightColour;
                }
            }

            // Colour of the object whose name this is; false means "leave the vanilla colour".
            bool TryColourFor(string objectName, out Color colour)
            {
                // The lookup uses the normalised name, so an object called 'Blue Flames' uses the
                // blueflames entry.
                string key = NormaliseName(objectName);
                if (byObject.TryGetValue(key, out colour))
                {
                    return true;
                }

                // Without an entry of its own, an object takes the general colour. Black Suck is
                // the exception: it keeps its vanilla colour, and when BlackSuckColour is set it
                // already has an entry.
                colour = general;
                // Black Suck only changes when its own BlackSuckColour was given.
                return hasGeneral && key != BlackSuckKey;
            }
        }

        private static Material RecolourMaterial(Material source, Color tint, float hueDelta,
            HashSet<Material> processed, string portal)
        {
            // A null slot stays null, and a material that is one of this call's copies comes back
            // unchanged.
            if (source == null || processed.Contains(source))
            {
                return source;
            }

            Material material = new Material(source);
            // For example, portal_obsidian with a source material named Flame gives
            // 'EPS_portal_obsidian_Flame'.
            material.name = "EPS_" + portal + "_" + source.name;
            processed.Add(material);

            // Each of these colour properties that the shader has is retinted. Properties the
            // shader lacks are skipped.
            foreach (string tintProperty in TintProperties)
            {
                if (material.HasProperty(tintProperty))
                {
                    material.SetColor(tintProperty, Retint(material.GetColor(tintProperty), tint));
                }
            }

            // Hue-shifted textures are made only when RecolourEffectTextures is on. Otherwise only
            // the colour properties change.
            if (PortalVisualSettings.RecolourEffectTextures)
            {
                foreach (string texturePropertyName in material.GetTexturePropertyNames())
                {
                    if (material.GetTexture(texturePropertyName) is Texture2D sourceTexture)
                    {
                        material.SetTexture(texturePropertyName, GetShiftedTexture(sourceTexture, hueDelta));
                    }
                }
            }

            return material;
        }

        private static ParticleSystem.MinMaxGradient RetintMinMax(ParticleSystem.MinMaxGradient value, Color tint)
        {
            // MinMaxGradient is a struct, so the changed copy is returned for the caller to
            // assign. Modes not listed here, such as RandomColor, come back unchanged.
            switch (value.mode)
            {
                case ParticleSystemGradientMode.Color:
                    value.color = Retint(value.color, tint);
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    value.colorMin = Retint(value.colorMin, tint);
                    value.colorMax = Retint(value.colorMax, tint);
                    break;
                case ParticleSystemGradientMode.Gradient:
                    value.gradient = RetintGradient(value.gradient, tint);
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    value.gradientMin = RetintGradient(value.gradientMin, tint);
                    value.gradientMax = RetintGradient(value.gradientMax, tint);
                    break;
            }
            return value;
        }

        private static Gradient RetintGradient(Gradient source, Color tint)
        {
            if (source == null)
            {
                return null;
            }

            // colorKeys returns a copy, and a new Gradient is built, so the source gradient is
            // never modified. Its alpha keys and blend mode carry over.
            GradientColorKey[] colorKeys = source.colorKeys;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                colorKeys[i].color = Retint(colorKeys[i].color, tint);
            }
            Gradient result = new Gradient { mode = source.mode };
            result.SetKeys(colorKeys, source.alphaKeys);
            return result;
        }

        /// <summary>Tint colour with the original colour's brightness and saturation, the original alpha kept.</summary>
        private static Color Retint(Color original, Color target)
        {
            // Example: the colour (1, 0.5, 0, 0.8) has saturation 1 and value 1. With the target
            // #007DFF (hue about 0.585), the result is about (0, 0.49, 1, 0.8).
            Color.RGBToHSV(target, out float hue, out _, out _);
            // A grey has zero saturation, so it stays grey whatever the target hue.
            Color.RGBToHSV(original, out _, out float saturation, out float value);
            Color result = Color.HSVToRGB(hue, saturation, value);
            result.a = original.a;
            return result;
        }

        private static readonly string[] TintProperties = { "_TintColor", "_Color", "_EmissionColor" };

        /// <summary>
        /// This static table lasts for the whole session, so each source and shift pair is
        /// converted once, across all portals.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> ShiftedTextures = new Dictionary<string, Texture2D>();

        private static Texture2D GetShiftedTexture(Texture2D source, float hueDelta)
        {
            // The key is the source's instance ID plus the shift rounded to thousandths. A shift
            // of 0.5049 and one of 0.5051 both give '<id>:505' and share the entry.
            string cacheKey = source.GetInstanceID() + ":" + Mathf.RoundToInt(hueDelta * 1000f);
            // A cached texture that Unity has destroyed compares equal to null, so it is rebuilt.
            if (ShiftedTextures.TryGetValue(cacheKey, out Texture2D texture) && texture != null)
            {
                return texture;
            }

            texture = ShiftTextureHue(source, hueDelta);
            ShiftedTextures[cacheKey] = texture;
            return texture;
        }

        private static Texture2D ShiftTextureHue(Texture2D source, float hueDelta)
        {
            int width = source.width;
            int height = source.height;

            RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0,
                RenderTextureFormat.ARGB32);
            // The active render texture is saved here and restored in finally, because ReadPixels
            // reads from whichever one is active.
            RenderTexture previous = RenderTexture.active;
            try
            {
                // Blitting into a temporary render texture lets the pixels be read even when the
                // source texture is not readable on the CPU.
                Graphics.Blit(source, temporary);

                RenderTexture.active = temporary;
                Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32,
                    mipChain: source.mipmapCount > 1);
                // ReadPixels copies the whole active render texture into the new texture, starting
                // at its origin.
                result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);

                Color32[] pixels = result.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 pixel = pixels[i];
                    Color.RGBToHSV(pixel, out float hue, out float saturation, out float value);
                    if (saturation < 0.05f)
                    {
                        continue; // white, grey and black have no hue of their own
                    }

                    // Mathf.Repeat wraps the hue into the 0–1 range, so 0.9 + 0.3 gives 0.2. Each
                    // channel is then rounded and clamped to 0–255, and the pixel's alpha is kept.
                    Color shifted = Color.HSVToRGB(Mathf.Repeat(hue + hueDelta, 1f), saturation, value);
                    pixels[i] = new Color32(
                        (byte)Mathf.Clamp(Mathf.RoundToInt(shifted.r * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(shifted.g * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(shifted.b * 255f), 0, 255),
                        pixel.a);
                }

                result.SetPixels32(pixels);
                // Apply uploads the edited pixels and rebuilds the mipmaps, and the texture stays
                // readable.
                result.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                result.name = source.name + "_eps";
                // Wrap mode, filter mode and anisotropy are copied so the shifted texture samples
                // like its source.
                result.wrapMode = source.wrapMode;
                result.filterMode = source.filterMode;
                result.anisoLevel = source.anisoLevel;
                return result;
            }
            finally
            {
                RenderTexture.active = previous;
                // This runs on success and on failure, so the temporary render texture always goes
                // back to Unity's pool.
                RenderTexture.ReleaseTemporary(temporary);
            }
        }
    }
}
