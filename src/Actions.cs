using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// Things you can only do by taking control, plus removing spare copies of a player.
    ///
    /// PURGE removes the spare copies of one player and KEEPS the one that is theirs. Nobody is
    /// banned, and nothing is done about the real account.
    /// </summary>
    internal static class Actions
    {
        private const float LavaRange = 400f;

        /// <summary>Remove every spare body of <paramref name="keep"/>'s account.</summary>
        public static string Purge(Player keep)
        {
            // Checked before anything is read, so a client gets the refusal even when the name
            // does not resolve.
            if (!Plugin.IsHosting) return "Only the host can do that.";
            if (keep == null) return "Nobody by that name.";

            NetworkConnection owner;
            // Reading Owner can throw on a half-built player, so that read gets its own guard.
            try { owner = keep.Owner; } catch { return "Could not identify them."; }

            var theirBodies = new List<Player>();
            try
            {
                foreach (var p in PlayerManager.Players)
                {
                    // Bodies already deinitializing are left out, so a copy that is already on its
                    // way out is neither counted nor despawned a second time.
                    if (p == null || p.IsDeinitializing) continue;
                    if (p.Owner == owner) theirBodies.Add(p);
                }
            }
            catch { return "Could not read the lobby."; }

            // One body means there is nothing spare. Zero is also possible if every body of that
            // connection is already deinitializing.
            if (theirBodies.Count <= 1) return $"{keep.SteamName} only has the one body.";

            // The body to keep is moved to the front so that Skip(1) spares it. For example [A,
            // keep, B] becomes [keep, A, B], and A and B are despawned. If keep was skipped as
            // deinitializing, Remove fails and whichever body came first in PlayerManager.Players
            // survives instead.
            if (theirBodies.Remove(keep)) theirBodies.Insert(0, keep);

            int removed = 0;
            foreach (var ghost in theirBodies.Skip(1))
            {
                try
                {
                    ghost.NetworkObject.Despawn();
                    // Only successful despawns are counted, so the reported number can be lower
                    // than the copies found.
                    removed++;
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"[Purge] could not despawn a copy: {ex.Message}"); }
            }
            Plugin.Log.LogWarning($"[Purge] removed {removed} copies of {keep.SteamName}");
            return $"Removed {removed} spare {(removed == 1 ? "copy" : "copies")} of {keep.SteamName}.";
        }

        /// <summary>
        /// Remove the duplicates of every account at once, keeping the first body of each.
        /// </summary>
        public static string PurgeAll()
        {
            if (!Plugin.IsHosting) return "Only the host can do that.";
            var byOwner = new Dictionary<NetworkConnection, List<Player>>();
            try
            {
                foreach (var p in PlayerManager.Players)
                {
                    if (p == null || p.IsDeinitializing) continue;
                    // The host's own bodies are never grouped, so PurgeAll never despawns any of
                    // them.
                    if (p == Player.LocalPlayer) continue;
                    // Bodies with no owner cannot be grouped and are left alone.
                    if (p.Owner == null) continue;
                    if (!byOwner.TryGetValue(p.Owner, out var l)) { l = new List<Player>(); byOwner[p.Owner] = l; }
                    l.Add(p);
                }
            }
            catch { return "Could not read the lobby."; }

            int removed = 0;
            // Skip(1) keeps whichever body PlayerManager.Players listed first for that connection.
            // Unlike Purge, this is not necessarily the one the player is using.
            foreach (var kv in byOwner.Where(k => k.Value.Count > 1))
                foreach (var ghost in kv.Value.Skip(1))
                {
                    // Failures here are swallowed without logging and are not counted.
                    try { ghost.NetworkObject.Despawn(); removed++; }
                    catch { }
                }
            return removed == 0 ? "No duplicates in the lobby." : $"Removed {removed} duplicate bodies.";
        }

        // ---------------------------------------------------------------- mute

        // Steam account id -> WHY they are muted. The reason is kept, not just the flag, so the
        // canned lines can talk about the right thing.
        private static readonly Dictionary<ulong, MuteLines.Reason> _muted = new();
        private static readonly Dictionary<ulong, float> _lastHeard = new();

        /// <summary>Who is muted, and for what.</summary>
        public static bool IsMuted(ulong id) => _muted.ContainsKey(id);
        /// <summary>
        /// An id that is not muted reports General, so cycling an unmuted player always starts from
        /// General.
        /// </summary>
        public static MuteLines.Reason ReasonFor(ulong id) => _muted.TryGetValue(id, out var r) ? r : MuteLines.Reason.General;

        /// <summary>The next reason along - lets one button rotate through the list instead of needing a menu.</summary>
        public static string CycleReason(Player p)
        {
            if (p == null) return "Nobody by that name.";
            var cur = ReasonFor(p.SteamID);
            // Shouting is treated as the last reason. After it, the cycle wraps to the enum's zero
            // value.
            var next = cur == MuteLines.Reason.Shouting ? default(MuteLines.Reason) : cur + 1;
            // Only a player who is already muted has their reason changed. For anyone else the
            // message names the next reason, but nothing is stored.
            if (_muted.ContainsKey(p.SteamID)) _muted[p.SteamID] = next;
            return $"{p.SteamName} muted for: {MuteLines.Name(next)}";
        }

        public static int MutedCount => _muted.Count;

        public static string ToggleMute(Player p) => ToggleMute(p, MuteLines.Reason.General);

        public static string ToggleMute(Player p, MuteLines.Reason reason)
        {
            if (p == null) return "Nobody by that name.";
            // Remove doubles as the test. A muted player is unmuted, and the reason passed in is
            // ignored.
            if (_muted.Remove(p.SteamID)) return $"{p.SteamName} can talk again.";
            _muted[p.SteamID] = reason;
            return $"{p.SteamName} has been muted for {MuteLines.Name(reason)}.";
        }

        /// <summary>
        /// Decide whether a voice frame is relayed. Returns false for frames from muted players,
        /// so they reach no other client. Now and then the muted player is told why, in chat.
        /// </summary>
        public static bool VoiceFrame(NetworkConnection conn)
        {
            if (_muted.Count == 0) return true;
            // On a client every frame is relayed and nothing is announced.
            if (!Plugin.IsHosting) return true; // we are the client - we only ever hold ourselves
            var p = Sender.PlayerFor(conn);
            // An unknown sender or an unreadable id lets the frame through rather than dropping
            // it.
            if (p == null) return true;

            ulong id;
            try { id = p.SteamID; }
            catch { return true; }
            if (!_muted.ContainsKey(id)) return true;

            float now = Time.realtimeSinceStartup;
            // The first held frame always sends a notice, because there is no entry yet. After
            // that the notice is limited per account. With an interval of 10 seconds, steady
            // talking gives about one chat line every 10 seconds.
            if (!_lastHeard.TryGetValue(id, out var last) || now - last > Plugin.MuteNoticeInterval.Value)
            {
                _lastHeard[id] = now;
                if (Plugin.MuteAnnounce.Value)
                    Chat.AsPlayer(p, MuteLines.For(ReasonFor(id), p.SteamName));
            }
            // The frame is dropped whether or not a notice went out this time.
            return false;
        }

        /// <summary>
        /// Decide whether a voice frame from this connection should be held back.
        /// </summary>
        public static bool ShouldMute(NetworkConnection conn)
        {
            // Same test as VoiceFrame, but without the hosting check and with no chat notice as a
            // side effect.
            if (_muted.Count == 0) return false;
            var p = Sender.PlayerFor(conn);
            if (p == null) return false;
            try { return _muted.ContainsKey(p.SteamID); }
            catch { return false; }
        }

        // ---------------------------------------------------------------- freeze

        // Steam account id -> WHERE they were caught. Kept as a position rather than a player
        // reference.
        private static readonly Dictionary<ulong, Frozen> _frozen = new();

        /// <summary>
        /// This must stay a class. TickFreeze writes Next through the reference it gets from
        /// TryGetValue, and a struct copy would lose that write, so the player would be teleported
        /// every frame.
        /// </summary>
        private sealed class Frozen
        {
            public Vector3 At;

            /// <summary>
            /// When to re-hold. Not every frame: a few times a second is enough.
            /// </summary>
            public float Next;
        }

        public static bool IsFrozen(ulong id) => _frozen.ContainsKey(id);
        public static int FrozenCount => _frozen.Count;

        /// <summary>
        /// Freeze or drop a player where they stand. Toggling the same button releases them - a
        /// second button would be one more thing to hit by accident mid-fight.
        /// </summary>
        public static string ToggleFreeze(Player p)
        {
            if (p == null) return "Nobody by that name.";
            if (!Plugin.IsHosting) return "Only the host can do that.";

            // Remove doubles as the test: a frozen player is released.
            if (_frozen.Remove(p.SteamID)) return $"{p.SteamName} can move again.";

            // Next starts at 0, so the first tick after freezing holds them at once.
            try { _frozen[p.SteamID] = new Frozen { At = Body.Of(p) }; }
            catch { return "Could not read where they are."; }
            return $"{p.SteamName} is frozen where they stand.";
        }

        /// <summary>Re-hold every frozen player. Called from Update, which is main-thread.</summary>
        public static void TickFreeze()
        {
            if (_frozen.Count == 0 || !Plugin.IsHosting) return;
            float now = Time.realtimeSinceStartup;
            try
            {
                foreach (var p in PlayerManager.Players)
                {
                    // The host is skipped, so freezing yourself is recorded but never enforced.
                    if (p == null || p == Player.LocalPlayer) continue;
                    if (!_frozen.TryGetValue(p.SteamID, out var f)) continue;
                    if (now < f.Next) continue;
                    // For example, with FreezeInterval at 0.25 a frozen player is teleported back
                    // at most four times a second.
                    f.Next = now + Plugin.FreezeInterval.Value;

                    // The server-side call that game code itself uses to put a player somewhere.
                    try { Server.Instance.TeleportPlayer(p, f.At, 0f); }
                    catch { }
                }
            }
            catch { }
        }

        // ------------------------------------------ lockdown

        public static bool Lockdown { get; private set; }

        public static string ToggleLockdown()
        {
            if (!Plugin.IsHosting) return "Only the host can do that.";
            // Turning lockdown on removes nobody by itself. EnforceLockdown acts on the next tick.
            Lockdown = !Lockdown;
            return Lockdown
                ? "Lockdown ON - anyone not on the crew list is removed as they arrive."
                : "Lockdown off - the lobby is open again.";
        }

        /// <summary>Remove anyone not on the crew list. Runs on the tick, which is what makes it a lock rather than a picket.</summary>
        public static void EnforceLockdown()
        {
            if (!Lockdown || !Plugin.IsHosting) return;
            try
            {
                foreach (var p in PlayerManager.Players)
                {
                    // The host is never kicked, crew list or not.
                    if (p == null || p == Player.LocalPlayer) continue;
                    ulong id;
                    // A player whose id cannot be read is skipped rather than kicked.
                    try { id = p.SteamID; } catch { continue; }
                    if (Crew.Has(id)) continue;
                    try
                    {
                        p.Owner.Kick(FishNet.Managing.Server.KickReason.Unset,
                            FishNet.Managing.Logging.LoggingType.Common,
                            "This lobby is locked down. Ask the host for an invite.");
                        Plugin.Log.LogWarning($"[Lockdown] refused {p.SteamName}");
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Take everything a player is carrying, through Server.DropAllItems.
        /// </summary>
        public static string Strip(Player p)
        {
            if (!Plugin.IsHosting) return "Only the host can do that.";
            if (p == null) return "Nobody by that name.";
            try
            {
                // Everything is dropped at the player's body position with no rotation.
                Server.Instance.DropAllItems(p, Body.Of(p), Quaternion.identity);
                return $"{p.SteamName} has been relieved of everything they were carrying.";
            }
            catch (Exception ex) { return "Could not: " + ex.Message; }
        }

        /// <summary>Forget anything still held against a player who has left.</summary>
        public static void Release(ulong id)
        {
            // Lockdown and the ban list are untouched. Only per-player mute and freeze state is
            // cleared.
            _muted.Remove(id);
            _frozen.Remove(id);
        }

        /// <summary>A short status line for the Troll board header. Empty when nothing is set.</summary>
        public static string Status()
        {
            var parts = new List<string>();
            if (Lockdown) parts.Add("LOCKDOWN");
            if (_muted.Count > 0) parts.Add($"{_muted.Count} muted");
            if (_frozen.Count > 0) parts.Add($"{_frozen.Count} frozen");
            return parts.Count == 0 ? "" : string.Join(", ", parts);
        }

        public static string SendBossAway()
        {
            if (!Plugin.IsHosting) return "Despawning is server side - host or play solo.";
            // Unity's bool conversion treats a destroyed boss as absent, not only a null one.
            try { if (!(bool)BossManager.Boss) return "There is no boss up."; }
            catch { return "The boss manager is not up yet."; }
            try
            {
                // Name it FIRST. After the kill the boss can already be null.
                string name = "The boss";
                // Instantiated objects carry a "(Clone)" suffix, which is stripped for the
                // message.
                try { name = BossManager.Boss.name.Replace("(Clone)", "").Trim(); } catch { }

                // First choice: the game's own way of killing one.
                var kill = HarmonyLib.AccessTools.Method(typeof(BossManager), "KillBoss");
                if (kill != null)
                {
                    object target = kill.IsStatic ? null : UnityEngine.Object.FindAnyObjectByType<BossManager>();
                    if (!kill.IsStatic && target == null) return "No boss manager in the scene.";
                    var pars = kill.GetParameters();
                    // Every argument is passed as null. Reflection turns null into the default
                    // value for value-type parameters.
                    kill.Invoke(target, pars.Length == 0 ? null : new object[pars.Length]);
                    return $"{name} sent away.";
                }

                // Second choice: despawn the object. It leaves the game's fight state looking
                // unresolved until it notices.
                var boss = BossManager.Boss;
                if (boss != null)
                {
                    var go = boss.gameObject;
                    // If the server despawn throws, Destroy removes the object only on this
                    // machine.
                    try { Server.Instance.Despawn(go); }
                    catch { UnityEngine.Object.Destroy(go); }
                    Plugin.Log.LogInfo($"[Actions] no KillBoss on BossManager - despawned {name} directly.");
                    return $"{name} removed. This build has no KillBoss, so the fight state may need a moment to catch up.";
                }
                return "No boss to send away.";
            }
            catch (Exception ex) { return "Could not send it away: " + ex.Message; }
        }
    }
}
