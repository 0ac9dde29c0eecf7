/*
 * Keeps a SteamID-keyed ban list in memory, mirrored to a text file in the logbook folder, and
 * kicks any listed player found in the lobby. Load rebuilds the list from the file. Add and Remove
 * change it and rewrite the whole file through Save. Sweep runs only for the host with enforcement
 * on; it walks the current players, announces each listed one with their reason, then kicks them
 * through their connection. The dictionary holds one record per id, so banning an id again
 * replaces the older entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fishwarden
{
    /// <summary>
    /// The trophy wall - people kept out by SteamID, saved to a text file beside the logbook.
    /// </summary>
    internal static class Bans
    {
        internal sealed class Record
        {
            public ulong SteamId;
            public string Name;
            public string Reason;
            public DateTime When;

            /// <summary>
            /// Reason goes last so pipes inside it survive Parse. A pipe in Name would shift the
            /// fields, so it is written as '/'.
            /// </summary>
            public string Line => $"{SteamId}|{When:yyyy-MM-dd HH:mm:ss}|{Name?.Replace('|', '/')}|{Reason}";

            /// <summary>
            /// Needs at least four fields and a numeric id, or it returns null and Load drops the
            /// line. A date that fails to parse is not rejected; When is just left at its default.
            /// Example: "7|x|Bob|spam|bot" gives id 7, Name "Bob" and Reason "spam|bot", because
            /// every field from the fourth on is joined back with pipes.
            /// </summary>
            public static Record Parse(string line)
            {
                var f = line.Split('|');
                if (f.Length < 4) return null;
                if (!ulong.TryParse(f[0], out ulong id)) return null;
                DateTime.TryParse(f[1], System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime w);
                return new Record { SteamId = id, When = w, Name = f[2], Reason = string.Join("|", f.Skip(3)) };
            }
        }

        /// <summary>
        /// The single source of truth; the file is only a copy of it.
        /// </summary>
        private static readonly Dictionary<ulong, Record> _banned = new();

        private static string FilePath => System.IO.Path.Combine(Logbook.Folder, "trophy-wall.txt");

        public static int Count => _banned.Count;
        public static IEnumerable<Record> All => _banned.Values;

        public static void Load()
        {
            // Cleared first so that a reload drops entries deleted from the file. If an id appears
            // twice in the file, the later line wins.
            _banned.Clear();
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                foreach (var line in System.IO.File.ReadAllLines(FilePath))
                {
                    // Skips the two header lines that Save writes, and blank lines.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    var r = Record.Parse(line.Trim());
                    if (r != null) _banned[r.SteamId] = r;
                }
                Plugin.Log.LogInfo($"[TrophyWall] {_banned.Count} on the wall.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[TrophyWall] could not read the list: {ex.Message}"); }
        }

        private static void Save()
        {
            try
            {
                // Created before writing, since WriteAllLines needs the folder to exist.
                System.IO.Directory.CreateDirectory(Logbook.Folder);
                var lines = new List<string>
                {
                    "# Fishwarden trophy wall - one per line: steamid|when|name|reason",
                    "# Delete a line to let that player back in.",
                };
                lines.AddRange(_banned.Values.Select(r => r.Line));
                // The whole file is rewritten from the dictionary. Any hand edit made since the
                // last Load is overwritten by the next Add or Remove.
                System.IO.File.WriteAllLines(FilePath, lines);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[TrophyWall] could not save: {ex.Message}"); }
        }

        public static bool IsBanned(ulong steamId) => _banned.ContainsKey(steamId);

        /// <summary>
        /// A connection with no known player, or whose SteamID cannot be read, counts as not
        /// banned.
        /// </summary>
        public static bool IsBanned(FishNet.Connection.NetworkConnection conn)
        {
            var p = Sender.PlayerFor(conn);
            if (p == null) return false;
            try { return IsBanned(p.SteamID); } catch { return false; }
        }

        public static void Add(ulong steamId, string name, string reason)
        {
            if (steamId == 0) return; // never put up a nameless trophy on an unread id
            // Stamped with local time. An existing record for the same id is replaced, not kept.
            _banned[steamId] = new Record { SteamId = steamId, Name = name, Reason = reason, When = DateTime.Now };
            Save();
            Plugin.Log.LogWarning($"[TrophyWall] mounted {name} ({steamId}): {reason}");
        }

        public static bool Remove(ulong steamId)
        {
            if (!_banned.Remove(steamId)) return false;
            Save();
            return true;
        }

        public static Record Find(string nameFragment)
        {
            // A null or empty fragment matches every record, because Contains("") is true. In that
            // case the first record the dictionary enumerates is returned.
            var q = (nameFragment ?? "").ToLowerInvariant();
            return _banned.Values.FirstOrDefault(r => (r.Name ?? "").ToLowerInvariant().Contains(q));
        }

        /// <summary>Sweep the lobby for anyone on the wall. Called from Tick.</summary>
        public static void Sweep()
        {
            if (!Plugin.IsHosting || !Plugin.EnforceBans.Value) return;
            try
            {
                foreach (var p in PlayerManager.Players)
                {
                    if (p == null || p == Player.LocalPlayer) continue;
                    ulong id;
                    try { id = p.SteamID; } catch { continue; }
                    // An id of 0 is skipped, matching Add, which never stores one.
                    if (id == 0 || !IsBanned(id)) continue;
                    var r = _banned[id];
                    // The announcement comes before the kick, so it is made even if the kick
                    // throws. It repeats on each sweep for as long as that player is still listed
                    // in the lobby.
                    Guard.Announce($"[Fishwarden] {p.SteamName} is on the trophy wall ({r.Reason}). Gone fishing.");
                    try
                    {
                        p.Owner.Kick(FishNet.Managing.Server.KickReason.Unset,
                            FishNet.Managing.Logging.LoggingType.Common,
                            "Fishwarden: banned - " + r.Reason);
                        Plugin.Log.LogWarning($"[TrophyWall] refused {p.SteamName} on rejoin.");
                    }
                    catch (Exception ex) { Plugin.Log.LogError($"[TrophyWall] kick failed: {ex.Message}"); }
                }
            }
            catch { }
        }
    }
}
