// Stand-in for Jotunn (entities), written for this project's tests; it is not Jotunn's code.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public bool FixReference { get; set; }
        internal PieceConfig Config { get; }

        // The config is applied when the piece is registered with the game (see PieceManager).
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            FixReference = fixReference;
            // A null config becomes an empty PieceConfig here. Jotunn's constructor reads the
            // config's table and category and applies it straight away, so a null config fails
            // there.
            Config = pieceConfig ?? new PieceConfig();
            PieceTable = Config.PieceTable;
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public class CustomLocalization
    {
        // language -> token (without $) -> text
        private readonly Dictionary<string, Dictionary<string, string>> _texts =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public void AddTranslation(string language, string token, string text)
        {
            if (!_texts.TryGetValue(language, out var words)) _texts[language] = words = new Dictionary<string, string>();
            words[token.TrimStart('$')] = text;
            LocalizationManager.Feed(language, token.TrimStart('$'), text);
        }

        // fileContent: one flat JSON object of strings, {"token": "text", ...}
        public void AddJsonFile(string language, string fileContent)
        {
            var words = JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent) ?? throw new FormatException("no JSON object");
            foreach (var pair in words) AddTranslation(language, pair.Key, pair.Value);
        }

        internal IReadOnlyDictionary<string, string> Texts(string language) =>
            _texts.TryGetValue(language, out var words) ? words : new Dictionary<string, string>();
    }
}
