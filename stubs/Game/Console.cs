// Stand-in for the game (console, chat, localization), written for this project's tests; it is not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    // Args holds the words of the line, the command first.
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    // A command registers itself under its lower-cased name.
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke() ?? new List<string>();
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (KeyValuePair<string, ConsoleCommand> command in commands) args.Context.AddString(command.Key + " - " + command.Value.Description);
        });
    }

    /// <summary>
    /// Lines go to standard output; the game's terminal adds them to its own on-screen text
    /// instead.
    /// </summary>
    public void AddString(string text) => System.Console.Out.WriteLine(text);

    // The line's first word is looked up exactly as typed.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // A command with IsCheat runs like any other, and skipAllowedCheck is not read; the game
        // refuses cheat commands unless cheats are enabled, and it lower-cases the first word
        // before the lookup.
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0], out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        try { command.RunAction(args); }
        catch (Exception e) { AddString("Error running " + args[0] + ": " + e); }
    }
}

public class Console : Terminal
{
    private static Console m_instance;
    public static Console instance => m_instance;

    private void Awake() => m_instance = this;
    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    private static Chat m_instance;
    public static Chat instance => m_instance;

    private void Awake() => m_instance = this;

    // A ping shows a Ping pin with the local player's name on the map.
    public void SendPing(Vector3 position)
    {
        // Only the local map gets the pin; the game sends the ping to every peer as a routed chat
        // message, and each of them adds the pin.
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        if (Minimap.instance != null) Minimap.instance.AddPin(position, Minimap.PinType.Ping, name, false, false);
    }
}

public class Localization
{
    private static readonly Regex Word = new Regex(@"\$([A-Za-z0-9_]+)");
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        // The language argument is not read, so every call loads the same English texts; the game
        // loads the chosen language's translations.
        m_translations.Clear();
        foreach (KeyValuePair<string, string> word in StandInWorld.EnglishTexts()) m_translations[word.Key] = word.Value;
        return true;
    }

    public void AddWord(string key, string value) => m_translations[key] = value;

    // Each $token is replaced by its text; an unknown one shows as [token].
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Word.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
    }
}
