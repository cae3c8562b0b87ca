using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Jotunn;
using UnityEngine;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Reads the bundled background pictures, grouped by the biome named in their file names,
    /// and serves one at random. Biomes without pictures use the generic set at Misk.
    /// Pictures are decoded only when first picked.
    /// </summary>
    internal static class LoadingBackgrounds
    {
        private const int CacheSize = 8;             // decoded pictures kept, oldest freed first
        internal const string FallbackMask = "Misk";  // generic group for biomes without one
        /// <summary>
        /// Only names like BG_&lt;letters&gt;_&lt;digits&gt;.jpg or .jpeg count, in any case; group
        /// 1 is the picture group and group 2 the picture index. Other files are ignored.
        /// </summary>
        private static readonly Regex NamePattern =
            new Regex(@"^BG_([A-Za-z]+)_(\d+)\.jpe?g$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Biome to its picture group; other biomes use the generic group.
        internal static string MaskOf(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.AshLands:    return "Ashlands";
                case Heightmap.Biome.BlackForest: return "BlackForest";
                case Heightmap.Biome.DeepNorth:   return "DeepNorth";
                case Heightmap.Biome.Meadows:     return "Meadows";
                case Heightmap.Biome.Mountain:    return "Mountain";
                case Heightmap.Biome.Swamp:       return "Swamp";
                case Heightmap.Biome.Plains:      return "Plains";
                case Heightmap.Biome.Mistlands:   return "Mistlands";
                default:                          return FallbackMask;
            }
        }

        // Pictures of each group, sorted by index, gathered once.
        private static Dictionary<string, List<string>> _catalog;

        /// <summary>
        /// Keyed by the group actually used, so all biomes falling back to Misk share one history.
        /// </summary>
        private static readonly Dictionary<string, string> LastPicked =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Sprite> Cache =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> CacheOrder = new List<string>();

        // Random picture from the group of the mask; empty groups fall back to Misk.
        // Never shows the same picture twice in a row for a mask. Null when nothing usable.
        internal static Sprite Pick(string mask)      // picture of the mask, or null
        {
            Dictionary<string, List<string>> catalog = Catalog();
            List<string> choices;
            if (!catalog.TryGetValue(mask, out choices) || choices.Count == 0)
            {
                mask = FallbackMask;
                if (!catalog.TryGetValue(mask, out choices) || choices.Count == 0) return null;
            }
            // Random.Range with ints excludes the upper bound.
            int index = UnityEngine.Random.Range(0, choices.Count);
            if (choices.Count > 1 && LastPicked.TryGetValue(mask, out string previous)
                && choices[index] == previous)
            {
                // Steps forward 1 to count-1 places, so a repeat always moves to another picture,
                // each equally likely. With 4 pictures and a repeat at 2, the result is 3, 0 or 1.
                index = (index + 1 + UnityEngine.Random.Range(0, choices.Count - 1)) % choices.Count;
            }
            // Remembered even when loading then fails.
            LastPicked[mask] = choices[index];
            return Load(choices[index]);
        }

        // Groups the bundled pictures by the name in their file names.
        private static Dictionary<string, List<string>> Catalog()
        {
            if (_catalog != null) return _catalog;
            _catalog = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in PortalAssets.Files())
            {
                Match match = NamePattern.Match(file);
                if (!match.Success) continue;
                string mask = match.Groups[1].Value;
                if (!_catalog.TryGetValue(mask, out List<string> group))
                {
                    group = new List<string>();
                    _catalog[mask] = group;
                }
                group.Add(file);
            }
            // Numeric order, so BG_X_10 sorts after BG_X_2.
            foreach (List<string> group in _catalog.Values) group.Sort(CompareByIndex);
            return _catalog;
        }

        private static int CompareByIndex(string a, string b)
        {
            int indexA = int.Parse(NamePattern.Match(a).Groups[2].Value);
            int indexB = int.Parse(NamePattern.Match(b).Groups[2].Value);
            return indexA.CompareTo(indexB);
        }

        // Decodes once, keeps a small cache, frees pictures once too many pile up.
        private static Sprite Load(string file)
        {
            // A sprite destroyed elsewhere compares equal to null and is loaded again. A hit moves
            // the file to the end, keeping CacheOrder least recently used first.
            if (Cache.TryGetValue(file, out Sprite cached) && cached != null)
            {
                CacheOrder.Remove(file);
                CacheOrder.Add(file);
                return cached;
            }

            byte[] data = PortalAssets.Read(file);
            if (data == null) return null;
            // 2×2 placeholder; loading the image replaces its size.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            if (!ImageIO.LoadImage(texture, data, true))
            {
                // Destroyed on failure so the empty texture is not left alive.
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            texture.name = Path.GetFileNameWithoutExtension(file);
            Sprite sprite = Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = texture.name;

            Cache[file] = sprite;
            // A destroyed sprite's file may still be listed; it is listed once, as the newest.
            CacheOrder.Remove(file);
            CacheOrder.Add(file);
            // Eviction destroys both texture and sprite, so a sprite handed out earlier dies once
            // eight other files have been loaded or reused after it; callers must not keep it
            // longer.
            while (CacheOrder.Count > CacheSize)
            {
                string oldest = CacheOrder[0];
                CacheOrder.RemoveAt(0);
                if (Cache.TryGetValue(oldest, out Sprite freed))
                {
                    Cache.Remove(oldest);
                    if (freed != null)
                    {
                        UnityEngine.Object.Destroy(freed.texture);
                        UnityEngine.Object.Destroy(freed);
                    }
                }
            }
            return sprite;
        }

        // Cuts the center into a circle whose rim fades to transparent.
        internal static Sprite Circle(Sprite source, int size, float softEdge)
        {
            Texture2D texture = source.texture;
            // the centered square of the picture
            int side = Mathf.Min(texture.width, texture.height);
            // Crops the centred square: for 1920×1080, side is 1080, scale (0.5625, 1) and offset
            // (0.21875, 0).
            Vector2 scale = new Vector2((float)side / texture.width, (float)side / texture.height);
            Vector2 offset = new Vector2((1f - scale.x) / 2f, (1f - scale.y) / 2f);
            RenderTexture target = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
            // The active render texture is put back and the temporary one released in finally,
            // even if reading fails.
            RenderTexture restore = RenderTexture.active;
            try
            {
                Graphics.Blit(texture, target, scale, offset);
                RenderTexture.active = target;
                Texture2D round = new Texture2D(size, size, TextureFormat.RGBA32, false);
                round.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                Color32[] pixels = round.GetPixels32();
                // Keeps a zero or negative soft edge from dividing by zero; such values give a
                // hard rim.
                float fade = Mathf.Max(0.001f, softEdge);
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // Pixel centres mapped to -1..1.
                        float dx = ((x + 0.5f) / size) * 2f - 1f;
                        float dy = ((y + 0.5f) / size) * 2f - 1f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);   // 0 center, 1 at the rim
                        Color32 c = pixels[y * size + x];
                        // Opaque while d ≤ 1 - fade, transparent past the rim and in the corners.
                        // With softEdge 0.1, d = 0.96 gives 0.4, so alpha 102.
                        c.a = (byte)Mathf.RoundToInt(Mathf.Clamp01((1f - d) / fade) * 255f);
                        pixels[y * size + x] = c;
                    }
                }
                round.SetPixels32(pixels);
                // Drops the CPU copy of the pixels after upload.
                round.Apply(false, true);
                round.name = source.name + "_circle";
                // This texture is not in the cache; the caller owns it and the new sprite.
                return Sprite.Create(round, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            }
            finally
            {
                RenderTexture.active = restore;
                RenderTexture.ReleaseTemporary(target);
            }
        }
    }
}
