using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace Fishwarden;

// ---------------------------------------------------------------------
//  Rollback.
//
//  "Undo that" is the command a host usually wants when a cheater got
//  past the guard for a moment - a spawned item, money, an inflated stat.
//
//  You cannot really undo a cheat, because you never knew what the
//  thing did after it was allowed. So rollback takes it back to what it
//  was BEFORE the cheat, which is what a host means by undo anyway.
//
//  How it works: remember what the game was just before the guard first
//  noted this person's offence, then set it back the moment you ask.
//
//  One limit, which has to be said out loud: rollback puts back what the
//  guard KNOWS it changed - items it spawned, values it inflated, players
//  it killed, money. It does not know about everything a cheat could do
//  (a moved player, a won round). But spawn/inflate/money - the usual
//  case - is genuinely reverted.
// ---------------------------------------------------------------------
internal static class Rollback
{
    /// <summary>
    /// One record per offender key. The lists are filled only by the Note methods, and money is
    /// captured once, when the record is first created.
    /// </summary>
    private sealed class Damage
    {
        public readonly List<Item> Spawned = new List<Item>();    // items THEY caused to exist
        public readonly List<Item> Inflated = new List<Item>();   // items whose value they changed
        public readonly List<Player> Killed = new List<Player>(); // players whose death THEY caused
        /// <summary>
        /// -1 means there was no usable money reading, and both restore paths then leave money
        /// alone.
        /// </summary>
        public int   MoneyAtFirstOffence = -1;
    }

    /// <summary>
    /// An entry exists from the first offence until Gut, Clear or RestoreWorld removes it.
    /// </summary>
    private static readonly Dictionary<ulong, Damage> _byOffender = new Dictionary<ulong, Damage>();

    // money at the START of the session - what RestoreWorld puts back.
    private static int _sessionMoney = -1;

    /// <summary>
    /// Money is read before the records are cleared, so the baseline is the lobby as it stood when
    /// this call was made.
    /// </summary>
    public static void BeginSession()
    {
        _sessionMoney = CurrentMoney();
        _byOffender.Clear();
    }

    /// <summary>Undo every offender's recorded damage and put money back to where the session started.</summary>
    public static string RestoreWorld()
    {
        if (!Plugin.IsHosting)
            return "Only the host can do that.";

        var keys = _byOffender.Keys.ToList();
        int items = 0, values = 0, revived = 0, failed = 0;
        foreach (var key in keys)
        {
            if (!_byOffender.TryGetValue(key, out var dmg)) continue;

            foreach (var spawned in dmg.Spawned.Where(i => i != null))
            {
                try { spawned.DestroyItem(AuthoritativeDespawnType.Destroyed); items++; }
                catch { failed++; }
            }
            // Only the multiplier goes back to 1. The item itself stays in the world.
            foreach (var item in dmg.Inflated.Where(i => i != null))
            {
                try { Server.Instance.SetItemMultiplier(item, 1f); values++; }
                catch { failed++; }
            }
            foreach (var victim in dmg.Killed.Where(p => p != null))
            {
                try
                {
                    // A victim is brought back only while still dead and only if there is a
                    // DeadPlayer to revive from. Someone already revived or respawned is left
                    // alone.
                    var deadPlayer = victim.Dying != null ? victim.Dying.DeadPlayer : null;
                    if (deadPlayer != null && victim.Vitals != null && victim.Vitals.Health <= 0)
                    {
                        Server.Instance.ResurrectPlayer(victim, deadPlayer);
                        revived++;
                    }
                }
                catch { failed++; }
            }
        }
        // Cleared even if some undos threw, so a second restore does not retry them.
        _byOffender.Clear();

        bool money = false;
        // Money only ever goes down to the baseline, never up. With 500 at session start and 800
        // now, it is set to 500. With 300 now, nothing changes.
        if (_sessionMoney >= 0 && CurrentMoney() > _sessionMoney)
            money = SetMoney(_sessionMoney);

        var parts = new List<string>();
        if (items  > 0) parts.Add($"{items} spawned item(s) removed");
        if (values > 0) parts.Add($"{values} inflated value(s) reset");
        if (revived > 0) parts.Add($"{revived} player(s) revived");
        if (money) parts.Add($"money back to {_sessionMoney}");
        if (failed > 0) parts.Add($"{failed} undo(s) failed");

        return parts.Count > 0
            ? "Session restored: " + string.Join(", ", parts) + "."
            : "Nothing to put back - nobody got anything past the guard.";
    }

    /// <summary>Undo everything, for every offender at once.</summary>
    public static string GutAll()
    {
        // Gut removes each key from the dictionary, so the keys are copied first. Removing entries
        // while enumerating the live key collection would throw.
        var keys = _byOffender.Keys.ToList();
        if (keys.Count == 0) return "Nothing recorded this session.";
        return string.Join("  ", keys.Select(Gut));
    }

    /// <summary>Whether anything recorded for this offender can still be undone.</summary>
    public static bool HasDamage(ulong key) =>
        _byOffender.TryGetValue(key, out var dmg) &&
        (dmg.Spawned.Count > 0 || dmg.Inflated.Count > 0 || dmg.Killed.Count > 0);

    public static void NoteSpawn(ulong key, Item item)
    {
        if (item == null) return;
        For(key).Spawned.Add(item);
    }

    public static void NoteInflated(ulong key, Item item)
    {
        if (item == null) return;
        For(key).Inflated.Add(item);
    }

    public static void NoteKill(ulong key, Player victim)
    {
        if (victim == null) return;
        For(key).Killed.Add(victim);
    }

    /// <summary>
    /// Creates the record without adding anything, only to pin money at this moment. HasDamage
    /// stays false for a record like this.
    /// </summary>
    public static void NoteOffence(ulong key) => For(key);

    private static Damage For(ulong key)
    {
        if (!_byOffender.TryGetValue(key, out var dmg))
        {
            // Only the first call for a key takes the money snapshot. Later offences reuse it, so
            // undo returns to the point before the first offence.
            dmg = new Damage { MoneyAtFirstOffence = CurrentMoney() };
            _byOffender[key] = dmg;
        }
        return dmg;
    }

    // ------------------------------------------------------------------

    public static string Gut(ulong key)
    {
        if (!_byOffender.TryGetValue(key, out var dmg))
            return Logbook.Name(key) + " has nothing to undo - everything they tried was blocked.";

        int items = 0, values = 0, revived = 0;
        bool money = false;

        // 1. anything they spawned - remove it
        foreach (var item in dmg.Spawned.Where(i => i != null))
        {
            try { item.DestroyItem(AuthoritativeDespawnType.Destroyed); items++; }
            catch (Exception e) { Plugin.Log.LogWarning($"[Gutted] despawn failed: {e.Message}"); }
        }

        // 2. inflated values - put the multiplier back to normal
        foreach (var item in dmg.Inflated.Where(i => i != null))
        {
            try { Server.Instance.SetItemMultiplier(item, 1f); values++; }
            catch (Exception e) { Plugin.Log.LogWarning($"[Gutted] multiplier reset failed: {e.Message}"); }
        }

        // 3. a player THEY killed - bring them back, if they are still dead.
        foreach (var victim in dmg.Killed.Where(p => p != null))
        {
            try
            {
                var deadPlayer = victim.Dying != null ? victim.Dying.DeadPlayer : null;
                if (deadPlayer != null && victim.Vitals != null && victim.Vitals.Health <= 0)
                {
                    Server.Instance.ResurrectPlayer(victim, deadPlayer);
                    revived++;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Gutted] resurrect failed: {e.Message}"); }
        }

        // 4. money - put it back to what it was, and to no further
        if (dmg.MoneyAtFirstOffence >= 0 && CurrentMoney() > dmg.MoneyAtFirstOffence)
            money = SetMoney(dmg.MoneyAtFirstOffence);

        // Removed even when some undos failed. Those failures are logged, not retried.
        _byOffender.Remove(key);

        var parts = new List<string>();
        if (items  > 0) parts.Add($"{items} spawned item{(items  == 1 ? "" : "s")} removed");
        if (values > 0) parts.Add($"{values} inflated value{(values == 1 ? "" : "s")} reset");
        if (revived > 0) parts.Add($"{revived} player{(revived == 1 ? "" : "s")} revived");
        // dmg is still held locally, so its snapshot can be read after the removal.
        if (money)  parts.Add($"money restored to {dmg.MoneyAtFirstOffence}");

        return parts.Count > 0
            ? "Undid " + Logbook.Name(key) + ": " + string.Join(", ", parts) + "."
            : Logbook.Name(key) + " has nothing to undo - everything they tried was blocked, so none of it happened.";
    }

    public static void Clear(ulong key) => _byOffender.Remove(key);

    // --- money: read and restore -------------------------------------

    private static int CurrentMoney()
    {
        // Any failure reading money becomes -1, which every caller treats as unknown.
        try { return MoneyManager.Money; } catch { return -1; }
    }

    private static bool SetMoney(int value)
    {
        try
        {
            var mm = MoneyManager.Instance;
            if (mm == null) return false;
            // Never written below 0.
            mm._money.Value = Mathf.Max(0, value);
            return true;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Gutted] money restore failed: {e.Message}"); return false; }
    }
}
