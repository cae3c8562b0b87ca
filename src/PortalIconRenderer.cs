using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtendedPortalSystem;

// Renders a portal piece into an icon. A copy of the piece is put on its own free layer, stripped of scripts,
// sounds and physics, lit by its own light and photographed by an orthographic camera on a black background and
// again on a white one. How much the two shots differ tells how much of each pixel the piece covers, which gives
// the icon its transparency.
internal static class PortalIconRenderer
{
    /// <summary>
    /// Transform.Find reads this as a path from the copy's root, so only a direct child of that
    /// name counts as the effect.
    /// </summary>
    private const string EffectRoot = "_target_found_red";

    // Far above the playable area.
    private static readonly Vector3 Origin = new(0f, 30000f, 0f);

    private static readonly string[] EmissionProperties = { "_EmissionColor", "_EmissiveColor" };

    // Returns the matted icon: transparent wherever the piece does not cover the picture. The exclusions switch off
    // the effect, its children, its lights or the rune glow by name.
    internal static Texture2D Render(GameObject prefab, Quaternion rotation, ICollection<string> excluded)
    {
        // The copy is made under an inactive holder, so none of its scripts wake up; the rig is where it is rendered.
        GameObject holder = new("EPS_icon_holder");
        holder.SetActive(false);
        GameObject rig = new("EPS_icon_rig");
        rig.transform.position = Origin;

        // Both shots, the render texture and the finished icon are IconSize pixels square. Depth 24 for a correct 3D
        // render, 4 samples so edges come out partly covered instead of stair-stepped. Released in the finally.
        RenderTexture target = RenderTexture.GetTemporary(PortalVisualSettings.IconSize, PortalVisualSettings.IconSize, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 4);
        // Capture changes the active render texture; the caller's is put back in the finally.
        RenderTexture previous = RenderTexture.active;
        Texture2D onBlack = null;
        Texture2D onWhite = null;
        List<Material> materials = new();
        try
        {
            TeleportWorld portal = prefab.GetComponent<TeleportWorld>();
            string modelName = portal != null && portal.m_model != null ? portal.m_model.name : null;
            Color glow = portal != null ? portal.m_colorTargetfound : Color.clear;

            // The copy keeps its model, its effect and its rune glow; everything physical or audible is removed, and
            // it is moved to a layer nothing else in the world uses.
            GameObject model = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            Strip(model);
            SetUpEffect(model, excluded);
            // "frameglow" or "all" leaves the runes with the material they already have.
            if (portal != null && !excluded.Contains("frameglow") && !excluded.Contains("all"))
            {
                ApplyGlow(model, modelName, glow, materials);
            }
            // The copy, light and camera all go on this layer, and both culling masks hold only
            // it, so nothing else in the world shows in the shot.
            int layer = FindFreeLayer();
            SetLayer(model, layer);

            // A LOD group would pick a level by the size on screen, so it is pinned to its most detailed one.
            model.transform.SetParent(rig.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = rotation;
            foreach (LODGroup lod in model.GetComponentsInChildren<LODGroup>())
            {
                lod.ForceLOD(0);
            }

            // The particles are advanced two seconds, so the effect shows in the shot.
            foreach (ParticleSystem particles in model.GetComponentsInChildren<ParticleSystem>(false))
            {
                // Each system is visited here anyway, so withChildren is false to avoid simulating
                // nested systems twice; restart begins them from zero every time.
                particles.Simulate(PortalVisualSettings.IconEffectSeconds, false, true, true);
            }

            // What the camera has to fit.
            Bounds framing = ModelBounds(model);

            // The icon's own light, seen only on its layer, so the world's lighting cannot change an icon.
            GameObject lightObject = new("EPS_icon_light");
            lightObject.transform.SetParent(rig.transform, false);
            lightObject.transform.rotation = Quaternion.Euler(35f, 180f, 0f);
            lightObject.layer = layer;
            Light sun = lightObject.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.1f;
            sun.shadows = LightShadows.None;
            sun.cullingMask = 1 << layer;

            GameObject cameraObject = new("EPS_icon_camera");
            cameraObject.transform.SetParent(rig.transform, false);

            // In front of the piece, looking back at it.
            cameraObject.transform.position = framing.center + new Vector3(0f, 0f, 20f);
            cameraObject.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            cameraObject.layer = layer;
            Camera camera = cameraObject.AddComponent<Camera>();
            // Disabled so it draws only on the explicit Render calls, never on its own each frame.
            camera.enabled = false;
            camera.orthographic = true;
            // orthographicSize is half the visible height. Extents 2 by 1.5 give 2.5, a square 5
            // wide and high with a quarter of margin. The floor of 0.1 keeps a flat or empty box
            // from giving a zero size.
            camera.orthographicSize = Mathf.Max(0.1f, Mathf.Max(framing.extents.x, framing.extents.y) * PortalVisualSettings.IconPadding);
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 60f;
            camera.cullingMask = 1 << layer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.allowHDR = false;
            camera.allowMSAA = true;
            camera.targetTexture = target;

            // One shot on black and one on white: their difference is what the matting keys off.
            onBlack = Capture(camera, target, Color.black);
            onWhite = Capture(camera, target, Color.white);

            // The returned texture belongs to the caller; only the two shots are destroyed below.
            return Matte(onBlack, onWhite);
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            if (onBlack != null) UnityEngine.Object.DestroyImmediate(onBlack);
            if (onWhite != null) UnityEngine.Object.DestroyImmediate(onWhite);
            foreach (Material material in materials)
            {
                UnityEngine.Object.DestroyImmediate(material);
            }
            // The rig holds the copy, light and camera, so this one call removes them all.
            UnityEngine.Object.DestroyImmediate(rig);
            UnityEngine.Object.DestroyImmediate(holder);
        }
    }

    // Removes the copy's scripts, sounds, colliders and rigid bodies.
    private static void Strip(GameObject model)
    {
        // Immediate, because the copy is rendered within the same call. A null entry is skipped
        // rather than destroyed.
        foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
        }
        foreach (AudioSource sound in model.GetComponentsInChildren<AudioSource>(true))
        {
            UnityEngine.Object.DestroyImmediate(sound);
        }
        foreach (Collider collider in model.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }
        foreach (Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true))
        {
            UnityEngine.Object.DestroyImmediate(body);
        }
    }

    // The effect is switched on, or off as a whole when "effects" or "all" is excluded; its children are switched
    // off by their normalised names, and its lights when "light" is excluded.
    private static void SetUpEffect(GameObject model, ICollection<string> excluded)
    {
        Transform effect = model.transform.Find(EffectRoot);
        if (effect == null)
        {
            return;
        }
        if (excluded.Contains("effects") || excluded.Contains("all"))
        {
            effect.gameObject.SetActive(false);
            return;
        }
        effect.gameObject.SetActive(true);
        // The result includes the effect itself, hence the check below. Switching a child off also
        // hides everything under it.
        foreach (Transform child in effect.GetComponentsInChildren<Transform>(true))
        {
            if (child != effect && excluded.Contains(PortalVisuals.NormaliseName(child.name)))
            {
                child.gameObject.SetActive(false);
            }
        }
        if (excluded.Contains("light"))
        {
            foreach (Light light in effect.GetComponentsInChildren<Light>(true))
            {
                // Only the light component is switched off; its object and any particles on it
                // stay.
                light.enabled = false;
            }
        }
    }

    // Lights the runes with the portal's glow colour. A material is duplicated before its emission is set, since the
    // original is shared, and only the renderer the model names is changed.
    private static void ApplyGlow(GameObject model, string modelName, Color glow, List<Material> created)
    {
        // HDR glow colours can go above 1. Scaling by the brightest channel keeps the hue: (2, 1,
        // 0.5) becomes (1, 0.5, 0.25).
        float brightest = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
        if (brightest > 1f)
        {
            glow = new Color(glow.r / brightest, glow.g / brightest, glow.b / brightest, 1f);
        }
        glow.a = 1f;
        bool applied = false;

        foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            // With no model name, every mesh renderer is coloured.
            if (modelName != null && renderer.name != modelName) continue;
            // sharedMaterials hands back an array copy, so the changed array must be assigned
            // back.
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null) continue;
                foreach (string emissionProperty in EmissionProperties)
                {
                    if (!materials[i].HasProperty(emissionProperty)) continue;
                    Material duplicate = new(materials[i]);
                    duplicate.EnableKeyword("_EMISSION");
                    duplicate.SetColor(emissionProperty, glow);
                    created.Add(duplicate);
                    materials[i] = duplicate;
                    changed = true;
                    applied = true;
                    // One duplicate per material slot, using the first emission property it has.
                    break;
                }
            }
            if (changed)
            {
                renderer.sharedMaterials = materials;
            }
        }

        if (!applied) // A model with no colour property to call glow is still a portal, it is only not lit.
        {
            Log.Warn("The model of the portal has no emission colour property I know (_EmissionColor, _EmissiveColor): the runes are not lit in the icon.");
        }
    }

    // The bounds of the enabled mesh renderers, or a default box above the model when there are none.
    private static Bounds ModelBounds(GameObject model)
    {
        // Stays false until a renderer is met; the first one replaces the default box instead of
        // growing it.
        bool found = false;
        // Centred one unit above the model, 3 by 2 by 1.
        Bounds bounds = new(model.transform.position + Vector3.up, new Vector3(3f, 2f, 1f));
        foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(false))
        {
            if (!renderer.enabled) continue;
            if (!found)
            {
                bounds = renderer.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }
        return bounds;
    }

    // The highest layer without a name, or the last layer when every one is named.
    private static int FindFreeLayer()
    {
        // Searches down from 31 and never goes below 8.
        for (int layer = 31; layer >= 8; layer--)
        {
            if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) return layer;
        }
        return 31;
    }

    private static void SetLayer(GameObject root, int layer)
    {
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.layer = layer;
        }
    }

    // The camera is rendered by hand into the render texture, which is then read back.
    private static Texture2D Capture(Camera camera, RenderTexture target, Color background)
    {
        camera.backgroundColor = background;
        // The camera draws into its target texture; ReadPixels then reads whichever render texture
        // is active.
        camera.Render();
        RenderTexture.active = target;
        Texture2D shot = new(target.width, target.height, TextureFormat.RGBA32, false);
        shot.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0);
        shot.Apply();
        return shot;
    }

    // For each pixel, the more the white shot is lighter than the black one, the less the piece covers it; the black
    // shot divided by that coverage gives back the piece's own colour.
    private static Texture2D Matte(Texture2D onBlack, Texture2D onWhite)
    {
        Color32[] dark = onBlack.GetPixels32();
        Color32[] light = onWhite.GetPixels32();
        Color32[] matted = new Color32[dark.Length];
        // Both shots come from the same render texture, so the arrays have the same length.
        for (int i = 0; i < dark.Length; i++)
        {
            float darkR = dark[i].r / 255f, darkG = dark[i].g / 255f, darkB = dark[i].b / 255f;
            float lightR = light[i].r / 255f, lightG = light[i].g / 255f, lightB = light[i].b / 255f;
            // Black 0.2 and white 0.6 in every channel differ by 0.4, so coverage is 0.6 and the
            // colour 0.2 / 0.6 = 0.33. Identical shots mean full cover; black 0 and white 1 mean
            // none.
            float coverage = Mathf.Clamp01(1f - ((lightR - darkR) + (lightG - darkG) + (lightB - darkB)) / 3f);
            // Below about 1/255 the alpha rounds to zero anyway, and dividing by so small a
            // coverage would blow the colour up.
            if (coverage < 0.004f)
            {
                matted[i] = new Color32(0, 0, 0, 0);
                continue;
            }
            matted[i] = new Color32(
                (byte)Mathf.RoundToInt(Mathf.Clamp01(darkR / coverage) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(darkG / coverage) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(darkB / coverage) * 255f),
                (byte)Mathf.RoundToInt(coverage * 255f));
        }
        Texture2D icon = new(onBlack.width, onBlack.height, TextureFormat.RGBA32, false);
        icon.SetPixels32(matted);
        icon.Apply();
        return icon;
    }
}
