/*
 * Plugin entry point that wires the mod together. Awake binds every portal setting with saving
 * suspended, loads translations, hooks portal creation, piece registration and marker syncing to
 * library events, registers a chat command, applies the Harmony patches and starts a config
 * watcher. Update then drives each subsystem's per-frame work in a fixed order, and OnDestroy
 * stops the watcher and writes the config.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ExtendedPortalSystem
{
    [BepInPlugin(PluginId, DisplayName, Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("randyknapp.mods.advancedportals")]
    [BepInIncompatibility("yay.spikehimself.xportal")]
    [BepInIncompatibility("org.bepinex.plugins.targetportal")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class ExtendedPortalSystemPlugin : BaseUnityPlugin
    {
        public const string PluginId = "QuaneLix.ExtendedPortalSystem";
        public const string ModName = "ExtendedPortalSystem";
        public const string DisplayName = "Extended Portal System";
        public const string Author = "QuaneLix";
        public const string Version = "1.0.1";

        private Harmony _harmony;
        private ConfigWatcher _configWatcher;

        internal static ExtendedPortalSystemPlugin Instance { get; private set; }

        private void Awake()
        {
            // Set before anything else, since later code, such as the companion coroutine, is
            // started through this instance.
            Instance = this;
            Log.Initialize(Logger);

            // Bind every entry first and write the file once.
            Config.SaveOnConfigSet = false;
            PortalManager.Initialize(Config);
            Config.SaveOnConfigSet = true;
            Config.Save();

            // Info.Location is the plugin's assembly path, so translations are looked up in the
            // folder that holds the assembly.
            LocalizationLoader.Load(Path.GetDirectoryName(Info.Location), ModName);

            PrefabManager.OnVanillaPrefabsAvailable += PortalManager.CreateCustomPortals;
            PieceManager.OnPiecesRegistered += PortalManager.OnPiecesRegistered;
            PortalDirectory.Changed += PortalMarkers.Sync;
            PortalIconCommand.Register();

            _harmony = new Harmony(PluginId);
            ApplyPatches();

            // Last step of Awake; if an earlier step throws, the null-conditional calls in Update
            // and OnDestroy skip the missing watcher.
            _configWatcher = new ConfigWatcher(Config);
        }

        private void Update()
        {
            Deferred.Tick();
            _configWatcher?.Tick();
            ListWindow.Instance.Tick();
            MapMode.Tick();
            TeleportDiagnostics.Tick();
            PortalLoadingScreen.Tick();
        }

        private void OnDestroy()
        {
            _configWatcher?.Dispose();
            Config.Save();
        }

        // Each patch class is applied on its own, so one failing patch leaves the others active.
        private void ApplyPatches()
        {
            int failed = 0;
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                // Only types that carry the attribute themselves (inherit is false) are processed,
                // such as the teleport postfix class.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                {
                    continue;
                }
                try
                {
                    // The class processor resolves the class's target methods and patch methods;
                    // an exception is confined to this one class and counted.
                    _harmony.CreateClassProcessor(type).Patch();
                    Log.Debug("Patched " + type.Name);
                }
                catch (Exception e)
                {
                    failed++;
                    Log.Error(string.Format("Patch {0} failed and is NOT active: {1}", type.Name, e));
                }
            }
            Log.Info(failed == 0 ? "All patches applied." : string.Format("{0} patch(es) failed, see the errors above.", failed));
        }
    }
}
