using System;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fishwarden
{
    /// <summary>
    /// Keeping the game lobby open to however many players the host set in the console.
    /// </summary>
    internal static class Lobby
    {
        private static int _applied;
        public static int Applied => _applied;

        /// <summary>
        /// Raise the lobby to the configured size. Reports honestly: if nothing here can be
        /// shown to have changed anything, it says so rather than logging a call that returned
        /// a flag.
        /// </summary>
        public static string Widen()
        {
            // A missing config entry counts as 0, which leaves the lobby size to the game.
            int want = Plugin.LobbySize != null ? Plugin.LobbySize.Value : 0;
            if (want <= 0)
            {
                Plugin.Log.LogInfo("[Lobby] MaxPlayers is 0, so the lobby holds whatever the game says. " +
                                   "Raise it in the console under Warden, or set Lobby/MaxPlayers in the config.");
                return null;
            }

            // Returns before any change, so a non-host never reaches the reflection below.
            if (!Plugin.IsHosting) return "Only the host decides how big the lobby is.";

            string did = "";

            // 1. FishNet, which is what actually caps who can be connected. This is the one
            //    that can stop a player joining, so it is the one that matters.
            try
            {
                var netMgr = UnityEngine.Object.FindAnyObjectByType<FishNet.Managing.NetworkManager>();
                var server = netMgr != null ? netMgr.ServerManager : null;
                if (server != null)
                {
                    // Looked up by name, so a server manager without this method is logged and
                    // skipped instead of throwing.
                    var setMax = AccessTools.Method(server.GetType(), "SetMaximumClients");
                    if (setMax != null)
                    {
                        setMax.Invoke(server, new object[] { want });
                        did += "FishNet ";
                    }
                    else Plugin.Log.LogWarning("[Lobby] no SetMaximumClients on the server manager.");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Lobby] FishNet cap: " + e.Message); }

            // 2. The game's own count, if it keeps one where it can be got at.
            try
            {
                int set = 0;
                foreach (Type t in typeof(Player).Assembly.GetTypes())
                {
                    if (t == null || t.IsNested) continue;
                    foreach (string name in new[] { "MaxPlayers", "maxPlayers", "_maxPlayers" })
                    {
                        var f = AccessTools.Field(t, name);
                        if (f == null || f.FieldType != typeof(int)) continue;
                        // Every matching int field in the game's assembly is set. Instance fields
                        // are set only on the first live object of that type found.
                        if (f.IsStatic) { f.SetValue(null, want); set++; }
                        else
                        {
                            var instance = UnityEngine.Object.FindAnyObjectByType(t);
                            if (instance != null) { f.SetValue(instance, want); set++; }
                        }
                    }
                }
                // A field counts as done even if the game never reads it, which is why the message
                // says it may be inert.
                if (set > 0) did += set + " game field(s, may be inert) ";
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Lobby] game field: " + e.Message); }

            // 3. The Steam lobby itself. Reported by WHETHER IT HAPPENED, not by a return code
            //    nobody checked.
            if (Steam(want)) did += "Steam ";

            // Recorded even when nothing could be changed.
            _applied = want;

            string msg = string.IsNullOrEmpty(did)
                ? "Could not find anything to raise - the lobby size is unchanged."
                : "Lobby raised to " + want + " (" + did.Trim() + ").";
            Plugin.Log.LogInfo("[Lobby] " + msg);
            return msg;
        }

        private static bool Steam(int want)
        {
            try
            {
                // Found by scanning the loaded assemblies - not by naming Steamworks.NET, which
                // this build does not reference.
                var asm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name.IndexOf("steamworks", StringComparison.OrdinalIgnoreCase) >= 0);
                if (asm == null) return false;

                var mmType = asm.GetTypes().FirstOrDefault(t => t.Name == "SteamMatchmaking");
                var set = mmType != null ? AccessTools.Method(mmType, "SetLobbyMemberLimit") : null;
                if (set == null) return false;

                // The lobby id, taken from the game's own lobby code - there is no saved id.
                object id = null;
                foreach (Type t in typeof(Player).Assembly.GetTypes())
                {
                    if (t == null || t.IsNested) continue;
                    foreach (string name in new[] { "CurrentLobbyID", "LobbyID", "LobbyId" })
                    {
                        var p = AccessTools.Property(t, name);
                        if (p == null || p.GetMethod == null) continue;
                        var instance = p.GetMethod.IsStatic ? null : UnityEngine.Object.FindAnyObjectByType(t);
                        if (!p.GetMethod.IsStatic && instance == null) continue;
                        // The first non-null value wins. On each type, the property names are
                        // tried before the field names.
                        var v = p.GetValue(instance, null); if (v != null) { id = v; break; }
                    }
                    if (id != null) break;

                    // The wrapper keeps it as a private field when it is not a property.
                    foreach (string name in new[] { "<CurrentLobbyID>k__BackingField", "m_steamIDLobby", "m_ulSteamIDLobby", "_lobbyId", "LobbyId" })
                    {
                        var f = AccessTools.Field(t, name);
                        if (f == null) continue;
                        var instance = f.IsStatic ? null : UnityEngine.Object.FindAnyObjectByType(t);
                        if (!f.IsStatic && instance == null) continue;
                        var v = f.GetValue(instance); if (v != null) { id = v; break; }
                    }
                    if (id != null) break;
                }
                if (id == null) { Plugin.Log.LogWarning("[Lobby] no lobby id to resize."); return false; }

                // Refuses anything that is not a plausible id rather than asking and hoping.
                var ps = set.GetParameters();
                // The id must be an instance of the method's first parameter type, so an id held
                // in any other type is refused.
                if (ps.Length != 2 || !ps[0].ParameterType.IsInstanceOfType(id)) return false;

                object result = set.Invoke(null, new object[] { id, want });
                Plugin.Log.LogInfo("[Lobby] SetLobbyMemberLimit(" + want + ") returned " + result);
                // True means only that the call was made. Its result is logged but not checked.
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Lobby] Steam limit: " + e.Message); return false; }
        }
    }
}
