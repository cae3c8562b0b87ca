// Stand-in for the game (the world, its systems and its vanilla content), written for this project's tests; it is not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

// Stand-in only: what the game does when a world starts, and a player's own acts.
public static class StandInWorld
{
    public const string PlayerName = "Ragnar";
    public static GameObject PrefabRoot { get; private set; }
    public static Character Animal { get; private set; }
    public static Vagon Cart { get; private set; }
    private static ZNetScene s_scene;

    private static readonly (string Prefab, string Token, string Text, bool Teleportable)[] Items =
    {
        ("Wood", "$item_wood", "Wood", true), ("Stone", "$item_stone", "Stone", true),
        ("FineWood", "$item_finewood", "Fine wood", true), ("RoundLog", "$item_roundlog", "Core wood", true),
        ("ElderBark", "$item_elderbark", "Ancient bark", true), ("GreydwarfEye", "$item_greydwarfeye", "Greydwarf eye", true),
        ("SurtlingCore", "$item_surtlingcore", "Surtling core", true), ("Obsidian", "$item_obsidian", "Obsidian", true),
        ("BlackMarble", "$item_blackmarble", "Black marble", true), ("BlackCore", "$item_blackcore", "Black core", true),
        ("CopperOre", "$item_copperore", "Copper ore", false), ("Copper", "$item_copper", "Copper", false),
        ("TinOre", "$item_tinore", "Tin ore", false), ("Tin", "$item_tin", "Tin", false),
        ("Bronze", "$item_bronze", "Bronze", false), ("IronScrap", "$item_ironscrap", "Scrap iron", false),
        ("Iron", "$item_iron", "Iron", false), ("SilverOre", "$item_silverore", "Silver ore", false),
        ("Silver", "$item_silver", "Silver", false), ("BlackMetalScrap", "$item_blackmetalscrap", "Black metal scrap", false),
        ("BlackMetal", "$item_blackmetal", "Black metal", false), ("FlametalNew", "$item_flametal", "Flametal", false)
    };

    private static readonly (string Prefab, string Token, string Text)[] Stations =
    {
        ("piece_workbench", "$piece_workbench", "Workbench"), ("piece_cauldron", "$piece_cauldron", "Cauldron"),
        ("forge", "$piece_forge", "Forge"), ("piece_artisanstation", "$piece_artisanstation", "Artisan table"),
        ("piece_stonecutter", "$piece_stonecutter", "Stonecutter"), ("piece_magetable", "$piece_magetable", "Galdr table"),
        ("blackforge", "$piece_blackforge", "Black forge"), ("piece_preparationtable", "$piece_preparationtable", "Food preparation table"),
        ("piece_MeadCauldron", "$piece_MeadCauldron", "Mead ketill")
    };

    private static readonly (string Token, string Text)[] Texts =
    {
        ("piece_portal", "Portal"), ("piece_portal_description", "Travel to the portal that carries the same tag."),
        ("piece_portal_tag", "Tag"), ("piece_portal_settag", "Set tag"), ("piece_portal_connected", "Connected"),
        ("piece_portal_unconnected", "Not connected"), ("KEY_Use", "E"), ("menu_ok", "OK"), ("menu_cancel", "Cancel"),
        ("chat_entertext", "Write something..."), ("msg_noteleport", "You can't teleport carrying those items"),
        ("enemy_wolf", "Wolf"), ("tool_cart", "Cart"), ("piece_woodwall", "Wood wall"), ("piece_woodfloor", "Wood floor")
    };

    // The game's English texts, tokens without the $.
    internal static IEnumerable<KeyValuePair<string, string>> EnglishTexts() =>
        Items.Select(i => (i.Token, i.Text)).Concat(Stations.Select(s => (s.Token, s.Text))).Concat(Texts)
            .Select(t => new KeyValuePair<string, string>(t.Item1.TrimStart('$'), t.Item2));

    // Starts a local game (this process is the server) with the vanilla content, a player at the
    // origin, a tamed wolf following the player and a cart hitched to the player. MonoBehaviour
    // Start methods (Game.Start, Minimap.Start) run at the first StandInEngine.Frame.
    public static void Start()
    {
        if (PrefabRoot != null) return;
        StandInEngine.DefineLayer(9, "character");
        StandInEngine.DefineLayer(10, "piece");
        StandInEngine.DefineLayer(11, "terrain");
        StandInEngine.DefineLayer(15, "static_solid");
        StandInEngine.DefineLayer(20, "Default_small");
        StandInEngine.DefineLayer(28, "vehicle");
        StandInEngine.DefineTag("snappoint");

        PrefabRoot = new GameObject("_StandInPrefabs");
        PrefabRoot.SetActive(false);
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        s_scene = main.AddComponent<ZNetScene>();
        ObjectDB db = main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        new WorldGenerator();
        Localization.instance.SetupLanguage("English");
        PieceTable hammer = MakeContent(db);
        main.AddComponent<Game>();

        new GameObject("Hud", typeof(RectTransform)).AddComponent<Hud>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>().m_icons = MapIcons();
        new GameObject("Chat").AddComponent<Chat>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        new GameObject("TextInput", typeof(RectTransform)).AddComponent<TextInput>();

        Player player = Object.Instantiate(s_scene.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
        player.m_nview.GetZDO().Set("playerName", PlayerName);
        player.m_nview.GetZDO().Set("playerID", ZNet.GetUID());
        Player.m_localPlayer = player;
        player.m_buildPieces = hammer;
        player.UpdateAvailablePiecesList();

        Animal = Object.Instantiate(s_scene.GetPrefab("Wolf"), new Vector3(2f, 0f, -2f), Quaternion.identity).GetComponent<Character>();
        Animal.SetTamed(true);
        Animal.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
        Cart = Object.Instantiate(s_scene.GetPrefab("Cart"), new Vector3(0f, 0f, -2f), Quaternion.identity).GetComponent<Vagon>();
        Cart.Interact(player, false, false);
    }

    // The game's console, with its commands set up (Terminal.InitTerminal).
    public static void StartConsole()
    {
        if (Console.instance == null) new GameObject("Console").AddComponent<Console>();
        Terminal.InitTerminal();
    }

    // The local player builds a piece: the registered prefab is instantiated (which gives it a
    // ZDO), then the piece learns its creator.
    public static GameObject Build(string prefabName, Vector3 position, float yaw)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null) throw new ArgumentException("No prefab named " + prefabName + " is registered.");
        // No resources are taken and no placement rules are checked here, unlike the game when a
        // player places a piece.
        GameObject built = Object.Instantiate(prefab, position, Quaternion.Euler(0f, yaw, 0f));
        Piece piece = built.GetComponent<Piece>();
        if (piece != null && Player.m_localPlayer != null) piece.SetCreator(Player.m_localPlayer.GetPlayerID());
        return built;
    }

    // The local player walks into the portal: it stands in the trigger, and the trigger's
    // OnTriggerEnter gets the player's collider.
    public static void StepInto(TeleportWorld portal)
    {
        Player player = Player.m_localPlayer;
        TeleportWorldTrigger trigger = portal.GetComponentInChildren<TeleportWorldTrigger>(true);
        Vector3 spot = trigger.transform.position;
        spot.y = portal.transform.position.y;
        player.transform.position = spot;
        Rigidbody body = player.GetComponent<Rigidbody>();
        if (body != null) body.position = spot;
        // Unity's physics would call OnTriggerEnter once the player's collider overlaps the
        // trigger's; here it is called by reflection straight away. DoNotWrapExceptions makes an
        // exception thrown inside arrive as itself, not wrapped in a TargetInvocationException.
        typeof(TeleportWorldTrigger).GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(trigger, BindingFlags.DoNotWrapExceptions, null, new object[] { player.GetComponent<Collider>() }, null);
    }

    // The game saves the player's profile, with the map data.
    public static void SaveGame()
    {
        if (Minimap.instance != null) Minimap.instance.SaveMapData();
    }

    internal static GameObject UiObject(string name, Transform parent, Vector2 size, params Type[] components)
    {
        GameObject go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = size;
        return go;
    }

    private static Texture2D Pixels(string name, int size, Color colour, bool disc)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
        Color32[] pixels = new Color32[size * size];
        float r = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x + 0.5f - r, dy = y + 0.5f - r;
                pixels[y * size + x] = !disc || dx * dx + dy * dy <= r * r ? (Color32)colour : new Color32(0, 0, 0, 0);
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }

    internal static Sprite Disc(string name, Color colour, int size)
    {
        Sprite sprite = Sprite.Create(Pixels(name, size, colour, true), new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    private static List<Minimap.SpriteData> MapIcons()
    {
        Minimap.PinType[] types = (Minimap.PinType[])Enum.GetValues(typeof(Minimap.PinType));
        return types.Where(t => t != Minimap.PinType.None).Select(t => new Minimap.SpriteData
        {
            m_name = t,
            m_icon = Disc("mapicon_" + t.ToString().ToLowerInvariant(), Color.HSVToRGB((int)t / (float)types.Length, 0.7f, 1f), 8)
        }).ToList();
    }

    // A prefab: built under the inactive root, so its scripts do not wake up, and registered with the game.
    private static GameObject Prefab(string name, int layer = 0)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(PrefabRoot.transform, false);
        go.layer = layer;
        go.AddComponent<ZNetView>();
        s_scene.m_prefabs.Add(go);
        s_scene.m_namedPrefabs[name.GetStableHashCode()] = go;
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        go.layer = parent.layer;
        return go;
    }

    private static void Box(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    private static Material Coloured(string name, Color colour)
    {
        Material material = new Material(Shader.Find("Standard")) { name = name };
        material.SetColor("_Color", colour);
        return material;
    }

    private static GameObject MakePiece(string name, string token, float health, CraftingStation station, Dictionary<string, ItemDrop> items, params (string Item, int Amount)[] cost)
    {
        GameObject go = Prefab(name, LayerMask.NameToLayer("piece"));
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_craftingStation = station;
        piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = items[c.Item], m_amount = c.Amount, m_recover = true }).ToArray();
        go.AddComponent<WearNTear>().m_health = health;
        return go;
    }

    private static PieceTable MakeContent(ObjectDB db)
    {
        Dictionary<string, ItemDrop> items = new Dictionary<string, ItemDrop>();
        foreach (var item in Items)
        {
            GameObject go = Prefab(item.Prefab);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = item.Token;
            // Every item stacks to 50 here; in the game the ores and metals stack lower.
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            drop.m_itemData.m_shared.m_teleportable = item.Teleportable;
            drop.m_itemData.m_dropPrefab = go;
            db.m_items.Add(go);
            items[item.Prefab] = drop;
        }

        Dictionary<string, GameObject> stations = new Dictionary<string, GameObject>();
        foreach (var station in Stations)
        {
            // Every station costs 10 wood and needs no station here, while in the game the forge,
            // stonecutter and black forge cost other materials.
            GameObject go = MakePiece(station.Prefab, station.Token, 1000f, null, items, ("Wood", 10));
            go.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
            go.AddComponent<CraftingStation>().m_name = station.Token;
            Box(go, new Vector3(0f, 0.75f, 0f), new Vector3(2f, 1.5f, 1f));
            stations[station.Prefab] = go;
        }
        CraftingStation workbench = stations["piece_workbench"].GetComponent<CraftingStation>();

        GameObject wall = MakePiece("woodwall", "$piece_woodwall", 200f, workbench, items, ("Wood", 2));
        Box(wall, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f));
        GameObject floor = MakePiece("wood_floor", "$piece_woodfloor", 200f, workbench, items, ("Wood", 2));
        Box(floor, new Vector3(0f, -0.1f, 0f), new Vector3(2f, 0.2f, 2f));
        GameObject portal = MakePortal(workbench, items);

        PieceTable table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        table.transform.SetParent(PrefabRoot.transform, false);
        table.m_pieces.AddRange(new[] { stations["piece_workbench"], wall, floor, portal, stations["forge"], stations["piece_stonecutter"], stations["blackforge"] });

        GameObject player = Prefab("Player", LayerMask.NameToLayer("character"));
        player.AddComponent<Rigidbody>();
        player.AddComponent<CapsuleCollider>();
        player.AddComponent<Player>().m_name = "Human";

        GameObject wolf = Prefab("Wolf", LayerMask.NameToLayer("character"));
        wolf.AddComponent<Rigidbody>();
        wolf.AddComponent<CapsuleCollider>();
        wolf.AddComponent<Character>().m_name = "$enemy_wolf";
        wolf.AddComponent<MonsterAI>();

        GameObject cart = Prefab("Cart", LayerMask.NameToLayer("vehicle"));
        cart.AddComponent<Rigidbody>();
        Box(cart, new Vector3(0f, 0.7f, 0f), new Vector3(1.6f, 1.2f, 2.6f));
        cart.AddComponent<Vagon>();
        cart.AddComponent<Container>().m_name = "$tool_cart";
        return table;
    }

    // portal_wood: a frame (two posts) with a textured model renderer that glows when paired, the
    // orange effect _target_found_red (four particle systems and a light), and the trigger.
    private static GameObject MakePortal(CraftingStation workbench, Dictionary<string, ItemDrop> items)
    {
        GameObject go = MakePiece("portal_wood", "$piece_portal", 400f, workbench, items, ("FineWood", 20), ("GreydwarfEye", 10), ("SurtlingCore", 2));
        go.GetComponent<Piece>().m_description = "$piece_portal_description";
        go.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
        Box(go, new Vector3(-1.4f, 1.6f, 0f), new Vector3(0.4f, 3.2f, 0.4f));
        Box(go, new Vector3(1.4f, 1.6f, 0f), new Vector3(0.4f, 3.2f, 0.4f));

        GameObject model = Child(go, "model", new Vector3(0f, 1.6f, 0f));
        model.transform.localScale = new Vector3(3.2f, 3.2f, 0.4f);
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        Color wood = new Color(0.55f, 0.36f, 0.2f);
        Material frame = Coloured("portal_wood", wood);
        frame.SetTexture("_MainTex", Pixels("portal_wood_d", 8, wood, false));
        frame.SetColor("_EmissionColor", Color.black);
        renderer.sharedMaterial = frame;

        Color orange = new Color(1f, 0.48f, 0f);
        GameObject effect = Child(go, "_target_found_red", new Vector3(0f, 1.6f, 0f));
        foreach (string name in new[] { "Particle System", "Black Suck", "Blue Flames", "Suck Particles" })
        {
            Color colour = name == "Black Suck" ? new Color(0.35f, 0.17f, 0f) : orange;
            GameObject fx = Child(effect, name, Vector3.zero);
            ParticleSystem particles = fx.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.startColor = new ParticleSystem.MinMaxGradient(colour);
            ParticleSystemRenderer fxRenderer = fx.GetComponent<ParticleSystemRenderer>();
            if (fxRenderer == null) fxRenderer = fx.AddComponent<ParticleSystemRenderer>();
            fxRenderer.sharedMaterial = Coloured(name, colour);
        }
        Light light = Child(effect, "Point light", new Vector3(0f, 0f, 0.5f)).AddComponent<Light>();
        light.type = LightType.Point;
        light.color = orange;
        light.range = 6f;
        effect.SetActive(false);

        GameObject trigger = Child(go, "trigger", new Vector3(0f, 1.5f, 0f));
        BoxCollider area = trigger.AddComponent<BoxCollider>();
        area.isTrigger = true;
        area.size = new Vector3(2.4f, 3f, 1.2f);
        TeleportWorldTrigger enter = trigger.AddComponent<TeleportWorldTrigger>();

        TeleportWorld teleport = go.AddComponent<TeleportWorld>();
        teleport.m_model = renderer;
        teleport.m_target_found = effect;
        enter.m_teleportWorld = teleport;
        return go;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public static bool m_noMap;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_noMap = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("nomap");
    }

    // The server pairs portals every frame.
    private void Update()
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) ZDOMan.instance.ConnectPortals();
    }
}

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => m_instance = this;
    /// <summary>
    /// This searches m_items by name on every call, so an item added to the list at any time is
    /// found at once. The game looks names up by their stable hash in a table that is filled when
    /// it registers its items.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem m_instance;
    public static ZoneSystem instance => m_instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => m_instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
}

public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class WorldGenerator
{
    private static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
        Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands
    };
    private static WorldGenerator m_instance;
    public static WorldGenerator instance => m_instance;

    internal WorldGenerator() { m_instance = this; }

    // Stand-in rule: rings of 1000 m around the world centre on the ground plane (x, z): Meadows,
    // BlackForest, Swamp, Mountain, Plains, Mistlands; from 6000 m out AshLands in the south
    // (z < 0) and DeepNorth in the north.
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        // Unlike the game's generator, which shapes biomes with noise from the world seed, this
        // depends on distance and the sign of z alone. For example, (1500, 0, -200) lies about
        // 1513 m out, which is ring 1, so BlackForest. (0, 0, -7000) is ring 7, past the table,
        // and z is below 0, so AshLands.
        int ring = (int)(Mathf.Sqrt(point.x * point.x + point.z * point.z) / 1000f);
        return ring < Rings.Length ? Rings[ring] : point.z < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }
}
