using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// The console command EPS: "EPS icons [prefab ...] [-part ...]" renders the portal icons.
    /// </summary>
    internal sealed class PortalIconCommand : ConsoleCommand
    {
        private const string Usage = "Usage: EPS icons [prefab ...] [-part ...]  renders portal icons to exported_icons; "
            + "parts to leave out: effects, light, frameglow, all or an effect child's name.";

        public override string Name => "EPS";

        public override string Help => "Extended Portal System: " + Usage;

        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new PortalIconCommand());
        }

        public override void Run(string[] args)
        {
            if (args.Length == 0 || !args[0].Equals("icons", StringComparison.OrdinalIgnoreCase))
            {
                Console.instance.Print(Usage);
                return;
            }

            List<string> prefabs = new List<string>();
            List<string> parts = new List<string>();
            bool named = false;
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith("-"))
                {
                    parts.Add(PortalVisuals.NormaliseName(args[i].Substring(1)));
                }
                else
                {
                    named = true;
                    PortalVisualSettings.Look look = PortalVisualSettings.Find(args[i]);
                    if (look != null) prefabs.Add(look.PrefabName);
                    else Console.instance.Print(args[i] + ": the portal does not exist in this game.");
                }
            }
            // Only unknown names were given: nothing is left to render.
            if (named && prefabs.Count == 0) return;

            foreach (string line in PortalIcons.Generate(prefabs, PortalVisualSettings.IconRotation, parts))
            {
                Console.instance.Print(line);
            }
        }
    }
}
