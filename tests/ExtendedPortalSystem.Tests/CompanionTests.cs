using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using V = UnityEngine.Vector3;

namespace ExtendedPortalSystem.Tests
{
    // A Vanilla-mode journey between wood portals; disposing it destroys what it built and puts
    // the player, wolf, cart (hitched again) and settings back.
    internal sealed class Trip : IDisposable
    {
        internal static Player Player => Player.m_localPlayer;
        internal static PortalDefinition Wood => PortalManager.All.First(p => p.PrefabName == "portal_wood");
        private readonly List<GameObject> _built = new List<GameObject>();
        private readonly V _player = Player.transform.position, _wolf = StandInWorld.Animal.transform.position, _cart = StandInWorld.Cart.transform.position;
        private readonly bool _hitched = StandInWorld.Cart.IsAttached(Player);
        private readonly TravelMode _mode = GeneralSettings.Mode.Value;

        internal Trip(bool animals = false, bool carts = false)
        {
            GeneralSettings.Mode.Value = TravelMode.Vanilla;
            Wood.Cfg.TeleportTamedAnimals.Value = animals;
            Wood.Cfg.TeleportCarts.Value = carts;
        }

        internal T Build<T>(string prefab, V at, float yaw = 0f) where T : Component
        {
            _built.Add(prefab == "Wolf" ? Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity) : StandInWorld.Build(prefab, at, yaw));
            return _built.Last().GetComponent<T>();
        }

        // Two wood portals that the game pairs by their tag; returns the one to step into.
        internal TeleportWorld Pair(string tag, V entry, V exit, float exitYaw)
        {
            TeleportWorld a = Build<TeleportWorld>("portal_wood", entry);
            a.SetText(tag);
            Build<TeleportWorld>("portal_wood", exit, exitYaw).SetText(tag);
            World.Frames(1);
            return a;
        }

        internal static void Move(Component what, V to) => what.GetComponent<Rigidbody>().position = what.transform.position = to;

        public void Dispose()
        {
            // A journey that a failed check left running ends first, with its companions.
            if (Player.IsTeleporting()) World.Seconds(2f);
            _built.ForEach(Object.Destroy);
            Move(Player, _player);
            Move(StandInWorld.Animal, _wolf);
            Move(StandInWorld.Cart, _cart);
            if (_hitched && !StandInWorld.Cart.IsAttached(Player)) StandInWorld.Cart.Interact(Player, false, false);
            Wood.Cfg.TeleportTamedAnimals.Value = Wood.Cfg.TeleportCarts.Value = false;
            GeneralSettings.Mode.Value = _mode;
            World.Frames(1);
        }
    }

    public class CompanionTests
    {
        public CompanionTests() => World.Ensure();

        private static Player Player => Trip.Player;

        private static void Near(V expected, Component actual) =>
            Assert.True((actual.transform.position - expected).magnitude < 0.01f, actual.name + " at " + actual.transform.position + ", expected " + expected);

        [Fact]
        public void Following_tamed_animals_and_the_hitched_cart_travel_and_are_placed_around_the_player()
        {
            using Trip trip = new Trip(animals: true, carts: true);
            TeleportWorld entry = trip.Pair("eps-companions", new V(-150f, 0f, 0f), new V(-180f, 0f, 60f), 90f);
            Character wolf = StandInWorld.Animal, byZdo = trip.Build<Character>("Wolf", new V(-152f, 0f, -2f)),
                idle = trip.Build<Character>("Wolf", new V(-146f, 0f, -2f)), far = trip.Build<Character>("Wolf", new V(-150f, 0f, -25f));
            foreach (Character animal in new[] { byZdo, idle, far }) animal.SetTamed(true);
            byZdo.m_nview.GetZDO().Set("follow", StandInWorld.PlayerName);
            far.GetComponent<MonsterAI>().SetFollowTarget(Player.gameObject);
            Trip.Move(wolf, new V(-148f, 0f, -4f));
            Trip.Move(StandInWorld.Cart, new V(-150f, 0f, -3f));

            StandInWorld.StepInto(entry);
            World.Seconds(2f);

            // The exit is 1 m east of the east-facing portal, 1 m up; the player steps 4 m on so
            // the cart fits behind, hitched again; the followers go east and west on a 2.5 m ring.
            Near(new V(-175f, 0f, 60f), Player);
            Assert.True(StandInWorld.Cart.IsAttached(Player));
            V behind = StandInWorld.Cart.transform.position - Player.transform.position;
            Assert.True(behind.x < -1.5f && Mathf.Abs(behind.z) < 0.01f, "cart at " + behind);
            Near(new V(-172.5f, 0.2f, 60f), wolf);
            Near(new V(-177.5f, 0.2f, 60f), byZdo);
            Near(new V(-146f, 0f, -2f), idle);
            Assert.True((far.transform.position - Player.transform.position).magnitude > 50f);
        }

        [Fact]
        public void A_cart_with_a_refused_item_stops_the_journey_and_with_carts_off_the_cart_stays()
        {
            using Trip trip = new Trip(animals: true, carts: true);
            // The exit floats 6 m up: no ground near its height, so the wolf lands at the exit.
            TeleportWorld entry = trip.Pair("eps-cart", new V(-150f, 0f, -40f), new V(-190f, 5f, -80f), 0f);
            Vagon cart = StandInWorld.Cart;
            Trip.Move(StandInWorld.Animal, new V(-148f, 0f, -42f));
            Trip.Move(cart, new V(-150f, 0f, -42f));
            Inventory load = cart.GetComponent<Container>().GetInventory();
            ItemDrop.ItemData ore = load.AddItem("CopperOre", 5);
            try
            {
                StandInWorld.StepInto(entry);
                Assert.False(Player.IsTeleporting());
                Assert.Equal(Localization.instance.Localize("$EPS_teleport_blocked"), MessageHud.instance.m_lastCenterMessage);
                Near(new V(-148f, 0f, -42f), StandInWorld.Animal);
                Near(new V(-150f, 0f, -42f), cart);

                Trip.Wood.Cfg.TeleportCarts.Value = false;
                StandInWorld.StepInto(entry);
                World.Seconds(2f);
                Near(new V(-190f, 6f, -79f), Player);
                Near(new V(-150f, 0f, -42f), cart);
                Assert.False(cart.IsAttached(Player));
                Near(new V(-190f, 6.2f, -79f), StandInWorld.Animal);
            }
            finally
            {
                load.GetAllItems().Remove(ore);
            }
        }

        [Fact]
        public void Animals_land_on_ground_near_the_exits_height_with_room_to_stand_and_a_clear_line_to_the_exit()
        {
            using Trip trip = new Trip(animals: true);
            TeleportWorld entry = trip.Pair("eps-placing", new V(-150f, 0f, -120f), new V(-190f, 0f, 100f), 0f);
            // Around the exit (-190, 1, 101) the wolf's 2.5 m ring is tried from east (0°) in 30°
            // steps: 0° is a floor 1.7 m above the exit, 30° is 0.3 m from a wall, and a wall
            // stands between the exit and 60° and 90°; 120° is free.
            trip.Build<Piece>("wood_floor", new V(-187.5f, 2.7f, 101f));
            trip.Build<Piece>("woodwall", new V(-187.48f, 0f, 102.45f), 240f);
            trip.Build<Piece>("woodwall", new V(-189.4f, 0f, 102.1f));
            Trip.Move(StandInWorld.Animal, new V(-148f, 0f, -122f));

            StandInWorld.StepInto(entry);
            World.Seconds(2f);

            Near(new V(-190f, 1f, 101f), Player);
            Near(new V(-191.25f, 0.2f, 103.165f), StandInWorld.Animal);
        }
    }
}
