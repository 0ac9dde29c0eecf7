using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// Troll mode: a marked player is not stopped, they are mocked. Blowback, butterfingers and
    /// skunk go on, they are shoved about now and then, every rule they break gets its own reply
    /// in chat, and when they go quiet the lobby hears about that too.
    /// </summary>
    internal static class Troll
    {
        private sealed class Mark
        {
            public string Name;
            public int Tally;
            public int Said;
            public float NextJostle;
            public float LastReact = -999f;
            public float Quiet;   // last incident or remark
            public Vector3 Out;   // the last shove, taken back by the next
        }

        // Steam id -> the marked player.
        private static readonly Dictionary<ulong, Mark> _marked = new Dictionary<ulong, Mark>();
        private static readonly System.Random _dice = new System.Random();

        public static bool Is(ulong key) => _marked.ContainsKey(key);
        public static int Count => _marked.Count;

        /// <summary>Marks or lets off a player, and says what happened.</summary>
        public static string Toggle(Player p)
        {
            if (p == null) return "Nobody by that name.";
            ulong id = p.SteamID;
            string name = p.SteamName;
            if (_marked.TryGetValue(id, out var m))
            {
                _marked.Remove(id);
                Extras.Release(id);
                AutoTroll.Forget(id);
                Say(Hazing.Closing, m);
                return name + " is out of troll mode. Everything we put on them is off.";
            }
            float now = Time.realtimeSinceStartup;
            m = new Mark { Name = name, NextJostle = now + Plugin.TrollJostleInterval.Value, Quiet = now };
            _marked[id] = m;
            Extras.ApplyTrollEffects(id);
            Say(Hazing.Opening, m);
            return name + " is in troll mode. Every rule they break gets its own reply in chat.";
        }

        /// <summary>A finding against somebody; only a marked player is counted and answered.</summary>
        public static void Reacted(ulong key, string who, string rule)
        {
            if (_marked.Count == 0 || !_marked.TryGetValue(key, out var m)) return;
            float now = Time.realtimeSinceStartup;
            m.Tally++;
            m.Quiet = now;
            // A spamming cheat gets one reply per ReactInterval, not one per packet.
            if (now - m.LastReact < Plugin.TrollReactInterval.Value) return;
            m.LastReact = now;
            if (rule != null && Hazing.Reactions.TryGetValue(rule, out var lines)) Say(lines, m);
        }

        /// <summary>Shoves and idle remarks. Runs every hosted frame.</summary>
        public static void Tick()
        {
            if (_marked.Count == 0 || !Plugin.IsHosting) return;
            float now = Time.realtimeSinceStartup;
            try
            {
                foreach (var p in PlayerManager.Players)
                {
                    if (p == null || p == Player.LocalPlayer) continue;
                    if (!_marked.TryGetValue(p.SteamID, out var m)) continue;
                    if (now >= m.NextJostle)
                    {
                        m.NextJostle = now + Plugin.TrollJostleInterval.Value;
                        // Out one way, then back: annoying, never stranding.
                        double a = _dice.NextDouble() * Math.PI * 2;
                        float r = Plugin.TrollJostleRadius.Value;
                        Vector3 shove = m.Out != Vector3.zero ? -m.Out : new Vector3((float)Math.Cos(a) * r, 0f, (float)Math.Sin(a) * r);
                        m.Out = m.Out != Vector3.zero ? Vector3.zero : shove;
                        try { Server.Instance.TeleportPlayer(p, Body.Of(p) + shove, 0f); } catch { }
                    }
                    if (now - m.Quiet >= Plugin.TrollIdleInterval.Value)
                    {
                        m.Quiet = now;
                        int tier = m.Tally >= Plugin.TrollTier3.Value ? 2 : m.Tally >= Plugin.TrollTier2.Value ? 1 : 0;
                        Say(Hazing.Idle[tier], m);
                    }
                }
            }
            catch { }
        }

        // One of the lines, in turn, to the lobby - only while Troll/Taunts is on.
        private static void Say(string[] lines, Mark m)
        {
            if (lines == null || lines.Length == 0 || !Plugin.TrollTaunts.Value) return;
            Chat.Broadcast(string.Format(lines[m.Said++ % lines.Length], m.Name, m.Tally));
        }
    }
}
