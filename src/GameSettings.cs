/*
 * Keeps a fixed table of per-game options, each with its allowed values and a default, and stores
 * the chosen value in PlayerPrefs under the game name, a dot and the key. Every lookup scans the
 * table in order and matches the first row whose space-separated game list contains the game, so
 * one row can serve several games. A read gives the default until something has been stored. A
 * change always moves to a neighbouring entry of the choice list and stores that entry, never any
 * other number.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Arcade3000
{
    /// <summary>
    /// The operator settings that the games read, each with its choices and default. A chosen value is kept in
    /// PlayerPrefs under "game.key".
    /// </summary>
    public static class GameSettings
    {
        sealed class Setting
        {
            public readonly string[] Games;
            public readonly string Key;
            public readonly int Default;
            public readonly int[] Choices;

            public Setting(string games, string key, int def, params int[] choices)
            {
                // Splitting on single spaces lets "gobbler tour" apply one row to both gobbler and
                // tour.
                Games = games.Split(' '); Key = key; Default = def; Choices = choices;
            }
        }

        /// <summary>
        /// Each row gives the games, the key, the default and then the choices in rising order, so
        /// that Step's moves by index mean smaller and larger.
        /// </summary>
        static readonly Setting[] All =
        {
            new Setting("gobbler tour", "lives", 3, 1, 2, 3, 5),
            new Setting("gobbler tour", "bonus", 10000, 10000, 15000, 20000),
            new Setting("gobbler tour", "ramp", 0, 0, 1, 2),
            new Setting("swarm", "lives", 3, 2, 3, 4, 5),
            new Setting("swarm", "extra", 7000, 7000, 10000, 20000, 30000),
            new Setting("swarm", "shipspeed", 4, 2, 3, 4, 5, 6),
            new Setting("swarm", "missiles", 2, 1, 2, 3, 4),
            new Setting("burrow", "lives", 3, 1, 2, 3, 4, 5),
            new Setting("burrow", "bonus1", 10000, 10000, 20000),
            new Setting("burrow", "bonus2", 40000, 40000, 60000, 80000),
            new Setting("burrow", "critter", 2, 1, 2, 3),
            new Setting("burrow", "digspeed", 2, 1, 2, 3),
            new Setting("apex", "qualify", 0, 0, 15, 30),
            new Setting("apex", "race", 60, 30, 45, 60, 75),
            new Setting("apex", "skid", 1, 0, 1),
            new Setting("apex", "mouse", 0, 0, 1),
            new Setting("apex", "sens", 5, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10),
        };

        static bool Has(Setting s, string game) => Array.IndexOf(s.Games, game) >= 0;

        static Setting Find(string game, string key)
        {
            // A game without this key gives null here, and Value and Step use the result
            // unchecked, so they throw NullReferenceException for it.
            foreach (var s in All) if (s.Key == key && Has(s, game)) return s;
            return null;
        }

        public static List<string> Keys(string game)
        {
            var keys = new List<string>();
            // Keys come out in table order, so for swarm lives is first.
            foreach (var s in All) if (Has(s, game)) keys.Add(s.Key);
            return keys;
        }

        public static int Value(string game, string key) => PlayerPrefs.GetInt(game + "." + key, Find(game, key).Default);

        /// <summary>Moves the value by steps through its choices, stopping at the first and the last.</summary>
        public static void Step(string game, string key, int steps)
        {
            var s = Find(game, key);
            // A stored value outside the choices gives IndexOf -1, so one step up lands on the
            // first choice. Example: burrow lives 3 is at index 2 of 1, 2, 3, 4, 5, and steps -2
            // give index 0, stored as 1.
            int i = Mathf.Clamp(Array.IndexOf(s.Choices, Value(game, key)) + steps, 0, s.Choices.Length - 1);
            PlayerPrefs.SetInt(game + "." + key, s.Choices[i]);
        }
    }
}
