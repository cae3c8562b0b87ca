/*
 * Tests the portal markers kept on the map and the TargetPortal mode, where stepping into a portal
 * opens the map and clicking a marker travels to that portal. A module initializer emits a small
 * dynamic assembly named AutoMapPins. It holds a PinData subclass and a static icon lookup that
 * calls Lookup, so tests can make such pins and choose the icon the lookup answers through
 * Override. The constructor records the player, animal and cart positions, the cart hitch and two
 * settings; Dispose restores them after removing added pins and built portals. Tests wait 2.1
 * seconds after building or changing portals so that the markers are refreshed before any assert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ExtendedPortalSystem.Tests
{
    // Map markers (J9) and TargetPortal mode (J8), in the area x 0..100, z 300..400.
    public class MapTests : IDisposable
    {
        // AutoMapPins, loaded with the game before the map starts: its icon lookup answers
        // Override (scale 1.5) when set; its pins are AutoMapPins.Model.MapPin.
        public static Sprite Override;
        /// <summary>
        /// The emitted pin subclass, created through Activator when Pin is asked for an auto pin.
        /// </summary>
        private static Type _autoPin;

        /// <summary>
        /// Runs once when the test assembly loads, so the emitted types exist before any test runs.
        /// </summary>
        [ModuleInitializer]
        internal static void LoadAutoMapPins()
        {
            ModuleBuilder module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("AutoMapPins"), AssemblyBuilderAccess.Run).DefineDynamicModule("AutoMapPins");
            // Deriving from Minimap.PinData lets its instances go into m_pins;
            // Activator.CreateInstance needs the public default constructor.
            TypeBuilder pin = module.DefineType("AutoMapPins.Model.MapPin", TypeAttributes.Public, typeof(Minimap.PinData));
            pin.DefineDefaultConstructor(MethodAttributes.Public);
            _autoPin = pin.CreateType();
            TypeBuilder assets = module.DefineType("AutoMapPins.Icons.Assets", TypeAttributes.Public);
            // The by-ref Sprite and float types give the out and ref parameters of Lookup; the IL
            // passes the three arguments on unchanged and returns Lookup's result.
            ILGenerator il = assets.DefineMethod("TryGetVanillaMapOverride", MethodAttributes.Public | MethodAttributes.Static, typeof(bool),
                new[] { typeof(Minimap.PinType), typeof(Sprite).MakeByRefType(), typeof(float).MakeByRefType() }).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            // GetMethod with only a name finds public members, which is why Lookup is public.
            il.Emit(OpCodes.Call, typeof(MapTests).GetMethod(nameof(Lookup)));
            il.Emit(OpCodes.Ret);
            assets.CreateType();
        }

        public static bool Lookup(Minimap.PinType type, out Sprite sprite, ref float scale)
        {
            // Only Icon4 is overridden, and only while Override is set; scale is set to 1.5 even
            // when the answer is false.
            sprite = type == Minimap.PinType.Icon4 ? Override : null;
            scale = 1.5f;
            return sprite != null;
        }

        private readonly List<GameObject> _built = new List<GameObject>();
        private readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
        /// <summary>
        /// _moved and _at pair up by index: player, animal and cart, with their positions before
        /// the test.
        /// </summary>
        private readonly Transform[] _moved;
        private readonly Vector3[] _at;
        private readonly bool _hitched;
        private readonly TravelMode _mode;
        private readonly OnOff _hide;
        private static Minimap Map => Minimap.instance;
        private static Player Me => Player.m_localPlayer;
        private static Minimap.PinType Hidden => (Minimap.PinType)PortalMarkers.HiddenPinType;

        public MapTests()
        {
            World.Ensure();
            _moved = new[] { Me.transform, StandInWorld.Animal.transform, StandInWorld.Cart.transform };
            _at = _moved.Select(t => t.position).ToArray();
            _hitched = StandInWorld.Cart.IsAttached(Me);
            _mode = GeneralSettings.Mode.Value;
            _hide = GeneralSettings.HideMapPins.Value;
        }

        public void Dispose()
        {
            GeneralSettings.Mode.Value = _mode;
            GeneralSettings.HideMapPins.Value = _hide;
            Map.SetMapMode(Minimap.MapMode.Small);
            _pins.ForEach(Map.RemovePin);
            // Destroy takes effect at the end of a frame; the 2.1 seconds after it let the removed
            // portals' markers go before the positions are reset.
            _built.ForEach(Object.Destroy);
            World.Seconds(2.1f);
            for (int i = 0; i < 3; i++) _moved[i].position = _at[i];
            // Interact is called only if the cart was hitched at the start and no longer is, so
            // that it is hitched again.
            if (_hitched && !StandInWorld.Cart.IsAttached(Me)) StandInWorld.Cart.Interact(Me, false, false);
            World.Frames(1);
        }

        private TeleportWorld Build(string prefab, float x, float z, string name)
        {
            GameObject go = StandInWorld.Build(prefab, new Vector3(x, 0f, z), 0f);
            _built.Add(go);
            go.GetComponent<TeleportWorld>().SetText(name);
            return go.GetComponent<TeleportWorld>();
        }

        /// <summary>
        /// Exactly one marker pin must lie within 0.1 m of the portal, tested as a squared distance
        /// under 0.01; Assert.Single fails on none or on several.
        /// </summary>
        private static Minimap.PinData Marker(TeleportWorld portal) => Assert.Single(Map.m_pins,
            p => (int)p.m_type == PortalMarkers.PinType && (p.m_pos - portal.transform.position).sqrMagnitude < 0.01f);

        private Minimap.PinData Pin(Minimap.PinType type, float x, float z, string name, bool auto = false)
        {
            Minimap.PinData pin = auto ? (Minimap.PinData)Activator.CreateInstance(_autoPin) : new Minimap.PinData();
            pin.m_type = type;
            pin.m_pos = new Vector3(x, 0f, z);
            pin.m_name = name;
            pin.m_save = true;
            // Pins go straight into m_pins rather than through AddPin, and are kept in _pins so
            // that Dispose removes them.
            Map.m_pins.Add(pin);
            _pins.Add(pin);
            return pin;
        }

        // Points the mouse at a world point of the open map, centred on the portal at (20, 320).
        private static void Point(float x, float z)
        {
            // metres is the number of map metres per screen pixel at the large zoom. A point such
            // as (78, 383), 58 m east and 63 m north of (20, 320), lands 58 / metres pixels right
            // of and 63 / metres pixels above the screen centre.
            float metres = Map.m_largeZoom * Minimap.WorldSize / Screen.width;
            Input.mousePosition = new Vector3(Screen.width / 2f + (x - 20f) / metres, Screen.height / 2f + (z - 320f) / metres, 0f);
        }

        /// <summary>
        /// A new sprite each time, so Assert.Same can tell the replacements apart.
        /// </summary>
        private static Sprite NewSprite() => Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));

        [Fact]
        public void Markers_follow_the_directory_in_portal_colours_and_resist_other_removals_and_redraws()
        {
            var corewood = PortalManager.FindByHash("portal_corewood".GetStableHashCode()).Cfg.Colour;
            string colour = corewood.Value;
            // #F0DC82 by channel, the colour the wood portal's marker is expected to take.
            Color wood = new Color(0xF0 / 255f, 0xDC / 255f, 0x82 / 255f);
            try
            {
                TeleportWorld a = Build("portal_wood", 20f, 320f, "Alpha");
                TeleportWorld b = Build("portal_corewood", 80f, 380f, "Beta");
                World.Seconds(2.1f);
                Minimap.PinData alpha = Marker(a), beta = Marker(b);
                Assert.Equal(("Alpha", "Beta"), (alpha.m_name, beta.m_name));
                Assert.Equal(wood, alpha.m_iconElement.color);
                Assert.Equal(new Color(0x99 / 255f, 0x33 / 255f, 0f), beta.m_iconElement.color);

                Sprite icon = alpha.m_iconElement.sprite;
                // Clearing the sprite and redrawing checks that UpdatePins puts the marker's
                // sprite and colour back.
                alpha.m_iconElement.sprite = null;
                Map.UpdatePins();
                Assert.Equal(wood, alpha.m_iconElement.color);
                Assert.Same(icon, alpha.m_iconElement.sprite);

                Map.RemovePin(alpha);
                // Removal by object and removal by position both leave the portal markers in
                // place.
                Map.RemovePin(b.transform.position, 1f);
                Assert.Contains(alpha, Map.m_pins);
                Assert.Contains(beta, Map.m_pins);

                // After the colour becomes unreadable, b is renamed and a is destroyed, both old
                // pins are gone; b has a new marker named Gamma, drawn in white.
                corewood.Value = "not a colour";
                b.SetText("Gamma");
                Object.Destroy(a.gameObject);
                World.Seconds(2.1f);
                Assert.DoesNotContain(beta, Map.m_pins);
                Assert.DoesNotContain(alpha, Map.m_pins);
                Assert.Equal("Gamma", Marker(b).m_name);
                Assert.Equal(Color.white, Marker(b).m_iconElement.color);
            }
            finally
            {
                corewood.Value = colour;
            }
        }

        [Fact]
        public void Marker_icon_is_the_original_or_the_replaced_one_and_flipping_the_setting_redraws_at_once()
        {
            bool use = GeneralSettings.UseReplacedPortalIcon.Value;
            Minimap.SpriteData row = Map.m_icons.First(r => r.m_name == Minimap.PinType.Icon4);
            Sprite original = row.m_icon;
            try
            {
                TeleportWorld portal = Build("portal_wood", 50f, 350f, "Icon");
                World.Seconds(2.1f);
                Image icon = Marker(portal).m_iconElement;
                row.m_icon = NewSprite();   // another mod replaces the map's portal icon

                // Flipping the setting changes the icon within one frame, with no UpdatePins call.
                GeneralSettings.UseReplacedPortalIcon.Value = false;
                World.Frames(1);
                Assert.Same(original, icon.sprite);
                GeneralSettings.UseReplacedPortalIcon.Value = true;
                World.Frames(1);
                Assert.Same(row.m_icon, icon.sprite);

                Override = NewSprite();
                Map.UpdatePins();
                Map.UpdatePins();
                Assert.Same(Override, icon.sprite);
                // The 1.5 scale that Lookup sets reaches the marker's transform.
                Assert.Equal(Vector3.one * 1.5f, icon.transform.localScale);
            }
            finally
            {
                Override = null;
                row.m_icon = original;
                GeneralSettings.UseReplacedPortalIcon.Value = use;
                Map.UpdatePins();
            }
        }

        [Fact]
        public void TargetPortal_step_in_opens_the_map_on_the_portal_hides_pins_and_a_marker_click_travels_there()
        {
            GeneralSettings.Mode.Value = TravelMode.TargetPortal;
            GeneralSettings.HideMapPins.Value = OnOff.On;
            TeleportWorld a = Build("portal_wood", 20f, 320f, "From");
            TeleportWorld b = Build("portal_wood", 80f, 380f, "To");
            World.Seconds(2.1f);
            // Three pins sit beside the markers: an own icon, a player pin and an AutoMapPins pin
            // made from the emitted type.
            Minimap.PinData own = Pin(Minimap.PinType.Icon0, 50f, 350f, "own");
            Minimap.PinData player = Pin(Minimap.PinType.Player, 30f, 330f, "player");
            Minimap.PinData auto = Pin(Minimap.PinType.Icon1, 60f, 340f, "auto", true);

            StandInWorld.StepInto(a);
            Assert.True(Minimap.IsOpen());
            Vector3 centre = Map.ScreenToWorldPoint(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
            Assert.True(new Vector2(centre.x - 20f, centre.z - 320f).magnitude < 0.1f);
            // The AutoMapPins pin takes the hidden type at once. After a frame the own pin has
            // lost its UI element, while the player pin and the other portal's marker keep theirs.
            Assert.Equal(Hidden, auto.m_type);
            World.Frames(1);
            Assert.Null(own.m_uiElement);
            Assert.NotNull(player.m_uiElement);
            Assert.NotNull(Marker(b).m_uiElement);

            // The game saves the map while the player chooses, once failing on a broken pin list.
            StandInWorld.SaveGame();
            // After a leading count, each pin is read as a name, a position, a type and a flag.
            ZPackage saved = new ZPackage(Map.m_savedMapData);
            Dictionary<string, int> written = new Dictionary<string, int>();
            for (int n = saved.ReadInt(); n > 0; n--)
            {
                string name = saved.ReadString();
                saved.ReadVector3();
                written[name] = saved.ReadInt();
                saved.ReadBool();
            }
            // The auto pin is saved with its own type Icon1 while the live pin stays hidden, and a
            // save that throws on a null pin also leaves it hidden.
            Assert.Equal((int)Minimap.PinType.Icon1, written["auto"]);
            Assert.Equal(Hidden, auto.m_type);
            Map.m_pins.Add(null);
            try { Assert.ThrowsAny<Exception>(StandInWorld.SaveGame); }
            finally { Map.m_pins.Remove(null); }
            Assert.Equal(Hidden, auto.m_type);

            // (78, 383) is about 3.6 m from the marker at (80, 380), close enough to pick it. The
            // click closes the map and gives the auto pin its type back.
            Point(78f, 383f);
            Map.OnMapLeftClick();
            Assert.False(Minimap.IsOpen());
            Assert.Equal(Minimap.PinType.Icon1, auto.m_type);
            World.Frames(10);
            // Ten frames later the player stands within 3 m of the target portal, and the own pin
            // is drawn again.
            Assert.True((Me.transform.position - b.transform.position).magnitude < 3f);
            Assert.NotNull(own.m_uiElement);
        }

        [Fact]
        public void TargetPortal_choice_keeps_to_its_rules_blocks_other_map_input_and_ends_on_leaving()
        {
            GeneralSettings.Mode.Value = TravelMode.TargetPortal;
            GeneralSettings.HideMapPins.Value = OnOff.Off;
            TeleportWorld a = Build("portal_wood", 20f, 320f, "From");
            Build("portal_wood", 80f, 380f, "To");
            World.Seconds(2.1f);
            Pin(Minimap.PinType.Player, 30f, 330f, "player");
            // items is the inventory's own list here, so removing and adding ore below changes
            // what the player carries.
            List<ItemDrop.ItemData> items = Me.GetInventory().GetAllItems();
            ItemDrop.ItemData ore = Me.GetInventory().AddItem("CopperOre", 1);
            List<ItemDrop.ItemData> cargo = StandInWorld.Cart.GetComponent<Container>().GetInventory().GetAllItems();
            var carts = PortalManager.FindByHash("portal_wood".GetStableHashCode()).Cfg.TeleportCarts;
            bool carry = carts.Value;
            // Said clears the last centre message, runs the action and returns whatever message
            // the action left.
            string Said(Action act)
            {
                MessageHud.instance.m_lastCenterMessage = "";
                act();
                return MessageHud.instance.m_lastCenterMessage;
            }
            try
            {
                Assert.Equal("This portal does not let some of your items through.", Said(() => StandInWorld.StepInto(a)));
                Assert.False(Minimap.IsOpen());

                items.Remove(ore);
                StandInWorld.StepInto(a);
                // With HideMapPins off, every icon type below the hidden type stays visible.
                Assert.True(Map.m_visibleIconTypes.Take(PortalMarkers.HiddenPinType).All(v => v));
                items.Add(ore);
                Point(80f, 380f);
                // With ore carried, picking the other portal shows a message. The same happens
                // with the ore in the hitched cart once carts may teleport, and the map stays
                // open.
                Assert.NotEqual("", Said(Map.OnMapLeftClick));
                items.Remove(ore);
                carts.Value = true;   // the hitched cart carries ore
                cargo.Add(ore);
                Assert.NotEqual("", Said(Map.OnMapLeftClick));
                Assert.True(Minimap.IsOpen());
                cargo.Remove(ore);

                int pins = Map.m_pins.Count;
                // While the player is choosing, clicks on empty map and removing the player pin
                // under the pointer leave the pin count unchanged.
                Point(50f, 350f);
                Map.OnMapLeftClick();
                Map.OnMapDblClick();
                Map.OnMapMiddleClick();
                Point(30f, 330f);
                Map.RemovePinUnderPointer();
                Assert.Equal(pins, Map.m_pins.Count);
                // An animal entering the portal's trigger, called through reflection, does not end
                // the choice.
                typeof(TeleportWorldTrigger).GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(a.GetComponentInChildren<TeleportWorldTrigger>(), new object[] { StandInWorld.Animal.GetComponent<Collider>() });
                World.Frames(1);
                Assert.True(Minimap.IsOpen());

                // Walking 6.5 m away closes the map and ends the choice, after which the pin under
                // the pointer can be removed.
                Me.transform.position += new Vector3(6.5f, 0f, 0f);
                World.Frames(1);
                Assert.False(Minimap.IsOpen());
                Map.RemovePinUnderPointer();
                Assert.Equal(pins - 1, Map.m_pins.Count);

                StandInWorld.StepInto(a);
                // After the switch to the small map, the click travels nowhere: ten frames later
                // the player is still within 3 m of the first portal.
                Map.SetMapMode(Minimap.MapMode.Small);
                World.Frames(1);
                Point(80f, 380f);
                Map.OnMapLeftClick();
                World.Frames(10);
                Assert.True((Me.transform.position - a.transform.position).magnitude < 3f);
            }
            finally
            {
                items.Remove(ore);
                cargo.Remove(ore);
                carts.Value = carry;
            }
        }
    }
}
