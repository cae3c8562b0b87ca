/*
 * Tests the console command "eps icons", which renders each portal prefab to a 64 by 64 PNG in the
 * export folder and onto its piece icon. It also tests the private matte step behind the command.
 * Run swaps Console.Out for a string writer while the game's console runs one line, then keeps
 * only the lines that start with "portal_" or "Usage". The first test adds a blue mesh under the
 * obsidian portal's flames so the pictures show whether that part was drawn. Its finally block
 * removes the mesh, restores the icons and deletes the files and any folder the test made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ExtendedPortalSystem.Tests
{
    public class IconTests
    {
        public IconTests() => World.Ensure();

        // What the console prints for one typed line.
        private static List<string> Run(string line)
        {
            // Output is restored in finally, so a command that throws still leaves the console
            // writing where it did before.
            TextWriter before = System.Console.Out;
            StringWriter output = new StringWriter();
            System.Console.SetOut(output);
            try { global::Console.instance.TryRunCommand(line); }
            finally { System.Console.SetOut(before); }
            return output.ToString().Split('\n').Select(l => l.TrimEnd('\r'))
                .Where(l => l.StartsWith("portal_") || l.StartsWith("Usage")).ToList();
        }

        private static Color32[] Png(string file)
        {
            // LoadImage replaces the 2 by 2 size with the PNG's own size, which is then checked.
            Texture2D png = new Texture2D(2, 2);
            Assert.True(png.LoadImage(File.ReadAllBytes(file)));
            Assert.Equal((64, 64), (png.width, png.height));
            return png.GetPixels32();
        }

        [Fact]
        public void Eps_icons_renders_each_portal_onto_its_piece_and_into_a_matted_png_and_answers_both_names()
        {
            string folder = PortalIcons.ExportFolder;
            bool existed = Directory.Exists(folder);
            List<Piece> pieces = PortalManager.All.Select(p => PortalManager.FindPrefab(p.PrefabName).GetComponent<Piece>()).ToList();
            List<Sprite> icons = pieces.Select(p => p.m_icon).ToList();
            GameObject obsidian = PortalManager.FindPrefab("portal_obsidian");
            Transform flames = obsidian.transform.Find("_target_found_red/Blue Flames");
            Light light = obsidian.GetComponentInChildren<Light>(true);
            // A flame with a mesh of its own, so the shot shows whether the part was left out.
            GameObject flame = new GameObject("mesh");
            flame.transform.SetParent(flames, false);
            flame.transform.localPosition = new Vector3(0f, 0f, 1f);
            flame.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { color = new Color(0f, 0f, 1f) };
            string obsidianFile = Path.Combine(folder, "portal_obsidian_icon.png");
            Func<Color32, bool> blue = c => c.b == 255;
            try
            {
                Assert.Same(Terminal.commands["eps"], Terminal.commands["EPS"]);
                List<string> lines = Run("EPS icons");
                // There is one line per portal, and the loop matches line i to the i-th portal of
                // PortalManager.All.
                Assert.Equal(8, lines.Count);
                for (int i = 0; i < pieces.Count; i++)
                {
                    string prefab = PortalManager.All.ElementAt(i).PrefabName;
                    string file = Path.Combine(folder, prefab + "_icon.png");
                    Assert.Equal(prefab + ": " + file, lines[i]);
                    Color32[] pixels = Png(file);
                    Color32 model = PortalManager.FindPrefab(prefab).GetComponent<TeleportWorld>().m_model.sharedMaterial.color;
                    // The matte: clear where the portal is not, opaque in its own colour where it is.
                    Assert.Equal(0, pixels[0].a + pixels[4095].a);
                    Assert.Contains(new Color32(model.r, model.g, model.b, 255), pixels);
                    Assert.Equal(pixels, pieces[i].m_icon.texture.GetPixels32());
                    // Blue, with b at 255, can only come from the added mesh, so it shows in the
                    // obsidian picture alone.
                    Assert.Equal(prefab == "portal_obsidian", pixels.Any(blue));
                    File.Delete(file);
                }

                // With -light and -blueflames the obsidian portal is drawn without those parts, so
                // the single file has no blue.
                Assert.Equal(new[] { "portal_obsidian: " + obsidianFile }, Run("eps icons portal_obsidian -light -blueflames"));
                Assert.Single(Directory.GetFiles(folder));
                Assert.DoesNotContain(Png(obsidianFile), c => blue(c));
                // Left out of the copy only: the piece keeps its parts.
                Assert.True(flames.gameObject.activeSelf && light.enabled);
                Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), o => o.name.StartsWith("EPS_icon"));
                File.Delete(obsidianFile);

                // An unknown prefab gives a message and writes no file.
                Assert.Equal(new[] { "portal_nothing: the portal does not exist in this game." }, Run("eps icons portal_nothing"));
                Assert.Empty(Directory.GetFiles(folder));
                // A bare command and an unknown subcommand both answer with the usage line.
                Assert.StartsWith("Usage: EPS icons", Assert.Single(Run("EPS")));
                Assert.StartsWith("Usage: EPS icons", Assert.Single(Run("eps foo")));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(flame);
                for (int i = 0; i < pieces.Count; i++) pieces[i].m_icon = icons[i];
                foreach (PortalDefinition portal in PortalManager.All) File.Delete(Path.Combine(folder, portal.PrefabName + "_icon.png"));
                if (!existed && Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Matte_takes_the_cover_from_the_two_shots_and_the_colour_from_the_black_one()
        {
            // A 1 by 1 opaque grey shot; the first one passed to Matte is the shot on black and
            // the second the shot on white.
            Texture2D Shot(byte grey)
            {
                Texture2D shot = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                shot.SetPixels32(new[] { new Color32(grey, grey, grey, 255) });
                return shot;
            }
            // 0.2 on black and 0.6 on white: covered 0.6, colour 0.2 / 0.6.
            object matted = typeof(PortalIconRenderer).GetMethod("Matte", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { Shot(51), Shot(153) });
            // In bytes, 0.6 × 255 = 153 is the alpha, and 0.2 / 0.6 × 255 = 85 is each colour
            // channel.
            Assert.Equal(new Color32(85, 85, 85, 153), ((Texture2D)matted).GetPixels32()[0]);
        }
    }
}
