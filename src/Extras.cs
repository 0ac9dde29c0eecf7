using System;
using System.Collections.Generic;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fishwarden
{
    /// <summary>
    /// Host-only ways of dealing with a suspected cheater: a bait item parked in the air that
    /// only a flyer can reach, and a handful of penalties that can be put on and taken off.
    /// </summary>
    internal static class Extras
    {
        // The item we dropped, so TickChum can see who finally reached it.
        private static Item _chum;
        private static Vector3 _chumAt;

        public static bool ChumOut { get { return _chum != null; } }

        /// <summary>
        /// Spawn an item high above the host. Nobody can reach it from the ground, so whoever
        /// picks it up flew there.
        /// </summary>
        public static string DropChum()
        {
            if (!Plugin.IsHosting) return "Only the host can chum the water.";
            // Only one chum is tracked, so any earlier one is destroyed first; an untracked one
            // could be picked up without ever being reported.
            ClearChum();

            try
            {
                Player me = Player.LocalPlayer;
                if (me == null) return "No local player.";

                // Spaces are removed and the name is lowercased before lookup, so "Gold Bar" is
                // looked up as "goldbar".
                Item proto = GameInfo.GetSpawnable(Plugin.ChumItem.Value.Replace(" ", "").ToLowerInvariant());
                if (proto == null) return "No item called '" + Plugin.ChumItem.Value + "'.";

                _chumAt = Body.Of(me) + Vector3.up * Plugin.ChumHeight.Value;

                Item dropped = UnityEngine.Object.Instantiate(proto, _chumAt, Quaternion.identity);
                Server.Instance.Spawn(dropped.gameObject);
                // Set only after Spawn returns, so a throw while spawning leaves nothing tracked.
                _chum = dropped;

                Plugin.Log.LogInfo(string.Format("[Chum] dropped {0} at {1} ({2}m up)", proto.name, _chumAt, Plugin.ChumHeight.Value));
                return string.Format("Chum in the water: {0}, {1}m up. Anyone who reaches it flew.", proto.name, Plugin.ChumHeight.Value);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Chum] " + e);
                return "Could not drop chum: " + e.Message;
            }
        }

        public static void ClearChum()
        {
            if (_chum == null) return;
            // The item may already be gone, so errors are ignored and the reference is cleared
            // either way.
            try { _chum.DestroyItem(4, 255); } catch { }
            _chum = null;
        }

        /// <summary>
        /// Who took it. It is parked up in the air, so whoever is holding it reached it, and
        /// reaching it is not possible from the ground.
        /// </summary>
        public static void TickChum()
        {
            if (_chum == null || !Plugin.IsHosting) return;

            Player holder;
            try { holder = _chum.Holder; }
            catch { _chum = null; return; } // it was destroyed

            if (holder == null) return;
            // The host taking its own bait is not a finding; the chum is just removed.
            if (holder == Player.LocalPlayer) { ClearChum(); return; }

            NetworkConnection conn = holder.Owner;
            // Cleared before reporting, so one pickup gives exactly one finding.
            _chum = null;
            Guard.Report(conn, "Chum", Verdict.Certain("chum",
                "collected chum placed " + Plugin.ChumHeight.Value + "m in the air - unreachable without flight"));
        }

        /// <summary>
        /// Nothing they catch is worth anything.
        ///
        /// Keyed by SteamID rather than by connection, so it keeps working when they reconnect.
        /// </summary>
        private static readonly HashSet<ulong> _skunked = new HashSet<ulong>();
        /// <summary>
        /// Items already set to zero, so each one is sent to the server once rather than every
        /// second.
        /// </summary>
        private static readonly HashSet<Item> _alreadyZeroed = new HashSet<Item>();

        public static bool IsSkunked(ulong id) { return _skunked.Contains(id); }
        public static int SkunkedCount { get { return _skunked.Count; } }

        public static string Skunk(Player p)
        {
            if (p == null) return "Nobody by that name.";
            _skunked.Add(p.SteamID);
            return p.SteamName + " is skunked - their catches are worth nothing.";
        }

        public static string Unskunk(Player p)
        {
            if (p == null) return "Nobody by that name.";
            _skunked.Remove(p.SteamID);
            return p.SteamName + " can earn again.";
        }

        private static float _nextSkunkTick;
        public static void TickSkunk()
        {
            if (_skunked.Count == 0 || !Plugin.IsHosting) return;
            float now = Time.realtimeSinceStartup;
            if (now < _nextSkunkTick) return;
            // Runs at most once per second of real time, however often it is called.
            _nextSkunkTick = now + 1f;
            // Past 256 entries the set is emptied; items still held are then zeroed a second time,
            // which leaves their value at zero.
            if (_alreadyZeroed.Count > 256) _alreadyZeroed.Clear();

            try
            {
                foreach (Player p in PlayerManager.Players)
                {
                    // The host is never skunked, cooled, butterfingered or checked here.
                    if (p == null || p == Player.LocalPlayer) continue;
                    if (!_skunked.Contains(p.SteamID)) continue;

                    Item held = p.Holding != null ? p.Holding.HeldItem : null;
                    if (held == null || _alreadyZeroed.Contains(held)) continue;
                    _alreadyZeroed.Add(held);

                    try { Server.Instance.SetItemMultiplier(held, 0f); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Stop a vigilante. Anyone in the cooler is hit every few seconds until they are let out.
        /// </summary>
        private static readonly Dictionary<ulong, float> _cooler = new Dictionary<ulong, float>();

        public static bool InCooler(ulong id) { return _cooler.ContainsKey(id); }
        public static int CoolerCount { get { return _cooler.Count; } }

        public static string Cool(Player p)
        {
            if (p == null) return "Nobody by that name.";
            // Zero is already in the past, so the first hit lands on the next tick.
            _cooler[p.SteamID] = 0f;
            return p.SteamName + " is in the cooler until you let them out.";
        }

        public static string Uncool(Player p)
        {
            if (p == null) return "Nobody by that name.";
            _cooler.Remove(p.SteamID);
            return p.SteamName + " is out of the cooler.";
        }

        public static void TickCooler()
        {
            if (_cooler.Count == 0 || !Plugin.IsHosting) return;
            float now = Time.realtimeSinceStartup;

            try
            {
                foreach (Player p in PlayerManager.Players)
                {
                    if (p == null || p == Player.LocalPlayer) continue;
                    float next;
                    if (!_cooler.TryGetValue(p.SteamID, out next) || now < next) continue;
                    // The next hit is scheduled before hitting, so a throw from HitPlayer waits a
                    // full interval instead of retrying every frame.
                    _cooler[p.SteamID] = now + Plugin.CoolerInterval.Value;

                    // A big enough hit that it goes through anything they could be wearing, and
                    // no source, so it does not look like someone else knocked them about.
                    try { Server.Instance.HitPlayer(p, 99999, Vector3.zero, Vector3.zero, 0, null); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Anyone rigged with blowback is hit by an explosion of their own every time they attack.
        /// </summary>
        private static readonly HashSet<ulong> _blowback = new HashSet<ulong>();

        public static bool HasBlowback(ulong id) { return _blowback.Contains(id); }
        public static int BlowbackCount { get { return _blowback.Count; } }

        public static string Blowback(Player p)
        {
            if (p == null) return "Nobody by that name.";
            // A toggle: Add returns false when they are already rigged, and that call takes
            // blowback off.
            if (_blowback.Add(p.SteamID)) return p.SteamName + " will now blow up every time they attack.";
            _blowback.Remove(p.SteamID);
            return p.SteamName + " can attack safely again.";
        }

        /// <summary>
        /// One hit on the attacker, launched upwards from where they stand.
        /// </summary>
        public static bool TryDetonate(Player p)
        {
            if (p == null || !Plugin.IsHosting) return false;
            ulong id;
            // If the SteamID cannot be read, the attack goes ahead without blowback.
            try { id = p.SteamID; } catch { return false; }
            if (!_blowback.Contains(id)) return false;

            try
            {
                Vector3 from = Body.Of(p);
                int damage = Plugin.BlowbackDamage.Value;
                Server.Instance.HitPlayer(p, damage, Vector3.up * Plugin.BlowbackLaunch.Value, from, 2, null);
                Plugin.Log.LogInfo("[Blowback] " + p.SteamName + " detonated on their own attack.");
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Blowback] failed: " + e.Message); return false; }
        }

        private static readonly Dictionary<ulong, float> _butter = new Dictionary<ulong, float>();

        public static bool IsButterfingers(ulong id) { return _butter.ContainsKey(id); }

        public static string Butterfingers(Player p)
        {
            if (p == null) return "Nobody by that name.";
            if (_butter.ContainsKey(p.SteamID))
            {
                _butter.Remove(p.SteamID);
                return p.SteamName + " can hold things again.";
            }
            // Zero is already in the past, so the first drop comes on the next tick.
            _butter[p.SteamID] = 0f;
            return p.SteamName + " keeps dropping everything they pick up.";
        }

        /// <summary>
        /// Every few seconds, anyone with butterfingers drops whatever they are holding.
        /// </summary>
        public static void TickButterfingers()
        {
            if (_butter.Count == 0 || !Plugin.IsHosting) return;
            float now = Time.realtimeSinceStartup;

            try
            {
                foreach (Player p in PlayerManager.Players)
                {
                    if (p == null || p == Player.LocalPlayer) continue;
                    float next;
                    if (!_butter.TryGetValue(p.SteamID, out next) || now < next) continue;
                    // The interval restarts even when they hold nothing, so something picked up
                    // afterwards is dropped within one interval rather than at once.
                    _butter[p.SteamID] = now + Plugin.ButterfingersInterval.Value;

                    Item held = p.Holding != null ? p.Holding.HeldItem : null;
                    if (held == null) continue;

                    // Dropping goes through the game's own way of letting go.
                    try { Server.Instance.DropAllItems(p, Body.Of(p), Quaternion.identity); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Puts them somewhere far from the host, over open water, using the game's own teleport.
        /// </summary>
        public static string Locker(Player p)
        {
            if (p == null) return "Nobody by that name.";
            if (!Plugin.IsHosting) return "Only the host can do that.";
            try
            {
                Player me = Player.LocalPlayer;
                // LockerDistance is added on both x and z; with 500 they land about 707m away
                // horizontally, at the host's height. With no local player the offset is taken
                // from the world origin.
                Vector3 at = (me != null ? Body.Of(me) : Vector3.zero) + new Vector3(Plugin.LockerDistance.Value, 0f, Plugin.LockerDistance.Value);
                Server.Instance.TeleportPlayer(p, at, 0f);

                return p.SteamName + " has been sent to Davy Jones' locker. It is a long swim back.";
            }
            catch (Exception e) { return "Could not: " + e.Message; }
        }

        /// <summary>
        /// Blowback, butterfingers and skunking all at once.
        /// </summary>
        public static void ApplyTrollEffects(ulong id)
        {
            // Unlike Blowback and Butterfingers this never toggles: calling it twice leaves all
            // three on.
            _blowback.Add(id);
            _butter[id] = 0f;
            _skunked.Add(id);
        }

        /// <summary>
        /// Takes off everything we have put on somebody.
        /// </summary>
        public static void Release(ulong id)
        {
            _skunked.Remove(id);
            _cooler.Remove(id);
            _blowback.Remove(id);
            _butter.Remove(id);
            // Also clears whatever Actions holds for them, so one call lifts every penalty.
            Actions.Release(id);
        }

        public static string Status()
        {
            var bits = new List<string>();
            if (ChumOut) bits.Add("chum out");
            if (_skunked.Count > 0) bits.Add(string.Format("{0} skunked", _skunked.Count));
            if (_cooler.Count > 0) bits.Add(string.Format("{0} in the cooler", _cooler.Count));
            if (_blowback.Count > 0) bits.Add(string.Format("{0} rigged to blow", _blowback.Count));
            if (_butter.Count > 0) bits.Add(string.Format("{0} butterfingered", _butter.Count));
            if (Troll.Count > 0) bits.Add(string.Format("{0} in troll mode", Troll.Count));

            string actions = Actions.Status();
            if (actions.Length > 0) bits.Add(actions);

            // Empty when nothing is in force, so callers can leave the line out.
            return bits.Count == 0 ? "" : string.Join(", ", bits);
        }
    }
}
