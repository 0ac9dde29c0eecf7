using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fishwarden
{
    /// <summary>
    /// Takes a screenshot when something gets acted on, so the owner has pictures to look at
    /// if there is ever doubt at a ban appeal.
    ///
    /// Capped per session and rate-limited, because these are real image files and a week of
    /// heavy play could otherwise fill the disk. Everything is written to the evidence folder
    /// beside the logbook and nowhere else.
    /// </summary>
    internal static class Evidence
    {
        private static int _sessionCount;

        public static int SessionCount { get { return _sessionCount; } }

        public static string Folder
        {
            get { return Path.Combine(Logbook.Folder, "evidence"); }
        }

        /// <summary>Whether one can be taken now. Cheap, so callers can bail out early.</summary>
        public static bool Ready
        {
            get
            {
                if (!Plugin.CaptureEvidence.Value) return false;
                if (_sessionCount >= Plugin.EvidenceSessionCap.Value) return false;
                return (Time.realtimeSinceStartup - _lastShot) >= Plugin.EvidenceCooldown.Value;
            }
        }

        public static void Capture(Entry entry)
        {
            if (!Ready || entry == null) return;
            // The cooldown and count are charged before the capture starts, so a capture that
            // fails to start or fails to write still uses up a slot and waits out the cooldown
            // instead of retrying every frame.
            _lastShot = Time.realtimeSinceStartup;
            _sessionCount++;

            string file = FileName(entry);
            try { Plugin.Instance.StartCoroutine(Grab(file, entry)); }
            catch (Exception e) { Plugin.Log.LogWarning("[Evidence] could not start capture: " + e.Message); }
        }

        /// <summary>
        /// The entry only gets the file name once the file is on disk, so a failed capture leaves
        /// the entry with no shot attached.
        /// </summary>
        private static IEnumerator Grab(string fileName, Entry entry)
        {
            // Wait for the frame to finish rendering before photographing it.
            yield return new WaitForEndOfFrame();

            Texture2D shot = null;
            try
            {
                shot = ScreenCapture.CaptureScreenshotAsTexture();
                byte[] png = shot.EncodeToPNG();

                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(Path.Combine(Folder, fileName), png);
                Logbook.AttachShot(entry, fileName);
                Plugin.Log.LogInfo(string.Format("[Evidence] captured {0} ({1} KB)", fileName, png.Length / 1024));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Evidence] capture failed: " + e.Message);
            }
            finally
            {
                // The screenshot texture is a Unity object, so it has to be destroyed by hand, and
                // this runs even when encoding or writing throws.
                if (shot != null) UnityEngine.Object.Destroy(shot);
            }
        }

        private static string FileName(Entry e)
        {
            // Invariant culture and no colons give the same name on every locale and a name
            // Windows accepts.
            string when = e.When.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
            return when + "_" + Safe(e.Who) + "_" + Safe(e.Verdict.Rule) + ".png";
        }

        // A steam name could contain anything, and this becomes part of a file name.
        private static string Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "unknown";
            // Tags are removed whole, then everything but letters, digits, underscore and hyphen;
            // "<b>Ann</b> #1" becomes "Ann1".
            s = Regex.Replace(s, "<.*?>", "");
            s = Regex.Replace(s, "[^A-Za-z0-9_-]", "");
            if (s.Length == 0) return "unknown";
            return s.Length > 24 ? s.Substring(0, 24) : s;
        }

        /// <summary>
        /// Starts far in the past so the first capture is not held back by the cooldown.
        /// </summary>
        private static float _lastShot = -999f;
    }
}
