/*
 * Tests the loading screen shown during a portal teleport under its two settings. The recoloured
 * swirl swaps the coloured layers' sprites for ones in the portal's hue. The new backgrounds add a
 * biome picture behind the screen and a destination circle, and make the layers' alpha step down.
 * Travel sets both settings, steps into a paired portal and checks the screen while the teleport
 * lasts, then lets half a second pass and restores the settings. Looks snapshots every layer's
 * sprite and colour so that each test can assert the screen returns to what it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using V = UnityEngine.Vector3;

namespace ExtendedPortalSystem.Tests
{
    public class LoadingScreenTests
    {
        public LoadingScreenTests() => World.Ensure();

        private static Transform Screen => Hud.instance.transform.Find("LoadingBlack");

        // The swirl's layers, largest first: three coloured ones and a grey glow.
        private static Image[] Layers => Screen.Find("TeleportingProgress/Swirl").GetComponentsInChildren<Image>(true);

        private static (Sprite, Color)[] Looks() => Layers.Select(l => (l.sprite, l.color)).ToArray();

        // The hue in the middle of a sprite, read through a render texture.
        private static float Hue(Sprite sprite)
        {
            RenderTexture target = RenderTexture.GetTemporary(1, 1, 0, RenderTextureFormat.ARGB32);
            // A scale of 0.1 and an offset of 0.45 map the target's single pixel to the middle of
            // the texture, with u and v from 0.45 to 0.55.
            Graphics.Blit(sprite.texture, target, new Vector2(0.1f, 0.1f), new Vector2(0.45f, 0.45f));
            RenderTexture.active = target;
            Texture2D pixel = new Texture2D(1, 1);
            pixel.ReadPixels(new Rect(0f, 0f, 1f, 1f), 0, 0);
            // The active render texture is cleared and the temporary one released, so neither
            // stays bound after the read.
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(target);
            Color.RGBToHSV(pixel.GetPixel(0, 0), out float hue, out _, out _);
            return hue;
        }

        // Steps in with the two settings and looks at the screen while the teleport lasts.
        private static void Travel(TeleportWorld entry, bool recolour, bool backgrounds, Action during)
        {
            bool wasRecolour = GeneralSettings.UseRecolouredLoadingScreen.Value, wasBackgrounds = GeneralSettings.UseNewLoadingBackgrounds.Value;
            GeneralSettings.UseRecolouredLoadingScreen.Value = recolour;
            GeneralSettings.UseNewLoadingBackgrounds.Value = backgrounds;
            try
            {
                StandInWorld.StepInto(entry);
                // Two frames let the teleport start, which is asserted before the checks run.
                World.Frames(2);
                Assert.True(Trip.Player.IsTeleporting());
                during();
            }
            finally
            {
                World.Seconds(0.5f);
                GeneralSettings.UseRecolouredLoadingScreen.Value = wasRecolour;
                GeneralSettings.UseNewLoadingBackgrounds.Value = wasBackgrounds;
            }
        }

        [Fact]
        public void While_travelling_the_swirl_takes_the_portal_colour_over_biome_pictures_then_all_is_put_back()
        {
            using Trip trip = new Trip();
            TeleportWorld entry = trip.Pair("eps-loading", new V(-120f, 0f, 20f), new V(-1500f, 0f, 20f), 90f);
            (Sprite, Color)[] before = Looks();
            ColorUtility.TryParseHtmlString("#F0DC82", out Color wood);
            Color.RGBToHSV(wood, out float hue, out float saturation, out _);
            // The glow's expected tint keeps the hue and saturation of #F0DC82 at full brightness.
            Color tint = Color.HSVToRGB(hue, saturation, 1f);

            Travel(entry, true, true, () =>
            {
                Image[] layers = Layers;
                for (int n = 0; n < 3; n++)
                {
                    Assert.NotSame(before[n].Item1, layers[n].sprite);
                    // The hues must agree to two decimal places.
                    Assert.Equal(hue, Hue(layers[n].sprite), 2);
                }
                Assert.Same(before[3].Item1, layers[3].sprite);
                Assert.Equal(new[] { tint.r, tint.g, tint.b }, new[] { layers[3].color.r, layers[3].color.g, layers[3].color.b });
                // Alpha falls from 0.5 to 0.15 in three equal steps of about 0.117, passing 0.383
                // and 0.267.
                Assert.Equal(new[] { 0.5f, 0.383f, 0.267f, 0.15f }, layers.Select(l => (float)Math.Round(l.color.a, 3)));
                // The Meadows left behind after the game's background, the Black Forest under the swirl.
                Transform background = Screen.Find("EPS_Background");
                Assert.Equal(Screen.Find("Bkg").GetSiblingIndex() + 1, background.GetSiblingIndex());
                Assert.Equal("BG_Meadows_1", background.GetComponent<Image>().sprite.name);
                // As the first child, the circle comes before the swirl in drawing order, so it is
                // drawn under it.
                Transform circle = Screen.Find("TeleportingProgress").GetChild(0);
                Assert.Equal("EPS_Destination", circle.name);
                Assert.Equal("BG_BlackForest_1_circle", circle.GetComponent<Image>().sprite.texture.name);
            });

            Assert.Equal(before, Looks());
            Assert.Null(Screen.Find("EPS_Background"));
            Assert.Null(Screen.Find("TeleportingProgress/EPS_Destination"));

            // A cached picture destroyed elsewhere is loaded again and outlives seven other pictures.
            UnityEngine.Object.DestroyImmediate(LoadingBackgrounds.Pick("Meadows"));
            Sprite again = LoadingBackgrounds.Pick("Meadows");
            foreach (string mask in new[] { "Ashlands", "BlackForest", "DeepNorth", "Mountain", "Swamp", "Plains", "Mistlands" })
                LoadingBackgrounds.Pick(mask);
            // again != null uses Unity's overloaded check, so a destroyed sprite would count as
            // null. The seven picks before it check that the reloaded picture is not dropped from
            // the cache.
            Assert.True(again != null);
            Assert.Same(again, LoadingBackgrounds.Pick("Meadows"));
        }

        [Fact]
        public void Each_setting_alone_does_its_part_one_biome_has_no_circle_and_both_off_change_nothing()
        {
            using Trip trip = new Trip();
            TeleportWorld entry = trip.Pair("eps-loading-2", new V(-120f, 0f, -20f), new V(-190f, 0f, -30f), 0f);
            (Sprite, Color)[] before = Looks();

            Travel(entry, true, false, () =>
            {
                Assert.NotSame(before[0].Item1, Layers[0].sprite);
                // With backgrounds off, every layer stays opaque; the alpha steps come with the
                // backgrounds setting, as the next call shows with 0.5 on the first layer.
                Assert.All(Layers, layer => Assert.Equal(1f, layer.color.a));
                Assert.Null(Screen.Find("EPS_Background"));
            });
            Travel(entry, false, true, () =>
            {
                Assert.Equal(before.Select(b => b.Item1), Layers.Select(l => l.sprite));
                Assert.Equal(0.5f, Layers[0].color.a);
                Assert.NotNull(Screen.Find("EPS_Background"));
                // This destination has no circle, so Swirl stays the first child.
                Assert.Equal("Swirl", Screen.Find("TeleportingProgress").GetChild(0).name);
            });
            Travel(entry, false, false, () =>
            {
                Assert.Equal(before, Looks());
                Assert.Null(Screen.Find("EPS_Background"));
            });
        }

        [Fact]
        public void Teleport_start_and_end_are_logged_at_Debug_not_at_Warning()
        {
            using Trip trip = new Trip();
            TeleportWorld entry = trip.Pair("eps-log", new V(-120f, 0f, 60f), new V(-190f, 0f, 60f), 0f);
            List<string> quiet, told;
            try
            {
                // At Warning the start and end lines must not appear; finally sets Debug again for
                // the second trip.
                GeneralSettings.LogLevel.Value = LogVerbosity.Warning;
                quiet = World.Logged(() => { StandInWorld.StepInto(entry); World.Seconds(0.5f); });
            }
            finally
            {
                GeneralSettings.LogLevel.Value = LogVerbosity.Debug;
            }
            told = World.Logged(() => { StandInWorld.StepInto(entry); World.Seconds(0.5f); });
            Assert.DoesNotContain(quiet, line => line.Contains("Teleport"));
            Assert.Contains("Debug: Teleport started from (-120.00, 0.00, 60.00).", told);
            // The duration is printed with two decimals and is under one second.
            Assert.Contains(told, line => System.Text.RegularExpressions.Regex.IsMatch(line, @"^Debug: Teleport ended after 0\.\d\d s\.$"));
        }
    }
}
