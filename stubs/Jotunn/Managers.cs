// Stand-in for Jotunn (managers), written for this project's tests; it is not Jotunn's code.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    internal static class Shared
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
        private static readonly Harmony Harmony = new Harmony("com.jotunn.jotunn");

        // Each handler runs on its own; an exception is logged and the others still run.
        internal static void SafeInvoke(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
            {
                try { handler(); }
                catch (Exception e) { Log.LogError($"Exception in a {name} handler ({handler.Method.DeclaringType?.Name}.{handler.Method.Name}): {e}"); }
            }
        }

        internal static void Postfix(Type target, string method, Type owner, string postfix) =>
            Harmony.Patch(AccessTools.Method(target, method), postfix: new HarmonyMethod(AccessTools.Method(owner, postfix)));
    }

    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;
        // Stand-in: the host calls this where Jotunn would raise the event.
        public static void RaiseVanillaPrefabsAvailable() => Shared.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        private readonly Dictionary<string, GameObject> _custom = new Dictionary<string, GameObject>();
        private GameObject _container;

        // Custom prefabs first, then the game's network prefabs and items, by exact name.
        public GameObject GetPrefab(string name)
        {
            // Only custom clones, ZNetScene prefabs and ObjectDB items are searched here, so any
            // other loaded prefab gives null; Jotunn's own GetPrefab also looks through its cache
            // of every loaded prefab.
            if (string.IsNullOrEmpty(name)) return null;
            if (_custom.TryGetValue(name, out GameObject custom) && custom != null) return custom;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs.Find(p => p != null && p.name == name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.m_items.Find(p => p != null && p.name == name);
            return found;
        }

        // The clone lives under an inactive container, so its scripts do not wake up.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (_custom.TryGetValue(name, out GameObject existing) && existing != null)
            {
                Shared.Log.LogWarning($"A prefab named {name} already exists; not cloned again.");
                return null;
            }
            GameObject original = GetPrefab(baseName);
            if (original == null)
            {
                Shared.Log.LogWarning($"Could not clone {baseName}: no such prefab.");
                return null;
            }
            if (_container == null)
            {
                _container = new GameObject("Jotunn prefab container");
                _container.SetActive(false);
            }
            GameObject clone = Object.Instantiate(original, _container.transform);
            clone.name = name;
            _custom[name] = clone;
            return clone;
        }
    }

    public class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance => _instance ??= new PieceManager();

        public static event Action OnPiecesRegistered;

        // Stand-in: the host calls this where Jotunn would. Pieces added so far are registered
        // with the game first, then the event is raised; pieces added later are registered at once.
        public static void RaisePiecesRegistered()
        {
            foreach (CustomPiece piece in Instance._pieces.Where(p => !Instance._registered.Contains(p)).ToList()) Instance.Register(piece);
            Instance._piecesRegistered = true;
            Shared.SafeInvoke(OnPiecesRegistered, nameof(OnPiecesRegistered));
        }

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        private readonly HashSet<CustomPiece> _registered = new HashSet<CustomPiece>();
        private bool _piecesRegistered;

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || customPiece.Piece == null)
            {
                Shared.Log.LogWarning("AddPiece: the piece has no prefab with a Piece component.");
                return false;
            }
            if (_pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Shared.Log.LogWarning($"A piece named {customPiece.PiecePrefab.name} was already added.");
                return false;
            }
            _pieces.Add(customPiece);
            if (_piecesRegistered) Register(customPiece);
            return true;
        }

        private void Register(CustomPiece custom)
        {
            _registered.Add(custom);
            PieceConfig config = custom.Config;
            Piece piece = custom.Piece;
            GameObject prefab = custom.PiecePrefab;

            // A category name that is not one of the game's own is ignored here, and the prefab
            // keeps the category it already had; Jotunn instead creates a new custom category tab
            // for such a name.
            if (Enum.TryParse(config.Category ?? "", true, out Piece.PieceCategory category)) piece.m_category = category;
            piece.m_allowedInDungeons = config.AllowedInDungeons;
            var requirements = new List<Piece.Requirement>();
            foreach (RequirementConfig req in config.Requirements ?? new RequirementConfig[0])
            {
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(req.Item) : null;
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) { Shared.Log.LogWarning($"{prefab.name}: requirement item {req.Item} not found."); continue; }
                requirements.Add(new Piece.Requirement { m_resItem = drop, m_amount = req.Amount, m_recover = req.Recover });
            }
            piece.m_resources = requirements.ToArray();

            // The table is found only by its exact game object name, so a config must give the
            // full table object name; Jotunn also accepts short tool names such as Hammer or
            // Cultivator and maps them to the game's tables.
            PieceTable table = Resources.FindObjectsOfTypeAll<PieceTable>().FirstOrDefault(t => t.gameObject.name == config.PieceTable);
            if (table == null) Shared.Log.LogWarning($"{prefab.name}: piece table {config.PieceTable} not found.");
            else if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);

            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();
        private const string GameLanguage = "English";

        private LocalizationManager()
        {
            // A Localization set up later gets the English texts, then those of its language.
            Shared.Postfix(typeof(Localization), "SetupLanguage", typeof(LocalizationManager), nameof(AfterSetupLanguage));
        }

        public CustomLocalization GetLocalization() => _localization;

        internal static void Feed(string language, string token, string text)
        {
            if (string.Equals(language, GameLanguage, StringComparison.OrdinalIgnoreCase) && Localization.instance != null)
                Localization.instance.AddWord(token, text);
        }

        private static void AfterSetupLanguage(Localization __instance, string language)
        {
            foreach (string lang in new[] { GameLanguage, language }.Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (var pair in Instance._localization.Texts(lang)) __instance.AddWord(pair.Key, pair.Value);
        }
    }

    public class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance => _instance ??= new CommandManager();

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        private CommandManager()
        {
            // Registered at once (the game's command table is static) and again whenever the console initialises.
            Shared.Postfix(typeof(Terminal), "InitTerminal", typeof(CommandManager), nameof(AfterInitTerminal));
        }

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || _commands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Shared.Log.LogWarning("Console command " + cmd?.Name + " is null or already added.");
                return;
            }
            _commands.Add(cmd);
            Register(cmd);
        }

        private static void AfterInitTerminal()
        {
            foreach (ConsoleCommand cmd in Instance._commands) Register(cmd);
        }

        // The game's command registers itself under its lower-cased name; args are the words after it.
        private static void Register(ConsoleCommand cmd) =>
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()),
                optionsFetcher: () => cmd.CommandOptionList());
    }
}
