using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ExtendedPortalSystem;

// Portal icons: the ones shipped with the pack are put on their pieces, and icons can be rendered from the pieces
// themselves, handed to the pieces and written to disk.
internal static class PortalIcons
{
    // Puts the shipped "<prefab>_icon.png" on each portal piece that has one and has not been given it yet.
    internal static void ApplyEmbedded()
    {
        foreach (PortalVisualSettings.Look portal in PortalVisualSettings.Portals)
        {
            // Set membership ignores case. A piece already given its icon is not loaded again.
            if (Embedded.Contains(portal.PrefabName)) continue;
            byte[] file = PortalAssets.Read(portal.PrefabName + "_icon.png");
            if (file == null) continue;
            Piece piece = GetPiece(portal.PrefabName);
            if (piece == null) continue;
            try
            {
                Texture2D texture = new(2, 2, TextureFormat.RGBA32, false, false);
                if (!ImageIO.LoadImage(texture, file, false))
                {
                    Log.Warn($"[{portal.PrefabName}] {portal.PrefabName}_icon.png could not be read as a PNG.");
                    continue;
                }
                texture.name = portal.PrefabName + "_icon";
                piece.m_icon = ToSprite(texture);
                // Recorded only on success, so a file that failed is tried again on the next call.
                Embedded.Add(portal.PrefabName);
            }
            catch (Exception exception)
            {
                Log.Warn($"[{portal.PrefabName}] Could not use the built-in icon: {exception.Message}");
            }
        }
    }

    // Renders the icons of the portals given, or of every portal with its own look when none are given, puts each on
    // its piece and writes it to the export folder. Returns one line per portal, for the caller to say.
    internal static List<string> Generate(ICollection<string> portals, Quaternion rotation, ICollection<string> excluded)
    {
        List<string> report = new();
        bool any = false;
        foreach (PortalVisualSettings.Look portal in PortalVisualSettings.Portals)
        {
            // A list of names picks exactly those; an empty list means every portal with its own
            // look.
            if (portals.Count > 0 ? !portals.Contains(portal.PrefabName) : !PortalVisuals.HasOwnLook(portal.PrefabName)) continue;
            Piece piece = GetPiece(portal.PrefabName);
            if (piece == null) { report.Add($"{portal.PrefabName}: the portal does not exist in this game."); continue; }
            try
            {
                // A failure is caught per portal, so the others are still rendered and reported.
                Texture2D rendered = PortalIconRenderer.Render(piece.gameObject, rotation, excluded);
                rendered.name = portal.PrefabName + "_icon";
                piece.m_icon = ToSprite(rendered);
                // Set before the file is written, so a failed write still leaves the new icon on
                // the piece and the piece list refreshed.
                any = true;
                Directory.CreateDirectory(ExportFolder);
                string file = Path.Combine(ExportFolder, portal.PrefabName + "_icon.png");
                File.WriteAllBytes(file, ImageIO.EncodeToPNG(rendered));
                report.Add($"{portal.PrefabName}: {file}");
            }
            catch (Exception exception)
            {
                Log.Error($"[{portal.PrefabName}] The icon could not be made: {exception}");
                report.Add($"{portal.PrefabName}: failed ({exception.Message}), see the log.");
            }
        }
        // Refreshed so the build menu picks up the new sprites; skipped when no local player
        // exists yet.
        if (any && Player.m_localPlayer != null) Player.m_localPlayer.UpdateAvailablePiecesList();
        return report;
    }

    private static Piece GetPiece(string prefabName)
    {
        GameObject prefab = PortalManager.FindPrefab(prefabName);
        return prefab != null ? prefab.GetComponent<Piece>() : null;
    }

    private static Sprite ToSprite(Texture2D texture)
    {
        // The sprite uses the whole texture with its pivot in the middle.
        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    private static readonly HashSet<string> Embedded = new(StringComparer.OrdinalIgnoreCase);

    // "exported_icons" beside the plugin's assembly: where a generated icon is written, named after the piece.
    internal static string ExportFolder => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "exported_icons");
}
