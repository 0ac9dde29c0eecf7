using System;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// What is decided, and how.
    ///
    /// Two questions, not one. The first is <b>what happens to people we can
    /// prove something about</b>. The second is <b>what happens to people we are
    /// only guessing about</b>, and that one is deliberately a separate dial. A
    /// thing nobody would do by accident is one experience; a shot that is merely
    /// impossible may be somebody's ping, so it can be left alone while the rest
    /// is begging for a response. Lumping the two together is how a perfectly
    /// normal player gets taken out of another player's tackle box. (v0.4)
    /// </summary>
    internal static class Policy
    {
        /// <summary>
        /// These defaults equal the Block level's table (proven Block, suspicious Log), so a fresh
        /// install reports itself as "Block" rather than "Custom".
        /// </summary>
        public static Action Proven    = Action.Block;
        public static Action Suspicious = Action.Log;

        /// <summary>
        /// Each setter persists at once. Changing only one dial can leave a mix that matches no
        /// level, which CurrentName and Spell then report as custom.
        /// </summary>
        public static void SetProven(Action a)   { Proven = a;     Save(); }
        public static void SetSuspicious(Action a){ Suspicious = a; Save(); }

        public static void Adopt(Level l)
        {
            // Only the Certain and Strong columns are copied. Any other confidence is answered in
            // For, and always with Log.
            Proven     = Table(l, Confidence.Certain);
            Suspicious = Table(l, Confidence.Strong);
            Save();
        }

        /// <summary>
        /// True if the current mix is exactly this level's table - lets the page
        /// say where a level name came from when the two drift apart.
        /// </summary>
        public static bool Matches(Level l) =>
            Proven == Table(l, Confidence.Certain) && Suspicious == Table(l, Confidence.Strong);

        /// <summary>
        /// The name of whichever level the current mix matches, or "Custom" if
        /// somebody has tuned one thing by hand.
        /// </summary>
        public static string CurrentName()
        {
            // The four tables are all different, so at most one level can match. If a new level
            // repeated a table, the one with the lowest enum value would win, because GetValues
            // returns them in value order.
            foreach (Level l in Enum.GetValues(typeof(Level)))
                if (Matches(l)) return Name(l);
            return "Custom";
        }

        public static void Load()
        {
            // Until the config entries exist, the defaults stay and Save does nothing, so changes
            // live only in memory.
            if (Plugin.ProvenCosts == null) return;
            Proven     = Plugin.ProvenCosts.Value;
            Suspicious = Plugin.SuspicionCosts.Value;
        }
        private static void Save()
        {
            if (Plugin.ProvenCosts == null) return;
            Plugin.ProvenCosts.Value   = Proven;
            Plugin.SuspicionCosts.Value = Suspicious;
        }

        /// <summary>What a given confidence costs, given where the two dials are set.</summary>
        public static Action For(Level level, Confidence c)
        {
            // The answer comes from the dials as set, not from the level's table, so hand-tuned
            // values take effect.
            if (c == Confidence.Certain) return Proven;
            if (c == Confidence.Strong)  return Suspicious;
            return Action.Log;             // a hunch is never taken to court
        }

        /// <summary>The fixed combinations each named level stands for.</summary>
        public static Action Table(Level level, Confidence c)
        {
            // Unknown levels fall to Log, the least a table can give.
            switch (level)
            {
                case Level.Watch:    return Action.Log;
                case Level.Block:    return c == Confidence.Certain ? Action.Block : Action.Log;
                case Level.Strict:   return c == Confidence.Certain ? Action.Remove
                                          : c == Confidence.Strong   ? Action.Block : Action.Log;
                case Level.Lockdown: return c == Confidence.Certain ? Action.Remove
                                          : c == Confidence.Strong   ? Action.Remove : Action.Log;
                default:             return Action.Log;
            }
        }

        public static string Name(Level l)
        {
            switch (l)
            {
                case Level.Watch:    return "Watch";
                case Level.Block:    return "Block";
                case Level.Strict:   return "Strict";
                case Level.Lockdown: return "Lockdown";
                default:             return l.ToString();
            }
        }

        /// <summary>
        /// The plain-English line shown to the host. No jargon, no CVE names -
        /// these people are here to play games.
        /// </summary>
        public static string Explain(Level l)
        {
            switch (l)
            {
                case Level.Watch:    return "WATCHING - writing everything down, stopping nothing";
                case Level.Block:    return "BLOCKING - proven cheats do not work, nobody is removed";
                case Level.Strict:   return "STRICT - proven cheats get you removed, suspicious ones are blocked";
                case Level.Lockdown: return "LOCKDOWN - proven and repeated suspicion both get you removed";
                default:             return Name(l);
            }
        }

        /// <summary>
        /// Both dials on one line - the number the host always asks for when they
        /// say "what is actually set?".
        /// </summary>
        public static string Grid(Level l)
            => "proven: " + Proven.ToString().ToLower() + "   suspicious: " + Suspicious.ToString().ToLower() + "   hunch: log";

        /// <summary>A named level explains itself; anything else is spelled out as custom.</summary>
        public static string Spell()
        {
            foreach (Level l in Enum.GetValues(typeof(Level)))
                if (Matches(l)) return Explain(l);
            // Example: proven Remove, suspicious Log gives "CUSTOM - proven cheats are removed,
            // suspicious ones are watched".
            return "CUSTOM - proven cheats are " + Costs(Proven).ToLowerInvariant()
                 + ", suspicious ones are " + Costs(Suspicious).ToLowerInvariant();
        }

        public static string Costs(Action a)
        {
            switch (a)
            {
                case Action.Log:    return "Watched";
                case Action.Block:  return "Blocked";
                case Action.Remove: return "Removed";
                default:            return a.ToString();
            }
        }
    }
}
