using System;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// The drawn console's right-hand column: the drawn twin of the native console's tweaks tab.
    /// Island travel for the whole lobby, where we are, and the two fixes for the base game.
    /// Must be called from an IMGUI pass such as OnGUI.
    /// </summary>
    internal static class Tweaks
    {
        public static void Draw()
        {
            Theme.Header("YOUR TOOLS");
            GUILayout.BeginHorizontal();
            // Island travel moves the whole lobby, not only you.
            if (GUILayout.Button("Previous island" + Plugin.KeyLabel("PrevIsland"), GUILayout.Height(Theme.RowH))) Do(() => HostTools.Next(true));
            if (GUILayout.Button("Next island" + Plugin.KeyLabel("NextIsland"), GUILayout.Height(Theme.RowH))) Do(() => HostTools.Next(false));
            GUILayout.EndHorizontal();
            Theme.Line(HostTools.Where(), Theme.Faint);

            Theme.Rule();
            Theme.Header("VANILLA BUG FIXES");
            if (GUILayout.Toggle(Plugin.FixJoining.Value, "Fix black screen on join") != Plugin.FixJoining.Value)
                Do(() => { Plugin.FixJoining.Value = !Plugin.FixJoining.Value; return Plugin.FixJoining.Value ? "Join fix on." : "Join fix off."; });
            if (GUILayout.Toggle(Plugin.PruneBrokenPlayers.Value, "Fix the sinking boat") != Plugin.PruneBrokenPlayers.Value)
                Do(() => { Plugin.PruneBrokenPlayers.Value = !Plugin.PruneBrokenPlayers.Value; return Plugin.PruneBrokenPlayers.Value ? "Boat fix on." : "Boat fix off."; });
            Theme.Line("Both are bugs in the base game. Leave them on.", Theme.Faint);
        }

        // As the other columns do: the result, or what went wrong, shows as a toast.
        private static void Do(Func<string> act)
        {
            try { Dashboard.Toast(act()); }
            catch (Exception e) { Dashboard.Toast("Failed: " + e.Message); }
        }
    }
}
