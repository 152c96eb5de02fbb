// Stand-in for the round-modifiers plug-in (RoundModifiers.dll, "stickfight.roundmodifiers"): a list of modifiers other
// plug-ins add, each with a mode setting; chosen modifiers are applied at a round's start and reverted at its end.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace RoundModifiers
{
    // Off: never chosen. Random: one of the Random modifiers may be drawn for a round. Always: on every round.
    public enum Mode { Off, Random, Always }

    public class Modifier
    {
        // Every registered modifier, in the order added.
        public static List<Modifier> All = new List<Modifier>();

        public string Id;
        public string Title;
        public string Description;
        public Action Apply;
        public Action Revert;
        // Asked before the modifier is offered or chosen; null means always usable.
        public Func<bool> CanUse;
        public Sprite Icon;

        public bool Usable()
        {
            try { return CanUse == null || CanUse(); }
            catch (Exception e) { Plugin.Log.LogError("CanUse of " + Id + " failed: " + e.Message); return false; }
        }
    }

    public static class Extra
    {
        // Other plug-ins register a modifier here. startRandom sets its default mode to Random instead of Off.
        public static Modifier Add(string id, string title, string description, Action apply, Action revert, bool startRandom, Sprite icon)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("A modifier needs an id.");
            if (Modifier.All.Any(m => m.Id == id)) throw new ArgumentException("Modifier " + id + " is already added.");
            Modifier mod = new Modifier { Id = id, Title = title, Description = description, Apply = apply, Revert = revert, Icon = icon };
            Modifier.All.Add(mod);
            Plugin.Modes[id] = Plugin.Settings.Bind("Modes", id, startRandom ? Mode.Random : Mode.Off, title + ": " + description);
            Plugin.Log.LogInfo("Added modifier " + title + " (" + id + ").");
            return mod;
        }
    }

    [BepInPlugin("stickfight.roundmodifiers", "RoundModifiers", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        // Modifier id -> its mode setting (ConfigEntry<Mode>).
        public static Dictionary<string, ConfigEntry<Mode>> Modes = new Dictionary<string, ConfigEntry<Mode>>();

        internal static ManualLogSource Log = new ManualLogSource("RoundModifiers");
        private static ConfigFile settings;
        internal static ConfigFile Settings => settings ??= new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "stickfight.roundmodifiers.cfg"), false);

        private static readonly List<Modifier> active = new List<Modifier>();

        // The modifiers applied for the round in progress.
        public static IReadOnlyList<Modifier> Active => active;

        private void Awake()
        {
            Log = Logger;
            settings = Config;
            Log.LogInfo("Round Modifiers loaded.");
        }

        // A round starts: the usable modifiers set to Always, those named in forcedIds, and at most one drawn from those
        // set to Random are applied. A round still running is ended first.
        public static void StartRound(params string[] forcedIds)
        {
            if (active.Count > 0) EndRound();
            foreach (string id in forcedIds ?? new string[0])
                if (!Modifier.All.Any(m => m.Id == id)) Log.LogWarning("No modifier " + id + ".");
            List<Modifier> chosen = new List<Modifier>();
            foreach (Modifier m in Modifier.All)
            {
                bool always = Modes.TryGetValue(m.Id, out var mode) && mode.Value == Mode.Always;
                bool forced = forcedIds != null && Array.IndexOf(forcedIds, m.Id) >= 0;
                if (!always && !forced) continue;
                if (!m.Usable()) { Log.LogInfo(m.Title + " can't be used in this round."); continue; }
                chosen.Add(m);
            }
            List<Modifier> random = Modifier.All.Where(m => !chosen.Contains(m) && Modes.TryGetValue(m.Id, out var e) && e.Value == Mode.Random && m.Usable()).ToList();
            if (random.Count > 0 && UnityEngine.Random.value < 0.5f) chosen.Add(random[UnityEngine.Random.Range(0, random.Count)]);
            foreach (Modifier m in chosen)
            {
                active.Add(m);
                Log.LogInfo("Round modifier on: " + m.Title);
                try { m.Apply?.Invoke(); }
                catch (Exception e) { Log.LogError("Applying " + m.Id + " failed: " + e); }
            }
        }

        // The round ends: every applied modifier is reverted, last applied first.
        public static void EndRound()
        {
            for (int i = active.Count - 1; i >= 0; i--)
            {
                Modifier m = active[i];
                Log.LogInfo("Round modifier off: " + m.Title);
                try { m.Revert?.Invoke(); }
                catch (Exception e) { Log.LogError("Reverting " + m.Id + " failed: " + e); }
            }
            active.Clear();
        }
    }
}
