// The start: does the host's part and no more. It starts the stand-in game's world as a local
// game, loads the plugin as BepInEx's chainloader does, raises Jotunn's events, starts the console
// and runs frames. Each line on standard input is run as a console line.
using System.IO;
using BepInEx;
using ExtendedPortalSystem;
using Jotunn.Managers;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
Directory.CreateDirectory(Paths.ConfigPath);
string configFile = Path.Combine(Paths.ConfigPath, ExtendedPortalSystemPlugin.PluginId + ".cfg");
if (!File.Exists(configFile))
{
    // A first start logs everything, so the start can be followed; the setting stays in the file.
    File.WriteAllText(configFile, "[0 - General]\nLogLevel = Debug\n");
}

StandInWorld.Start();
GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<ExtendedPortalSystemPlugin>();
PrefabManager.RaiseVanillaPrefabsAvailable();
PieceManager.RaisePiecesRegistered();
StandInWorld.StartConsole();
RunFrames(10);

string line;
while ((line = System.Console.In.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    global::Console.instance.TryRunCommand(line);
    RunFrames(10);
}

Object.DestroyImmediate(manager);
return 0;

static void RunFrames(int count)
{
    for (int i = 0; i < count; i++) StandInEngine.Frame();
}
