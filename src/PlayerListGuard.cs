using System.Collections.Generic;

namespace Fishwarden;

/// <summary>
/// Prunes <c>PlayerManager.AlivePlayers</c>, <c>Players</c>, and <c>OtherPlayers</c>
/// of entries that are null or whose <c>Transform</c> has become null. Such entries break
/// boat buoyancy and NPC targeting. Off switch: <c>PruneBrokenPlayers</c>.
/// </summary>
internal static class PlayerListGuard
{
    static int _totalDropped;

    /// <summary>Sweep entry point.</summary>
    internal static void Sweep()
    {
        if (!Plugin.PruneBrokenPlayers.Value) return;

        int dropped = 0;
        // A player listed in several lists counts once per list, so dropped can exceed the number
        // of distinct players.
        dropped += Prune(PlayerManager.AlivePlayers);
        dropped += Prune(PlayerManager.Players);
        dropped += Prune(PlayerManager.OtherPlayers);

        if (dropped > 0)
        {
            // Running total across all sweeps, while dropped covers this sweep only.
            _totalDropped += dropped;
            Plugin.Log.LogWarning(
                $"[PlayerListGuard] dropped {dropped} player entry/entries with a missing Transform " +
                "(these break boat buoyancy and NPC targeting).");
        }
    }

    static int Prune(List<Player> list)
    {
        if (list == null) return 0;
        int dropped = 0;
        // Walking backwards keeps RemoveAt from shifting entries not yet checked.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var p = list[i];
            if (p == null || p.Transform == null) { list.RemoveAt(i); dropped++; }
        }
        return dropped;
    }
}
