using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fishwarden;

/// <summary>
///  Safety: what stops a bad rule doing damage to the lobby.
///
///  THIS IS NOT A RATE LIMIT on cheats. It limits the BLAST RADIUS of a
///  guess - a rule that looks at something the game does legitimately
///  and mistakes it for a cheat.
///
///    THE WARM-UP - for a while after the session starts.
///      Guesses are only watched, not blocked. Proven cheats are still
///      blocked.
///
///    THE BREAKER - enforcement switches itself off.
///      If enough DIFFERENT players are flagged for the first time within
///      a short window, without a single proven finding, the guard drops
///      to watching only and says so. Picking a level again re-arms it.
///
///    THE RULE STORM - a single rule that fires too often in a short
///      window is switched off on its own.
/// </summary>
internal static class Safety
{
    /// <summary>
    /// Stays -1 until BeginSession runs, and WarmupRemaining reports 0 until then.
    /// </summary>
    private static float                   _sessionStart = -1f;
    /// <summary>
    /// Holds the time of each player's first flag this session. Later flags never move it.
    /// </summary>
    private static readonly Dictionary<ulong, float> _firstFlag = new Dictionary<ulong, float>();
    /// <summary>
    /// Players with at least one Certain sighting. A proven player no longer counts toward the
    /// breaker, even if they were flagged earlier.
    /// </summary>
    private static readonly HashSet<ulong> _proven = new HashSet<ulong>();
    private static bool                    _tripped;

    // A rule can be wrong in a way that makes it FIRE WITHOUT STOPPING.
    //
    // A cheat is blocked the first time, so no cheater needs to trip the
    // same rule over and over. A rule that fires this often within the
    // window is describing something other than a cheat, and is switched off.
    private static readonly Dictionary<string, float> _ruleSince = new Dictionary<string, float>();
    private static readonly Dictionary<string, int>   _ruleCount = new Dictionary<string, int>();

    /// <summary>
    ///  Called from Saw() on every sighting, with the rule's name. Counts how
    ///  often the rule fired in the current window and switches it off when
    ///  it passes the configured count.
    /// </summary>
    private static void Storm(string rule)
    {
        if (string.IsNullOrEmpty(rule)) return;
        // A count of 0 or less switches the storm check off entirely.
        if (Plugin.RuleStormCount.Value <= 0) return;           // switched off
        if (!Rules.Enabled(rule)) return;               // already off; nothing to do

        float now = Time.realtimeSinceStartup;
        float window = Plugin.RuleStormMinutes.Value * 60f;

        // Windows are fixed, not sliding. The first firing after a window expires opens a new one
        // at count 1. With a count of 20 and 2 minutes, the 20th firing within 120 s of the first
        // switches the rule off.
        if (!_ruleSince.TryGetValue(rule, out float since) || now - since > window)
        {
            _ruleSince[rule] = now;
            _ruleCount[rule] = 1;
            return;
        }

        _ruleCount.TryGetValue(rule, out int n);
        n++;
        _ruleCount[rule] = n;
        if (n < Plugin.RuleStormCount.Value) return;

        // That rule has now kept firing - switch it off.
        Rules.Disable(rule);
        // Resetting the count means a rule turned back on within the same window starts from zero,
        // instead of tripping again on its next firing.
        _ruleCount[rule] = 0;       // do not re-announce every few seconds while it stays off

        Plugin.Log.LogError("=============== RULE SWITCHED OFF ===============");
        Plugin.Log.LogError($"'{rule}' fired {n} times in under " +
                     $"{Plugin.RuleStormMinutes.Value:0} minute(s). No cheat needs to " +
                     "trip the same rule that often - it is blocked the first time - so " +
                     "the rule is wrong, not the lobby.");
        Plugin.Log.LogError("It is switched off. Everything else keeps working. Turn it back on in the " +
                     "console under THE GUARD, Every check.");
        Plugin.Log.LogError("================================================");

        try { Guard.Announce($"[Fishwarden] '{rule}' was misfiring and has been switched off."); }
        catch { /* not in a game */ }
    }

    public static bool Tripped => _tripped;

    /// <summary>New session - warm-up starts now.</summary>
    public static void BeginSession()
    {
        _sessionStart = Time.realtimeSinceStartup;
        _firstFlag.Clear();
        _proven.Clear();
        _ruleSince.Clear();
        _ruleCount.Clear();
        _tripped = false;
    }

    public static float WarmupRemaining
    {
        get
        {
            if (_sessionStart < 0) return 0;
            // With 2 warm-up minutes and 30 s elapsed, 120 - 30 = 90 s are left.
            float left = Plugin.WarmupMinutes.Value * 60f - (Time.realtimeSinceStartup - _sessionStart);
            return Mathf.Max(0, left);
        }
    }

    /// <summary>
    /// The small margin counts rounding leftovers as finished.
    /// </summary>
    public static bool InWarmup => WarmupRemaining > 0.01f;

    /// <summary>
    ///  True when guesses must only be watched, not blocked: the breaker has
    ///  tripped, or the warm-up is still running.
    /// </summary>
    public static bool HoldFire => _tripped || (InWarmup && Plugin.WarmupMinutes.Value > 0);

    /// <summary>While holding fire, anything short of certain is only logged.</summary>
    public static bool Holds(bool holdFire, Confidence c) => holdFire && c != Confidence.Certain;

    /// <summary>Record a sighting for the rule storm and the breaker.</summary>
    public static void Saw(ulong key, Confidence c, string rule = null)
    {
        // Every sighting feeds the storm check, whatever its confidence.
        Storm(rule);

        if (c == Confidence.Certain) _proven.Add(key);

        var now = Time.realtimeSinceStartup;

        // TryAdd keeps only the first time a player was flagged.
        _firstFlag.TryAdd(key, now);
        if (_tripped || Plugin.BreakerPlayers.Value <= 0) return;

        var window     = Plugin.BreakerMinutes.Value * 60f;
        // Counts players first flagged within the window who were never proven. With 3 players and
        // 2 minutes, a third unproven player first flagged within 120 s of two others trips the
        // breaker.
        var unproven   = _firstFlag.Count(kv => now - kv.Value <= window && !_proven.Contains(kv.Key));
        if (unproven < Plugin.BreakerPlayers.Value) return;

        // Stays tripped until Rearm or BeginSession. Saw returns early in the meantime, so the
        // stand-down is announced only once.
        _tripped = true;
        Plugin.SetLevel(Level.Watch);               // watch only, and /level arms it again

        Plugin.Log.LogError("=============== FISHWARDEN STOOD DOWN ===============");
        Plugin.Log.LogError($"{unproven} different players were flagged within " +
                     $"{Plugin.BreakerMinutes.Value} minutes without a single proven finding.");
        Plugin.Log.LogError("That is far more likely to be a bad rule than an outbreak,");
        Plugin.Log.LogError("so enforcement is off and the guard is only watching now.");
        Plugin.Log.LogError("Check the logbook, then /level block again if it looks right.");
        Plugin.Log.LogError("=====================================================");

        Guard.Announce("[Fishwarden] stood down - too many players flagged too fast. " +
                     "That is probably my fault, not yours. Watching only.");
    }

    /// <summary>
    ///  Should a remove actually happen?
    ///  Unless the host switched proof off, it only happens once the player is proven.
    /// </summary>
    public static bool MayRemove(ulong key)
    {
        // With proof not required, any key may be removed, proven or not.
        if (!Plugin.RequireProofToRemove.Value) return true;
        return _proven.Contains(key);
    }

    public static void Forget(ulong key)
    {
        _firstFlag.Remove(key);
        _proven.Remove(key);
    }

    /// <summary>A human has decided - re-arm.</summary>
    public static void Rearm()
    {
        _tripped = false;
        // _proven is kept, so a player already proven stays proven after re-arming.
        _firstFlag.Clear();  // the breaker should measure THIS lobby, not an old one
    }

    public static string Status()
    {
        if (_tripped) return "STOOD DOWN - watching only, pick a level again to re-arm";
        if (InWarmup) return $"warm-up {WarmupRemaining:0}s - proven cheats still blocked, guesses only watched";
        return null;
    }
}
