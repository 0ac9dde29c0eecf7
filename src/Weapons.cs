using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// How much damage the thing in an attacker's hand can do, so a hit above it is known to be
    /// made up. The damage is read from the weapon itself, the way Reach reads its range.
    /// </summary>
    internal static class Weapons
    {
        /// <summary>The player-damage form: the message reads "against a player".</summary>
        public static bool IsImpossible(Player attacker, int damage, float scale, out int limit, out string held)
            => IsImpossible(attacker, damage, scale, true, out limit, out held);

        /// <summary>
        /// Whether <paramref name="damage"/> is more than the attacker's held weapon, melee or fists
        /// could deal: its damage x <paramref name="scale"/> x Guard/DamageTolerance. A weapon whose
        /// damage cannot be read is held to Guard/MinimumDamageCeiling. No attacker is never
        /// impossible.
        /// </summary>
        public static bool IsImpossible(Player attacker, int damage, float scale, bool againstPlayer, out int limit, out string held)
        {
            limit = -1; held = "fists";
            if (attacker == null) return false;
            float dealt;
            try
            {
                Item item = attacker.Holding != null ? attacker.Holding.HeldItem : null;
                Component tool = item == null ? null : item.Weapon != null ? item.Weapon : (Component)item.Melee;
                if (tool != null)
                {
                    held = (item.name ?? "?").Replace("(Clone)", "").Trim();
                    dealt = Damage(tool);
                    // Unreadable weapon damage gets the safety floor as the whole ceiling.
                    if (dealt <= 0f) { limit = Plugin.MinimumDamageCeiling.Value; return damage > limit; }
                }
                else
                {
                    dealt = Damage(attacker.Punching);
                    if (dealt <= 0f) dealt = Plugin.AssumedPunchDamage.Value;
                }
            }
            catch { return false; }
            limit = Mathf.CeilToInt(dealt * scale * Plugin.DamageTolerance.Value);
            return damage > limit;
        }

        /// <summary>
        /// The share of a weapon's damage that lands on a player. The game scales PvP damage before
        /// sending and keeps the figure to itself, so the configured scale stands in.
        /// </summary>
        public static float PlayerDamageScale(Player victim) => Plugin.AssumedPvpScale.Value;

        /// <summary>The headshot multiplier a creature hit may carry.</summary>
        public static float CreatureScale()
        {
            try { if (GameInfo.HeadShotDamageMulti > 0f) return GameInfo.HeadShotDamageMulti; } catch { }
            return Plugin.AssumedHeadshotMulti.Value;
        }

        // The tool's own "_damage" field, or -1 when it cannot be read.
        static float Damage(object tool)
        {
            if (tool == null) return -1f;
            try
            {
                Traverse f = Traverse.Create(tool).Field("_damage");
                if (f == null || !f.FieldExists()) return -1f;
                return Convert.ToSingle(f.GetValue());
            }
            catch { return -1f; }
        }
    }

    /// <summary>
    /// Sell-value multipliers: what ordinary play sets, and the two shapes of skimming - the same
    /// item paid again after the kill, and more sets in a minute than anyone fishes.
    /// </summary>
    internal static class Worths
    {
        private static int _seen;
        private static float _highest;
        // sender:item -> when that sender first set a multiplier on it.
        private static readonly Dictionary<string, float> _first = new Dictionary<string, float>();
        private static readonly Dictionary<ulong, List<float>> _recent = new Dictionary<ulong, List<float>>();

        public static void Saw(float multiplier)
        {
            _seen++;
            if (multiplier > _highest) _highest = multiplier;
        }

        /// <summary>A sentence saying how the sender is skimming, or null when they are not.</summary>
        public static string Abusing(ulong key, Item item)
        {
            float now = Time.realtimeSinceStartup;
            if (item != null)
            {
                string id = key + ":" + item.GetInstanceID();
                // Repeats inside the grace are the same kill: several hits in one frame.
                if (!_first.TryGetValue(id, out float first)) _first[id] = now;
                else if (now - first > Plugin.WorthRepeatGrace.Value)
                    return $"set a sell value on {(item.name ?? "an item").Replace("(Clone)", "").Trim()} again {now - first:0.0}s after the first";
            }
            int perMinute = Plugin.WorthsPerMinute.Value;
            if (perMinute <= 0) return null;   // 0 switches the backstop off
            if (!_recent.TryGetValue(key, out var times)) _recent[key] = times = new List<float>();
            times.Add(now);
            times.RemoveAll(t => now - t > 60f);
            return times.Count > perMinute ? $"set {times.Count} sell values in under a minute (ceiling {perMinute})" : null;
        }

        public static string Seen() =>
            _seen == 0 ? "none seen yet" : $"{_seen} seen this session, the highest x{_highest:0.0}";
    }
}
