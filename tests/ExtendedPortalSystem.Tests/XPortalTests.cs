/*
 * Drives XPortal travel end to end: portals are built, named and pointed through the in-game
 * window, then walked into to check travel, refusals, hover text, list contents, key handling and
 * the shared portal directory. Each test runs inside Scene, which builds three portals and
 * afterwards removes every portal in the test area and restores settings, the nomap key, player,
 * animal and cart, so tests can run in any order. The window helpers look controls up again on
 * every use, finding the window by name under the front GUI root.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ExtendedPortalSystem.Tests;

public class XPortalTests
{
    public XPortalTests() => World.Ensure();

    /// <summary>
    /// The suffix every XPortal hover text ends with, after the name and destination lines.
    /// </summary>
    private const string Use_ = "\n[<color=yellow><b>E</b></color>] Set name and destination";
    private static Player Me => Player.m_localPlayer;
    private static GameObject Window => GUIManager.CustomGUIFront.transform.Find("ExtendedPortalSystem_Window")?.gameObject;
    private static Dropdown List => Window.GetComponentInChildren<Dropdown>(true);
    private static InputField NameField => Window.GetComponentInChildren<InputField>(true);
    /// <summary>
    /// The default-portal toggle is the only toggle parented directly to the window; Single throws
    /// if another appears there.
    /// </summary>
    private static Toggle Tick => Window.GetComponentsInChildren<Toggle>(true).Single(t => t.transform.parent == Window.transform);
    /// <summary>
    /// Buttons are found by caption text, so a renamed caption breaks the lookup and a duplicate
    /// makes Single throw.
    /// </summary>
    private static Button Btn(string text) => Window.GetComponentsInChildren<Button>(true).Single(b => b.GetComponentInChildren<Text>(true).text == text);
    private static bool MapButton => Btn("Show on map").gameObject.activeSelf;
    private static ZDO Zdo(TeleportWorld p) => p.m_nview.GetZDO();
    private static Vector3 Pos(TeleportWorld p) => p.transform.position;
    private static void Near(Vector3 a, Vector3 b) => Assert.True((a - b).magnitude < 0.01f, a + " != " + b);
    private static TeleportWorld Build(string prefab, float x, float z, float yaw = 0f) =>
        StandInWorld.Build(prefab, new Vector3(x, 0f, z), yaw).GetComponent<TeleportWorld>();

    // Use, then in the window: name, destination option, default tick, OK.
    private static void Use(TeleportWorld portal, string name, int choice, bool tick = false)
    {
        // Interact with hold false must open the window; choice indexes the dropdown options,
        // where 0 is (none).
        Assert.True(portal.Interact(Me, false, false));
        NameField.text = name;
        List.value = choice;
        Tick.isOn = tick;
        Btn("OK").onClick.Invoke();
        // Waits 8 frames so the closed window and the saved change are in place before the caller
        // asserts.
        World.Seconds(0.15f);
    }

    // XPortal; A (310, 10), B (350, 40) of wood, C (390, 70, yaw 90) of corewood. Afterwards every portal
    // in x 300..400, z 0..100 is destroyed; settings, nomap, player, wolf and cart are put back.
    private static void Scene(Action<TeleportWorld[]> body)
    {
        // Every setting the tests change is saved as a boxed value, so restoring works for any
        // entry type.
        var saved = new ConfigEntryBase[] { GeneralSettings.Mode, GeneralSettings.DefaultPortal, GeneralSettings.RemoveNameLengthLimit,
            GeneralSettings.DisplayPortalColour, GeneralSettings.HidePortalDistance, GeneralSettings.PingMapDisabled }.Select(e => (e, e.BoxedValue)).ToArray();
        Quaternion turn = Me.transform.rotation;
        Vector3 me = Me.transform.position, wolf = StandInWorld.Animal.transform.position, cart = StandInWorld.Cart.transform.position;
        // The nomap key and the hitch are recorded so finally only undoes what the body changed.
        bool nomap = ZoneSystem.instance.GetGlobalKey("nomap"), hitched = StandInWorld.Cart.IsAttached(Me);
        try
        {
            GeneralSettings.Mode.Value = TravelMode.XPortal;
            // Zero serves as no default portal, which the window test expects again after clearing
            // the default.
            GeneralSettings.DefaultPortal.Value = Vector3.zero;
            var p = new[] { Build("portal_wood", 310f, 10f), Build("portal_wood", 350f, 40f), Build("portal_corewood", 390f, 70f, 90f) };
            // 2.1 s covers at least one directory refresh, as the directory test shows, so the new
            // portals are known before the body runs.
            World.Seconds(2.1f);
            body(p);
        }
        finally
        {
            // An open window is closed with Escape first so it does not carry into the next test.
            if (Window != null && Window.activeSelf) { Input.PressKey(KeyCode.Escape); World.Seconds(0.15f); }
            foreach (TeleportWorld t in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                if (Pos(t).x >= 300f && Pos(t).x <= 400f && Pos(t).z >= 0f && Pos(t).z <= 100f) UnityEngine.Object.Destroy(t.gameObject);
            foreach (var (entry, value) in saved) entry.BoxedValue = value;
            if (!nomap) ZoneSystem.instance.RemoveGlobalKey("nomap");
            Me.transform.position = me;
            Me.transform.rotation = turn;
            StandInWorld.Animal.transform.position = wolf;
            StandInWorld.Cart.transform.position = cart;
            // Interact toggles the hitch, so it is only called when the body left the cart
            // unhitched.
            if (hitched && !StandInWorld.Cart.IsAttached(Me)) StandInWorld.Cart.Interact(Me, false, false);
            // Another refresh lets the directory drop the removed portals before the next test.
            World.Seconds(2.1f);
        }
    }

    [Fact]
    public void Use_and_OK_name_and_point_a_portal_and_stepping_in_travels_there()
    {
        Scene(p =>
        {
            // B and C are named first so they appear in A's list; choice 0 leaves them without a
            // destination.
            Use(p[1], "Bravo", 0);
            Use(p[2], "Charlie", 0);
            Assert.False(p[0].Interact(Me, true, false)); // a held Use opens nothing
            // The list is (none) then the other named portals by name, so 1 is Bravo and 2 is
            // Charlie.
            Use(p[0], "Alpha", 2);
            Assert.False(Window.activeSelf);
            Assert.False(TextInput.IsVisible());
            Assert.Equal("Alpha", Zdo(p[0]).GetString("tag"));
            Assert.True(Zdo(p[0]).GetBool("EPS_hasdest"));
            // The destination is stored as the target's position under EPS_dest, with EPS_hasdest
            // as the flag.
            Near(Pos(p[2]), Zdo(p[0]).GetVec3("EPS_dest", Vector3.zero));
            Assert.Equal("Name: Alpha\nDestination: <color=#993300>>> </color>Charlie" + Use_, p[0].GetHoverText());
            Assert.Equal("Name: Bravo\nDestination: (none)" + Use_, p[1].GetHoverText());

            StandInWorld.StepInto(p[0]);
            World.Frames(10);
            // Yaw 90 turns C's forward to +x, so (390, 0, 70) becomes (391, 1, 70), also lifted 1
            // m.
            Near(new Vector3(391f, 1f, 70f), Me.transform.position); // C's exit, 1 m along yaw 90

            StandInWorld.StepInto(p[1]); // no destination: nothing
            World.Frames(10);
            Near(new Vector3(350f, 0f, 40f), Me.transform.position);

            var ore = Me.GetInventory().AddItem("CopperOre", 1);
            StandInWorld.StepInto(p[0]); // the wood portal refuses ore
            World.Frames(10);
            // The ore is taken out before asserting, so a failure cannot leave it in the shared
            // inventory.
            Me.GetInventory().GetAllItems().Remove(ore);
            Near(new Vector3(310f, 0f, 10f), Me.transform.position);
            Assert.Equal("This portal does not let some of your items through.", MessageHud.instance.m_lastCenterMessage);

            GeneralSettings.Mode.Value = TravelMode.Vanilla; // other modes keep the game's rename
            p[0].Interact(Me, false, false);
            Assert.True(TextInput.IsVisible());
            TextInput.instance.Hide();
        });
    }

    [Fact]
    public void Window_lists_portals_by_name_with_colour_and_distance_and_map_button_rules()
    {
        Scene(p =>
        {
            // Sixty extra characters force the caption to be cut with an ellipsis before the
            // distance.
            string longName = "Charlie" + new string('x', 60);
            Use(p[1], "Zulu", 0);
            Use(p[2], longName, 0);
            Assert.True(p[0].Interact(Me, false, false));
            string[] captions = List.options.Select(o => o.text).ToArray();
            // Three options, (none) plus B and C, and value 0 because A has no destination yet.
            Assert.Equal(new[] { 3, 0 }, new[] { captions.Length, List.value });
            Assert.Equal("(none)", captions[0]);
            Assert.StartsWith("<color=#993300>>> </color>Charliexxx", captions[1]);
            // Distances match those from A: C is (80, 60) away, length 100; B is (40, 30) away, 50
            // m.
            Assert.EndsWith("...  (100 m)", captions[1]);
            Assert.Equal("<color=#F0DC82>>> </color>Zulu  (50 m)", captions[2]);
            // The map button is hidden while (none) is selected and shown once a real portal is.
            Assert.False(MapButton);
            List.value = 2;
            Assert.True(MapButton);
            Btn("OK").onClick.Invoke();
            World.Seconds(0.15f);

            GeneralSettings.DisplayPortalColour.Value = false;
            GeneralSettings.HidePortalDistance.Value = true;
            GeneralSettings.PingMapDisabled.Value = true;
            p[0].Interact(Me, false, false);
            // Reopening preselects the saved destination, and the caption loses its colour markup
            // and distance.
            Assert.Equal(2, List.value); // the current destination
            Assert.Equal("Zulu", List.options[2].text);
            Assert.False(MapButton);
            GeneralSettings.PingMapDisabled.Value = false;
            ZoneSystem.instance.SetGlobalKey("nomap");
            p[0].Interact(Me, false, false);
            // The nomap global key hides the map button just as PingMapDisabled does.
            Assert.False(MapButton);
            ZoneSystem.instance.RemoveGlobalKey("nomap");
            p[0].Interact(Me, false, false);
            Btn("Show on map").onClick.Invoke();
            World.Seconds(0.15f);
            Assert.False(Window.activeSelf);
            Assert.True(Minimap.IsOpen());
            // The map opens centred on Zulu, B at (350, 0, 40), found by mapping the screen centre
            // back to world space.
            Near(new Vector3(350f, 0f, 40f), Minimap.instance.ScreenToWorldPoint(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f)));
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            // Single proves exactly one ping was placed; removing it keeps later tests free of it.
            Minimap.instance.RemovePin(Minimap.instance.m_pins.Single(pin => pin.m_type == Minimap.PinType.Ping));
            // However often it is opened, the window stays a single object under the GUI root.
            Assert.Single(GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>(true), t => t.name == "ExtendedPortalSystem_Window");
        });
    }

    [Fact]
    public void Window_keys_name_limit_default_tick_and_new_portal_to_default()
    {
        Scene(p =>
        {
            string longName = "Charlie" + new string('x', 20);
            Use(p[2], longName, 0);
            GeneralSettings.RemoveNameLengthLimit.Value = false;
            p[2].Interact(Me, false, false);
            // With the limit on, names are capped at 10 characters; a limit of 0 means none in
            // InputField.
            Assert.Equal(10, NameField.characterLimit);
            GeneralSettings.RemoveNameLengthLimit.Value = true;
            p[2].Interact(Me, false, false);
            // The stored 27-character name, 7 letters plus 20, shows in full once the limit is
            // off.
            Assert.Equal((0, longName), (NameField.characterLimit, NameField.text));

            NameField.text = "Nope"; // Escape: closed, nothing changed
            Tick.isOn = true;
            Input.PressKey(KeyCode.Escape);
            World.Frames(1);
            // Escape closes after a delay: one frame later the window is still open, and after
            // 0.15 s it is shut with neither name nor default saved.
            Assert.True(Window.activeSelf);
            World.Seconds(0.15f);
            Assert.False(Window.activeSelf);
            Assert.Equal(longName, Zdo(p[2]).GetString("tag"));
            Assert.Equal(Vector3.zero, GeneralSettings.DefaultPortal.Value);

            p[0].Interact(Me, false, false); // Enter: not while the list is open
            NameField.text = "Home";
            Tick.isOn = true;
            List.Show();
            // Return must not confirm while the dropdown is expanded; it only does so once the
            // list is hidden.
            Input.PressKey(KeyCode.Return);
            World.Seconds(0.15f);
            Assert.True(Window.activeSelf);
            List.Hide();
            Input.PressKey(KeyCode.Return);
            World.Seconds(0.15f);
            Assert.False(Window.activeSelf);
            Assert.Equal("Home", Zdo(p[0]).GetString("tag"));
            // Ticking the box stores this portal's position as DefaultPortal.
            Assert.Equal(Pos(p[0]), GeneralSettings.DefaultPortal.Value);
            p[0].Interact(Me, false, false);
            // The tick shows whether the open portal is the default.
            Assert.True(Tick.isOn);
            Use(p[1], "Bravo", 0); // unticked elsewhere: the default stays
            Assert.Equal(Pos(p[0]), GeneralSettings.DefaultPortal.Value);

            // d is away from A, so it gets the default portal as its destination as soon as it is
            // built; e is only 0.3 m from A.
            TeleportWorld d = Build("portal_corewood", 340f, 30f), e = Build("portal_wood", 310.3f, 10f);
            Assert.True(Zdo(d).GetBool("EPS_hasdest"));
            Near(Pos(p[0]), Zdo(d).GetVec3("EPS_dest", Vector3.zero));
            Assert.Equal("Name: (no name)\nDestination: <color=#F0DC82>>> </color>Home" + Use_, d.GetHoverText());
            Assert.False(Zdo(e).GetBool("EPS_hasdest")); // stands on the default portal

            Use(p[0], "Home", 0); // unticked on the default: cleared
            Assert.Equal(Vector3.zero, GeneralSettings.DefaultPortal.Value);
        });
    }

    [Fact]
    public void Directory_refresh_change_At_Nearest_and_client_request()
    {
        // changed counts Changed events across the whole Scene, including the refresh that first
        // records the three portals.
        int changed = 0;
        Action count = () => changed++;
        PortalDirectory.Changed += count;
        try
        {
            Scene(p =>
            {
                // At finds the record by position; C's yaw and prefab hash come from the built
                // portal.
                PortalRecord c = PortalDirectory.At(Pos(p[2]));
                Assert.True(changed > 0);
                Assert.Equal(90f, c.Yaw, 1);
                Assert.Equal("portal_corewood".GetStableHashCode(), c.PrefabHash);
                changed = 0;
                World.Seconds(2.1f);
                Assert.Equal(0, changed); // nothing differs: nothing sent

                // At matches within a radius between 0.45 and 0.55 m.
                Assert.Same(c, PortalDirectory.At(Pos(p[2]) + new Vector3(0.45f, 0f, 0f)));
                Assert.Null(PortalDirectory.At(Pos(p[2]) + new Vector3(0.55f, 0f, 0f)));
                // Nearest ignores height: 50 m up and 3 m across is found with radius 3.1 but not
                // 2.9.
                Assert.Same(c, PortalDirectory.Nearest(Pos(p[2]) + new Vector3(0f, 50f, 3f), 3.1f));
                Assert.Null(PortalDirectory.Nearest(Pos(p[2]) + new Vector3(0f, 0f, 3f), 2.9f));
                // From (345, 35), B is about 7.1 m away, closer than A or C, so it is returned.
                Assert.Same(PortalDirectory.At(Pos(p[1])), PortalDirectory.Nearest(new Vector3(345f, 0f, 35f), 100f));

                PortalDirectory.RequestChange(Pos(p[0]), "Alpha", true, Pos(p[1]));
                // On the server the request applies at once and raises Changed exactly once.
                Assert.Equal(1, changed);
                PortalRecord a = PortalDirectory.At(Pos(p[0]));
                Assert.True(a.Name == "Alpha" && a.HasDestination && a.Destination == Pos(p[1]));

                p[1].SetText("Bravo"); // the game's rename, and a removal
                UnityEngine.Object.Destroy(p[2].gameObject);
                World.Frames(1);
                // The game's rename only reaches the directory on the next refresh, so the name is
                // still empty one frame later.
                Assert.Equal("", PortalDirectory.At(Pos(p[1])).Name);
                World.Seconds(2.1f);
                Assert.Equal("Bravo", PortalDirectory.At(Pos(p[1])).Name);
                Assert.Null(PortalDirectory.At(new Vector3(390f, 0f, 70f)));

                byte[] sent = null; // a client sends its change to the server
                // With m_isServer false, RequestChange sends EPS_PortalChange instead of applying
                // it; the handler registered here captures the payload, and Start runs again once
                // server mode is back.
                ZNet.instance.m_isServer = false;
                ZRoutedRpc.instance.Register<ZPackage>("EPS_PortalChange", (sender, package) => sent = package.GetArray());
                try { PortalDirectory.RequestChange(Pos(p[1]), "Delta", false, Vector3.zero); }
                finally { ZNet.instance.m_isServer = true; PortalDirectory.Start(); }
                // Nothing changed locally; replaying the captured package through the server's RPC
                // applies the rename.
                Assert.Equal("Bravo", Zdo(p[1]).GetString("tag"));
                ZRoutedRpc.instance.InvokeRoutedRPC("EPS_PortalChange", new ZPackage(sent));
                Assert.Equal("Delta", Zdo(p[1]).GetString("tag"));
                Assert.Equal("Delta", PortalDirectory.At(Pos(p[1])).Name);
            });
        }
        finally { PortalDirectory.Changed -= count; }
    }
}
