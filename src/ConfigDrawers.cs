using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace ExtendedPortalSystem
{
    // Editors rendered in the configuration manager window for entries made of
    // several related values: the station gate and the activation cost.
    internal static class ConfigDrawers
    {
        private const string CustomLabel = "Custom";

        // Display name and prefab for each vanilla station.
        private static readonly Station[] Stations =
        {
            new Station("None", ""),
            new Station("Workbench", "piece_workbench"),
            new Station("Cauldron", "piece_cauldron"),
            new Station("Forge", "forge"),
            new Station("Artisan Table", "piece_artisanstation"),
            new Station("Stone Cutter", "piece_stonecutter"),
            new Station("Mage Table", "piece_magetable"),
            new Station("Black Forge", "blackforge"),
            new Station("Food Preparation Table", "piece_preparationtable"),
            new Station("Mead Kettle", "piece_MeadCauldron")
        };

        // Editor state of each entry.
        private static readonly Dictionary<ConfigEntryBase, StationState> StationStates = new Dictionary<ConfigEntryBase, StationState>();
        private static readonly Dictionary<ConfigEntryBase, CostState> CostStates = new Dictionary<ConfigEntryBase, CostState>();

        private sealed class Station
        {
            internal readonly string Label;
            internal readonly string Prefab;

            internal Station(string label, string prefab)
            {
                Label = label;
                Prefab = prefab;
            }
        }

        // A drop-down of the known stations plus a Custom field for any other prefab;
        // "None" stores an empty prefab.
        internal static void DrawStation(ConfigEntryBase entry)
        {
            // Trimmed before any comparison, so surrounding spaces never force Custom.
            string value = (entry.BoxedValue as string ?? string.Empty).Trim();
            if (!StationStates.TryGetValue(entry, out StationState state))
            {
                state = new StationState { Text = value, LastValue = value };
                StationStates[entry] = state;
            }
            // A change made outside the editor drops back to the presets.
            else if (state.LastValue != value)
            {
                state.LastValue = value;
                state.Text = value;
                state.CustomChosen = false;
            }

            Station current = FindStation(value);
            // Custom is shown by choice, or while the value matches no preset.
            bool custom = state.CustomChosen || current == null;
            // When not custom, current is non-null.
            string header = custom ? CustomLabel : current.Label;

            GUILayout.BeginVertical();

            // What the gate currently requires, with the list opened behind it.
            if (GUILayout.Button(header, GUILayout.ExpandWidth(true)))
            {
                state.Open = !state.Open;
            }

            if (state.Open)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                foreach (Station station in Stations)
                {
                    if (GUILayout.Button(station.Label))
                    {
                        state.Open = false;
                        state.CustomChosen = false;
                        SetStation(entry, state, station.Prefab);
                    }
                }
                if (GUILayout.Button(CustomLabel))
                {
                    state.Open = false;
                    state.CustomChosen = true;
                    // Opening Custom puts the current value in the text field for editing.
                    state.Text = value;
                }
                GUILayout.EndVertical();
            }

            // A prefab that has no row here: type it, a mod's workbench for instance.
            if (custom)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Prefab", GUILayout.Width(50f));
                // The control name holds the section, so focus is tracked per portal.
                string field = "EPS_station_" + entry.Definition.Section;
                GUI.SetNextControlName(field);
                state.Text = GUILayout.TextField(state.Text, GUILayout.ExpandWidth(true));
                GUILayout.EndHorizontal();

                // The text is taken when the field loses focus or on Enter.
                bool focused = GUI.GetNameOfFocusedControl() == field;
                if ((state.WasFocused && !focused) || (focused && EnterPressed()))
                {
                    SetStation(entry, state, state.Text.Trim());
                }
                state.WasFocused = focused;
            }
            else
            {
                state.WasFocused = false;
            }

            GUILayout.EndVertical();
        }

        private static Station FindStation(string prefab)
        {
            foreach (Station station in Stations)
            {
                // Case-insensitive, so "FORGE" shows the Forge preset.
                if (string.Equals(station.Prefab, prefab, StringComparison.OrdinalIgnoreCase))
                {
                    return station;
                }
            }
            return null;
        }

        private static void SetStation(ConfigEntryBase entry, StationState state, string prefab)
        {
            state.LastValue = prefab;
            state.Text = prefab;
            // The entry is written only when the value really changes.
            if ((entry.BoxedValue as string ?? string.Empty) != prefab)
            {
                entry.BoxedValue = prefab;
            }
        }

        // The recipe as rows of amount x item with a Recover toggle each, plus a remove and an
        // insert button per row, or a single insert button while there are no rows. A row with
        // no positive amount or with a separator in its item name is shown in red.
        internal static void DrawCost(ConfigEntryBase entry)
        {
            string value = entry.BoxedValue as string ?? string.Empty;
            if (!CostStates.TryGetValue(entry, out CostState state))
            {
                state = new CostState();
                CostStates[entry] = state;
            }
            // An edit made outside the editor re-reads the rows.
            if (state.Applied != value)
            {
                state.Rows = ParseCost(value);
                state.Applied = value;
            }

            string rowField = "EPS_cost_" + entry.Definition.Section + "_";
            bool changed = false;
            int removeAt = -1;
            int insertAfter = -1;
            Color normal = GUI.color;

            GUILayout.BeginVertical();
            for (int i = 0; i < state.Rows.Count; i++)
            {
                CostRow row = state.Rows[i];

                GUILayout.BeginHorizontal();
                // Blank rows are not marked red; they are dropped when the recipe is written.
                GUI.color = row.IsBlank || row.IsValid ? normal : new Color(1f, 0.55f, 0.55f);
                GUI.SetNextControlName(rowField + i + "_amount");
                row.Amount = GUILayout.TextField(row.Amount, GUILayout.Width(45f));
                GUI.SetNextControlName(rowField + i + "_item");
                row.Item = GUILayout.TextField(row.Item, GUILayout.MinWidth(120f), GUILayout.ExpandWidth(true));
                GUI.color = normal;

                // Toggled returns immediately, so a change is written on the same frame.
                bool refund = GUILayout.Toggle(row.Refund, "Recover", GUILayout.Width(80f));
                if (refund != row.Refund)
                {
                    row.Refund = refund;
                    changed = true;
                }

                if (GUILayout.Button("x", GUILayout.Width(24f)))
                {
                    removeAt = i;
                }
                if (GUILayout.Button("+", GUILayout.Width(24f)))
                {
                    insertAfter = i;
                }
                GUILayout.EndHorizontal();
            }

            if (state.Rows.Count == 0)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("+", GUILayout.Width(24f)))
                {
                    insertAfter = -2;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();

            // Changes apply after the loop so the list is not altered while drawing. A removal
            // wins over an insertion in the same frame.
            if (removeAt >= 0)
            {
                state.Rows.RemoveAt(removeAt);
                changed = true;
            }
            else if (insertAfter != -1)
            {
                state.Rows.Insert(Math.Max(insertAfter + 1, 0), new CostRow());
            }

            // Text is committed on Enter or on leaving the row group, so a half-typed value
            // is never written.
            string focusedControl = GUI.GetNameOfFocusedControl();
            // A prefix match covers every amount and item field of this entry.
            bool focused = !string.IsNullOrEmpty(focusedControl) && focusedControl.StartsWith(rowField);
            if ((state.WasFocused && !focused) || (focused && EnterPressed()))
            {
                changed = true;
            }
            state.WasFocused = focused;

            if (changed)
            {
                ApplyCost(entry, state);
            }
        }

        private static List<CostRow> ParseCost(string value)
        {
            List<CostRow> rows = new List<CostRow>();
            // The format is item,amount,refund joined by '|', e.g. "Wood,5,true|Stone,2,false". A
            // missing amount keeps "1", and a missing or unreadable refund keeps true.
            foreach (string part in value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = part.Split(',');
                CostRow row = new CostRow { Item = fields[0].Trim() };
                if (fields.Length > 1)
                {
                    row.Amount = fields[1].Trim();
                }
                if (fields.Length > 2 && bool.TryParse(fields[2].Trim(), out bool refund))
                {
                    row.Refund = refund;
                }
                rows.Add(row);
            }
            return rows;
        }

        // Rows with an item but no usable amount hold the recipe and its previous value back.
        private static void ApplyCost(ConfigEntryBase entry, CostState state)
        {
            StringBuilder built = new StringBuilder();
            foreach (CostRow row in state.Rows)
            {
                if (row.IsBlank)
                {
                    continue;
                }
                if (!row.IsValid)
                {
                    // One invalid row stops the write. The entry and Applied are unchanged, and
                    // the rows stay as typed.
                    return;
                }
                if (built.Length > 0)
                {
                    built.Append('|');
                }
                // IsValid guarantees the parse. Re-printing normalises the amount, so " 05" is
                // written as "5".
                built.Append(row.Item.Trim()).Append(',').Append(int.Parse(row.Amount.Trim())).Append(',')
                    .Append(row.Refund ? "true" : "false");
            }

            string recipe = built.ToString();
            // Applied is set before the entry is written, so the next draw does not re-parse the
            // rows.
            state.Applied = recipe;
            if ((entry.BoxedValue as string ?? string.Empty) != recipe)
            {
                entry.BoxedValue = recipe;
            }
        }

        private static bool EnterPressed()
        {
            Event current = Event.current;
            return current != null && current.type == EventType.KeyDown
                && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter);
        }

        private sealed class CostRow
        {
            /// <summary>
            /// A new row starts with amount 1 and Recover on. Its blank item keeps it out of the
            /// recipe until named.
            /// </summary>
            internal string Amount = "1";
            internal string Item = "";
            internal bool Refund = true;

            internal bool IsBlank
            {
                get { return Item.Trim().Length == 0; }
            }

            internal bool IsValid
            {
                get
                {
                    int amount;
                    // Commas and pipes are refused because they would split the written recipe.
                    return int.TryParse(Amount.Trim(), out amount) && amount > 0
                        && Item.IndexOfAny(new[] { ',', '|' }) < 0;
                }
            }
        }

        private sealed class CostState
        {
            internal string Applied;
            /// <summary>
            /// Focus on the previous frame; losing it commits the text.
            /// </summary>
            internal bool WasFocused;
            internal List<CostRow> Rows = new List<CostRow>();
        }

        private sealed class StationState
        {
            internal bool Open;
            internal bool CustomChosen;
            internal string Text = "";
            internal string LastValue;
            internal bool WasFocused;
        }
    }
}
