using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace Fishwarden;

/// <summary>
/// Defers <c>Player.InitializePlayer</c> while the owning connection has no entry in
/// <c>Client.Clients</c> yet. The player is queued, and a coroutine checks once per frame
/// for up to 15 seconds. When the connection's client appears, the original method is
/// invoked. If it never appears, an error is logged and that player stays uninitialized.
/// </summary>
internal static class JoinFixPatches
{
    /// <summary>Players whose initialization is currently deferred.</summary>
    private static readonly HashSet<Player> _pending = new HashSet<Player>();

    /// <summary>True while a deferred <c>InitializePlayer</c> call is running.</summary>
    private static bool _reentering;

    private static readonly MethodInfo InitializePlayerMethod =
        AccessTools.Method(typeof(Player), "InitializePlayer");

    private const float WaitTimeoutSeconds = 15f;

    [HarmonyPatch(typeof(Player), "InitializePlayer")]
    internal static class Player_InitializePlayer_Patch
    {
        private static bool Prefix(Player __instance)
        {
            // Set only by RunOriginal, so the reflective call below reaches the original body
            // without being queued again. With Fixes/FixBlackScreenOnJoin off the original runs.
            if (_reentering || !Plugin.FixJoining.Value) return true;

            NetworkConnection owner;
            try { owner = __instance.Owner; }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[JoinFix] could not read Owner: " + e.Message);
                return true;
            }

            // A null owner never passes this check or the one in the coroutine, so it waits the
            // full timeout and then logs an error.
            if (owner != null && Client.Clients.ContainsKey(owner)) return true;

            // Only one coroutine per player; repeat calls while it is queued are skipped.
            if (!_pending.Add(__instance)) return false; // already queued; drop this call

            Plugin.Log.LogWarning("[JoinFix] Client object for connection " +
                (owner == null ? "<null>" : owner.ClientId.ToString()) +
                " hasn't spawned yet — deferring InitializePlayer instead of letting it crash the spawn batch.");

            var plugin = Plugin.Instance;
            // With no plugin instance to host the coroutine, unqueue it and let the original run
            // now.
            if (plugin == null) { _pending.Remove(__instance); return true; }
            plugin.StartCoroutine(WaitForClientThenInitialize(__instance, owner));
            return false;
        }
    }

    private static IEnumerator WaitForClientThenInitialize(Player player, NetworkConnection owner)
    {
        // Real time ignores timeScale, so the 15 seconds pass even while the game is paused.
        var deadline = Time.realtimeSinceStartup + WaitTimeoutSeconds;
        while (Time.realtimeSinceStartup < deadline)
        {
            if (player == null) { _pending.Remove(player); yield break; }
            if (owner != null && Client.Clients.ContainsKey(owner))
            {
                _pending.Remove(player);
                RunOriginal(player, owner);
                yield break;
            }
            yield return null; // wait one frame
        }
        _pending.Remove(player);
        Plugin.Log.LogError($"[JoinFix] gave up after {WaitTimeoutSeconds:0}s waiting for the Client of connection " +
            (owner == null ? "<null>" : owner.ClientId.ToString()) +
            ". That player will stay uninitialized, but the rest of the world still loaded.");
    }

    /// <summary>Invoke the original <c>InitializePlayer</c> once the client exists.</summary>
    private static void RunOriginal(Player player, NetworkConnection owner)
    {
        if (InitializePlayerMethod == null)
        {
            Plugin.Log.LogError("[JoinFix] Player.InitializePlayer not found — cannot finish deferred init.");
            return;
        }

        try
        {
            // Reset in finally, so an exception thrown by the original can't leave later calls
            // bypassing the prefix.
            _reentering = true;
            InitializePlayerMethod.Invoke(player, null);
            Plugin.Log.LogInfo($"[JoinFix] deferred InitializePlayer completed for connection {owner.ClientId}.");
        }
        catch (System.Exception e)
        {
            // Reflection wraps the thrown exception in TargetInvocationException, so the inner one
            // is logged.
            Plugin.Log.LogError($"[JoinFix] deferred InitializePlayer failed: {(e.InnerException ?? e)}");
        }
        finally
        {
            _reentering = false;
        }
    }
}
