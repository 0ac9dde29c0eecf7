using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using HarmonyLib;
using UnityEngine;

namespace Fishwarden;

/// <summary>
///  Stops a bad MESSAGE without stopping somebody.
///
///  A packet full of NaN, a position a million metres out, a giant string
///  or list - none of these comes from playing the game. The thing worth
///  doing is refusing the PACKET, before the RPC's own code runs.
///
///  A connection sending more RPCs a second than the configured limit has
///  the rest of that second dropped, and an RPC that throws anyway has its
///  exception swallowed so it costs the packet, not the lobby.
///
///  Every refusal is logged by NAME and REASON, so a drop is a line in the
///  log instead of an unexplained failure.
/// </summary>
internal static class Sanity
{
    public static int Blocked { get; private set; }

    // The largest number anything legitimate produces. A position a million
    // metres out is an object whose simulation has come apart.
    private const float Bound = 1_000_000f;

    // A string or a list bigger than this is nobody typing.
    private const int MaxText  = 4096;
    private const int MaxItems = 4096;

    /// <summary>
    ///  Every RPC, before its own code runs. Returning false is what drops
    ///  the packet.
    /// </summary>
    public static bool Check(object[] __args, MethodBase __originalMethod)
    {
        // Harmony fills __args and __originalMethod by parameter name, so these names must stay as
        // they are.
        if (__args == null) return true;
        try
        {
            // The flood check runs first, so every call counts toward the rate even when its
            // arguments are fine.
            if (Flooding(__args, __originalMethod)) return false;

            for (int i = 0; i < __args.Length; i++)
            {
                // The first bad argument decides the refusal. Later arguments are not examined.
                var why = Reason(__args[i]);
                if (why != null) { Refuse(__originalMethod, i, why, __args); return false; }
            }
        }
        catch { /* never break a packet over our own bug */ }
        // Also reached after an internal error, so a fault inside the checks lets the packet
        // through rather than dropping it.
        return true;
    }

    // -----------------------------------------------------------------
    //  A FLOOD - one connection sending too many RPCs in a second.
    //
    //  Counted per sender across EVERY rpc: a flood is not one spammed
    //  RPC, it is all of them together.
    //
    //  Dropping the packet is the whole answer here - the sender can send
    //  again next second.
    private static bool Flooding(object[] args, MethodBase method)
    {
        // A missing config entry, or a limit of 0 or less, turns flood checking off.
        int limit = Plugin.RpcsPerSecond?.Value ?? 0;
        if (limit <= 0) return false;

        // The sender is the first connection argument, or else the current sender.
        NetworkConnection sender = null;
        // Here a connection passed as an argument wins over Sender.Current. Refuse and Caught
        // prefer Sender.Current instead.
        foreach (var a in args) if (a is NetworkConnection c) { sender = c; break; }
        if (sender == null) sender = Sender.Current;
        // With no known sender the call cannot be counted, so it passes.
        if (sender == null) return false;
        if (Sender.IsTrusted(sender)) return false;

        float now = Time.realtimeSinceStartup;
        // One shared one-second window covers all senders. When it ends, every sender's count
        // resets at once.
        if (now >= _rateWindow) { _rateWindow = now + 1f; _rate.Clear(); }

        _rate.TryGetValue(sender, out int n);
        n++;
        _rate[sender] = n;

        // With a limit of 50, calls 1 to 50 pass. The 51st is logged, reported and dropped, and
        // every later call that second is dropped silently.
        if (n != limit + 1) return n > limit;     // count once - and return true every time after this

        Blocked++;
        Plugin.Log.LogError($"[Sanity] {Sender.NameOf(sender)} is sending more than {limit} " +
                     "rpcs a second - dropping the rest of this second. Nothing malformed, " +
                     "just more than the lobby can process.");

        // Reported once - the dropping above runs every further packet too.
        try
        {
            // Reports only on the host. Dropping happens either way.
            if (Plugin.IsHosting)
                Guard.Report(sender, method != null ? Clean(method.Name) : "an RPC",
                    Verdict.Certain("packet-flood", $"sent over {limit} rpcs in one second - no client plays this fast"));
        }
        catch { /* still dropping packets - never let a report break that */ }

        return true;
    }

    // -----------------------------------------------------------------
    //  What about an argument is mathematically not of this world.
    private static string Reason(object arg)
    {
        if (arg == null) return null;

        switch (arg)
        {
            case float f:
                if (float.IsNaN(f) || float.IsInfinity(f)) return "a float that is not a number";
                return null;

            case double d:
                // The cast also refuses a finite double beyond float range, because it turns into
                // infinity.
                if (float.IsNaN((float)d) || float.IsInfinity((float)d)) return "a double that is not a number";
                return null;

            case Vector3 v:
                if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) ||
                    float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z))
                    return "a position that is not a number";
                // Only Vector3 is bounded by distance. Vector2 and Quaternion are checked for NaN
                // and infinity only.
                if (Mathf.Abs(v.x) > Bound || Mathf.Abs(v.y) > Bound || Mathf.Abs(v.z) > Bound)
                    return "a position outside the world";
                return null;

            case Vector2 w:
                if (float.IsNaN(w.x) || float.IsNaN(w.y) || float.IsInfinity(w.x) || float.IsInfinity(w.y))
                    return "a vector that is not a number";
                return null;
            case Quaternion q:
                if (float.IsNaN(q.x) || float.IsNaN(q.y) || float.IsNaN(q.z) || float.IsNaN(q.w) ||
                    float.IsInfinity(q.x) || float.IsInfinity(q.y) || float.IsInfinity(q.z) || float.IsInfinity(q.w))
                    return "a rotation that is not a number";
                return null;

            case string s:
                if (s.Length > MaxText) return $"a string of {s.Length} characters";
                return null;

            // Only types implementing the non-generic ICollection are sized, and only their count
            // is checked, not their entries.
            case ICollection c:
                if (c.Count > MaxItems) return $"a list of {c.Count} entries";
                return null;

            // Any other type passes unchecked.
            default:
                break;
        }
        return null;
    }

    // Relays - RPCs whose arguments arrive from a client and are handed on.
    // Used to pick which verdict a refused packet is reported with.
    private static bool IsRelay(string call)
    {
        if (string.IsNullOrEmpty(call)) return false;
        // This is an exact, case-sensitive match against the cleaned RPC name that Refuse passes
        // in.
        foreach (var name in Trace.Chatty)
            if (string.Equals(name, call, StringComparison.Ordinal)) return true;
        return false;
    }

    // One report per connection per second at most.
    private static readonly Dictionary<NetworkConnection, float> _saidAt
        = new Dictionary<NetworkConnection, float>();

    private static bool Sayable(NetworkConnection conn)
    {
        float now = Time.realtimeSinceStartup;
        // The time is recorded only when a report goes out, so a steady stream yields one report a
        // second rather than none.
        if (_saidAt.TryGetValue(conn, out float at) && now - at < 1f) return false;
        _saidAt[conn] = now;
        return true;
    }

    private static bool Broken(float f)      => float.IsNaN(f) || float.IsInfinity(f);
    private static bool Outside(float f)     => Mathf.Abs(f) > Bound;

    // -----------------------------------------------------------------
    //  Log the refusal in plain words - which RPC, from whom, which
    //  argument and why - and report the sender to the guard.
    private static void Refuse(MethodBase method, int index, string why, object[] args)
    {
        Blocked++;

        var sender = Sender.Current;
        if (sender == null && args != null)
            foreach (var a in args) if (a is NetworkConnection c) { sender = c; break; }

        var who   = sender != null ? Sender.NameOf(sender) : "somebody";
        var rpc   = method != null ? Clean(method.Name) : "an RPC";

        // Bark once a second at most; the rest are counted and summed into the next line.
        var now = Time.realtimeSinceStartup;

        // _nextBark and _swallowed are shared with Caught, so refusals and exceptions draw on one
        // budget of a line a second. The swallowed count is added to whichever line comes next,
        // whatever RPC it comes from.
        if (now >= _nextBark)
        {
            _nextBark = now + 1f;
            Plugin.Log.LogError($"[Sanity] refused {rpc} from {who}: argument {index} is {why}." +
                (_swallowed > 0 ? $" (+{_swallowed} more in the last second)" : ""));
            _swallowed = 0;
        }
        else
        {
            _swallowed++;
        }

        // A relayed packet is reported as runaway physics, anything else as bad numbers.
        try
        {
            // Trusted senders are still refused, just not reported.
            if (sender != null && Plugin.IsHosting && !Sender.IsTrusted(sender) && Sayable(sender))
            {
                bool relayed = IsRelay(rpc);
                Guard.Report(sender, rpc, relayed
                    ? Verdict.Certain("runaway-physics", "relayed " + why + " through " + rpc + " - an object whose physics has run away, which the packet drop already contains")
                    : Verdict.Certain("bad-numbers", "sent " + why + " to " + rpc + " - values no client can produce, and which crash whoever they are applied to"));
            }
        }
        catch { /* the drop is what matters - never let a report break it */ }
    }

    //  THE LAST LINE OF DEFENCE - never the first.
    //
    //  A finalizer on every covered RPC: it catches an exception the RPC threw
    //  anyway, logs it by name and swallows it, so one crashed RPC costs the
    //  packet and not the lobby. Check() runs first; add new checks there.
    public static Exception Caught(Exception __exception, MethodBase __originalMethod, object[] __args)
    {
        // Harmony runs the finalizer after every call and passes null when nothing was thrown,
        // including when Check skipped the RPC.
        if (__exception == null) return null;

        Blocked++;

        var rpc = __originalMethod != null ? Clean(__originalMethod.Name) : "an RPC";

        var sender = Sender.Current;
        if (sender == null && __args != null)
            foreach (var a in __args) if (a is NetworkConnection c) { sender = c; break; }

        var who   = sender != null ? Sender.NameOf(sender) : "somebody";

        // Same rate limit as Refuse(): a line in the log from any RPC, every
        // second, is itself a denial-of-service on disk.
        var now = Time.realtimeSinceStartup;

        if (now >= _nextBark)
        {
            _nextBark = now + 1f;
            Plugin.Log.LogError($"[Sanity] {rpc} from {who} threw {__exception.GetType().Name} - packet dropped, " +
                         $"lobby kept. {__exception.Message}" +
                         (_swallowed > 0 ? $" (+{_swallowed} more in the last second)" : ""));
            _swallowed = 0;
        }
        else
        {
            _swallowed++;
        }

        try
        {
            if (sender != null && Plugin.IsHosting && !Sender.IsTrusted(sender) && Sayable(sender))
                Guard.Report(sender, rpc, Verdict.Certain(
                    "crash-packet", "sent something that made " + rpc + " throw " + __exception.GetType().Name + " - a packet the game cannot process"));
        }
        catch { }

        return null;                    // null = swallow the exception.
    }

    // Strip the generated prefix (everything up to "___") and anything after a
    // further "___", so the log reads more plainly.
    private static string Clean(string name)
    {
        if (string.IsNullOrEmpty(name)) return "an RPC";
        // For example, "RpcLogic___Ping___42" becomes "Ping". A name without "___" is returned
        // unchanged.
        var i = name.IndexOf("___", StringComparison.Ordinal);
        if (i < 0) return name;
        var tail = name.Substring(i + 3);
        var end  = tail.IndexOf("___", StringComparison.Ordinal);
        // The test is end > 0, not >= 0, so a tail that starts with "___" is returned whole.
        return end > 0 ? tail.Substring(0, end) : tail;
    }

    // -----------------------------------------------------------------
    
    public static void Install(Harmony h, Type server)
    {
        var check   = new HarmonyMethod(AccessTools.Method(typeof(Sanity), nameof(Check)));
        var caught  = new HarmonyMethod(AccessTools.Method(
            typeof(Sanity), nameof(Caught), new[] { typeof(Exception), typeof(MethodBase), typeof(object[]) }));

        int covered = 0, skipped = 0;

        // Only methods whose names start with "RpcLogic___" are covered. The rest of the type is
        // untouched.
        var targets = server.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                                        BindingFlags.Instance | BindingFlags.Static)
            .Where(m => m.Name.StartsWith("RpcLogic___", StringComparison.Ordinal))
            .ToList();

        foreach (var m in targets)
        {
            if (m == null) continue;
            // Each method is patched on its own. One that cannot be patched is counted and logged,
            // and the others are still covered.
            try
            {
                h.Patch(m, prefix: check, finalizer: caught);
                covered++;
            }
            catch (Exception ex)
            {
                skipped++;
                Plugin.Log.LogWarning($"[Sanity] could not cover {m.Name}: {ex.Message}");
            }
        }

        Plugin.Log.LogInfo($"[Sanity] {covered} of {targets.Count} RPC(s) covered - no NaN, no " +
                    $"infinity, nothing past a million metres, no giant strings or lists, and " +
                    $"anything that throws anyway kills the packet instead of the lobby." +
                    (skipped > 0 ? $" {skipped} could not be covered." : ""));
    }

    // A rate limit by SENDER, because the problem with a flood is the sender
    private static readonly Dictionary<NetworkConnection, int> _rate = new();

    // bark once a second at most, or the log becomes the denial-of-service instead
    private static float _nextBark;
    private static int   _swallowed;
    /// <summary>
    /// Starts at 0, so the first call always opens a fresh window.
    /// </summary>
    private static float _rateWindow;
}
