namespace Fishwarden
{
    using FishNet.Connection;
    using HarmonyLib;
    using UnityEngine;

    // Refuses a teleport that is not something the game chose.
    internal static class ClientGuard
    {
        /// <summary>
        /// -1 means no grace period until Tick first sees an island.
        /// </summary>
        static float _islandGraceUntil = -1f;
        static int _lastIsland = -1;

        /// <summary>
        /// Harmony prefix: returning false skips the game's own teleport, and true lets it run.
        /// Teleports of any player other than the local one always pass.
        /// </summary>
        public static bool Teleport_Pre(Player __instance, NetworkConnection __0, Vector3 __1, float __2)
        {
            try
            {
                Player me = Player.LocalPlayer;
                if (me == null || __instance != me) return true;

                // First, because it is not a refusal - it is protection against
                // coordinates that are not a place at all.
                if (!Body.Sane(__1))
                {
                    Bark("[Anchor] refused a teleport to coordinates that are not a place - this crashes the game and has been dropped.");
                    return false;
                }

                // The game moving *us* between islands is a long teleport too, so for a
                // short while after the island changes every teleport stands.
                if (Time.realtimeSinceStartup < _islandGraceUntil) return true;

                float dist = Vector3.Distance(Body.Of(me), __1);
                // Moves shorter than AnchorMinDistance are never refused or reported.
                if (dist < Plugin.AnchorMinDistance.Value) return true;

                string what = $"something moved you {dist:0}m to {__1.x:0},{__1.y:0},{__1.z:0}";

                if (!Plugin.Anchor.Value)
                {
                    // Watch-only: say what happened and let it go.
                    Bark($"[Anchor] {what} (Anchor is off - allowed)");
                    Notice("[Fishwarden] " + what);
                    return true;
                }

                Bark($"[Anchor] refused: {what}");
                Notice("[Fishwarden] refused a teleport - " + what);
                return false;
            }
            catch (System.Exception e)
            {
                // A failed check lets the teleport through rather than blocking it.
                Plugin.Log.LogWarning($"[Anchor] check failed, allowing: {e.Message}");
                return true;
            }
        }

        // Shown to the player being moved, in chat.
        static void Notice(string msg)
        {
            Chat.Hit(msg);
        }

        static float _nextBark;
        static int _swallowed;

        // Logs at most once a second, counting what was held back in between.
        static void Bark(string msg)
        {
            float now = Time.realtimeSinceStartup;
            // Messages inside the one-second window are counted, not logged. The next logged line
            // reports that count and resets it.
            if (now < _nextBark) { _swallowed++; return; }
            _nextBark = now + 1f;
            Plugin.Log.LogWarning(msg + (_swallowed > 0 ? $"  (+{_swallowed} more in the last second)" : ""));
            _swallowed = 0;
        }

        // Starts the grace period whenever the current island changes.
        public static void Tick()
        {
            try
            {
                byte island = OnlineIslandManager.CurIsland;
                // _lastIsland starts at -1, which a byte never equals, so the first Tick always
                // opens a grace period.
                if (island != _lastIsland)
                {
                    _lastIsland = island;
                    _islandGraceUntil = Time.realtimeSinceStartup + Plugin.IslandGraceSeconds.Value;
                }
            }
            catch { }
        }
    }
}
