using System;
using System.Text.RegularExpressions;

namespace Fishwarden
{
    /// <summary>
    /// Getting text into the chat.
    ///
    /// Info/Ask/Hit/Ok appear only on this client: they are instructions to the admin at this
    /// seat. Broadcast and AsPlayer go through the server's chat channel, so everyone sees them.
    /// </summary>
    static class Chat
    {
        const string Blue = "#5FC8F0";
        const string Amber = "#FFD24A";
        const string Red = "#FF7A63";
        const string Green = "#7FD99A";

        /// <summary>Local notices to the admin.</summary>
        /// <remarks>
        /// Every message also goes to the log, so the audit trail never depends on the chat window.
        /// </remarks>
        public static void Info(string msg) { Send(Blue, "WARDEN", msg); }
        public static void Ask(string msg) { Send(Amber, "WARDEN", msg); }
        public static void Hit(string msg) { Send(Red, "WARDEN", msg); }
        public static void Ok(string msg) { Send(Green, "WARDEN", msg); }

        /// <summary>
        /// The log gets one tag-free copy of the whole message. Chat gets each non-empty line with
        /// its own coloured tag. Chat errors are swallowed so a notice never throws into the
        /// caller.
        /// </summary>
        static void Send(string colour, string tag, string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            Plugin.Log.LogInfo("[Fishwarden] " + Strip(msg));
            foreach (string line in msg.Split('\n'))
            {
                if (line.Length == 0) continue;
                try { ChatManager.ChatMessage("<color=" + colour + "><b>[" + tag + "]</b></color> " + line); }
                catch { }
            }
        }

        /// <summary>
        /// A visible message sent through the server under the local player's id.
        /// </summary>
        public static void Broadcast(string msg)
        {
            Plugin.Log.LogInfo("[Fishwarden] " + Strip(msg));
            string txt = "<color=" + Red + "><b>[WARDEN]</b></color> " + msg;
            try
            {
                Player me = Player.LocalPlayer;
                // With no server instance or local player, the message is shown only on this
                // client.
                if (Server.Instance != null && me != null)
                    Server.Instance.SendChatMessage(me.SteamID, txt);   // our player, the server's channel
                else
                    ChatManager.ChatMessage(txt);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Fishwarden] broadcast failed: " + e.Message); }
        }

        /// <summary>
        /// Speak as a specific player, through the server's chat channel under their id.
        /// Falls back to <see cref="Broadcast"/> when that is turned off.
        /// </summary>
        public static void AsPlayer(Player who, string msg)
        {
            if (who == null || string.IsNullOrEmpty(msg)) return;
            // With the setting off, the message goes out under the local player's id with the
            // warden tag.
            if (!Plugin.MuteSpeaksAsPlayer.Value) { Broadcast(msg); return; }

            Plugin.Log.LogInfo("[Fishwarden] (as " + who.SteamName + ") " + Strip(msg));
            try
            {
                // No tag is added, so it appears as that player's own chat line.
                Server.Instance.SendChatMessage(who.SteamID, msg);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Fishwarden] could not speak as them: " + e.Message);
            }
        }

        /// <summary>
        /// The non-greedy match removes each tag on its own. For example, "&lt;b&gt;x&lt;/b&gt;"
        /// becomes "x".
        /// </summary>
        static string Strip(string s) { return s == null ? "" : Regex.Replace(s, "<.*?>", ""); }
    }
}
