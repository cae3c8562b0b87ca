/*
 * Starts one shared game world on first use and offers helpers to advance it by frames or seconds
 * and to capture log lines. Ensure runs its setup once, guarded by _started, and every test
 * constructor calls it; test parallelization is off for the assembly because all tests change this
 * single static world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using ExtendedPortalSystem;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtendedPortalSystem.Tests
{
    /// <summary>
    /// The one stand-in world every test shares, started as examples/Host starts it: the world as
    /// a local game, the plugin on its GameObject, Jotunn's events, the console, then frames.
    /// </summary>
    internal static class World
    {
        internal static readonly List<string> Log = new List<string>();
        internal static string ConfigFile;
        internal static ExtendedPortalSystemPlugin Plugin;
        private static bool _started;

        internal static void Ensure()
        {
            if (_started) return;
            _started = true;
            // Each log event becomes "Level: text", the form tests match with StartsWith; the lock
            // keeps Log consistent with the reads in Logged.
            ManualLogSource.LogEvent += (level, source, text) => { lock (Log) Log.Add(level + ": " + text); };
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "eps-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            ConfigFile = Path.Combine(Paths.ConfigPath, ExtendedPortalSystemPlugin.PluginId + ".cfg");
            // The config is seeded before the plugin exists, so the plugin starts with debug
            // logging and writes its own sections into this same file.
            File.WriteAllText(ConfigFile, "[0 - General]\nLogLevel = Debug\n");

            StandInWorld.Start();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<ExtendedPortalSystemPlugin>();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PieceManager.RaisePiecesRegistered();
            StandInWorld.StartConsole();
            Frames(10);
        }

        internal static void Frames(int count)
        {
            for (int i = 0; i < count; i++) StandInEngine.Frame();
        }

        /// <summary>
        /// Rounds up at 0.02 s per frame: 0.15 s is 7.5 frames, so 8.
        /// </summary>
        internal static void Seconds(float seconds) => Frames((int)Math.Ceiling(seconds / 0.02f));

        /// <summary>The lines logged while the action ran.</summary>
        internal static List<string> Logged(Action action)
        {
            int from;
            lock (Log) from = Log.Count;
            action();
            // Only lines added after the count was taken are returned, so earlier log lines never
            // leak into a test's result.
            lock (Log) return Log.GetRange(from, Log.Count - from);
        }
    }
}
