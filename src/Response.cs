using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FishNet.Connection;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// What the plugin does about each category of trouble.
    ///
    /// Until 0.7 there were two switches for the whole plugin - watch, or get
    /// involved - and everything that was wrong got the same answer. (v0.8)
    ///
    /// A handful of families, not one switch per rule: the question is never
    /// "which rule" but "what does it mean that this happened".
    /// </summary>
    internal static class Response
    {
        /// <summary>
        /// Others and Other are different. Other is the fallback for any rule missing from Of;
        /// Others is a filed family with its own answer in Fire.
        /// </summary>
        internal enum Family
        {
            Attack,
            Economy,
            Guns,
            Conjuring,
            Travel,
            Others,
            Movement,
            Other,
        }

        /// <summary>
        /// The family a rule belongs to. <i>Other</i> keeps the old behaviour
        /// exactly, which is safer than it sounds: something nobody has filed
        /// under a family is something we have deliberately not classified,
        /// and silence is what it would have got anyway.
        /// </summary>
        public static Family FamilyOf(string rule)
        {
            Family f;
            // Null and unfiled rules both land in Other.
            return rule != null && Of.TryGetValue(rule, out f) ? f : Family.Other;
        }

        // ------------------------------------------------------------------
        // What the categories DEFAULT to.

        // Refused unless somebody opts out.
        static bool DefaultBlock(Family f) => true;
        /// <summary>
        /// Economy, Guns, Conjuring, Travel and Others answer back by default. Attack, Movement and
        /// Other do not, unless listed in TrollOn.
        /// </summary>
        static bool DefaultTroll(Family f) => f != Family.Attack && f != Family.Movement
                                              && f != Family.Other;

        // ------------------------------------------------------------------
        // Per-rule overrides, so one specific behaviour can be chosen without
        // changing the whole category.

        /// <summary>
        /// Whether the refusal happens at all. <b>On unless somebody says otherwise.</b>
        /// </summary>
        public static bool Blocks(string rule)
        {
            // A null rule is still refused.
            if (rule == null) return true;
            if (Listed(Plugin.BlockOff, rule)) return false;
            return DefaultBlock(FamilyOf(rule));
        }

        /// <summary>Whether they also get an answer back in-game.</summary>
        public static bool Trolls(string rule)
        {
            if (rule == null) return false;
            // The switch-off list wins, and it wins even for a rule that has been
            // moved onto the <i>on</i> list.
            if (Listed(Plugin.TrollOff, rule)) return false;
            // TrollOff is checked first, so a rule on both lists does not answer back.
            if (Listed(Plugin.TrollOn,  rule)) return true;
            return DefaultTroll(FamilyOf(rule));
        }

        /// <summary>
        /// Change the answer for one rule, and say what will now happen.
        /// The only way to do this is through here, from the menu: editing the
        /// file directly is deliberately not offered, because most private
        /// servers have nobody who knows where it lives or what it says.
        /// </summary>
        public static string Toggle(string rule, bool troll)
        {
            // Only the lists for the chosen mode are non-null. Add and Drop ignore null, so a
            // troll toggle never touches BlockOff and the reverse.
            var blockOff = troll ? null : Plugin.BlockOff;
            var trollOn = troll ? Plugin.TrollOn : null;
            var trollOff = troll ? Plugin.TrollOff : null;

            if (troll)
            {
                // The override outranks the category, in either direction: only a
                // choice that differs from the family's default is written down.
                bool on = !Trolls(rule);
                // Both troll lists are cleared first, so a rule is never left on both. Example: an
                // Economy rule now answering turns off and goes on TrollOff. Toggled again, it
                // matches the default and neither list holds it.
                Drop(trollOn, rule); Drop(trollOff, rule);
                if (on != DefaultTroll(FamilyOf(rule))) Add(on ? trollOn : trollOff, rule);
                return on ? rule + " now answers back." : rule + " no longer answers back.";
            }
            else
            {
                // `on` is the current state. A refused rule goes onto BlockOff; an unrefused one
                // is dropped from it, which restores the default of refusing.
                bool on = Blocks(rule);
                if (on) Add(blockOff, rule); else Drop(blockOff, rule);
                return !on
                    ? rule + " is refused again."
                    : rule + " is no longer refused - findings are recorded only.";
            }
        }

        static bool Listed(ConfigEntry<string> e, string rule)
        {
            if (e == null || string.IsNullOrEmpty(e.Value)) return false;
            // Entries are trimmed and compared ignoring case, so " Speed" matches "speed".
            return e.Value.Split(',').Any(x => string.Equals(x.Trim(), rule, StringComparison.OrdinalIgnoreCase));
        }
        static void Add(ConfigEntry<string> e, string rule)
        {
            if (e == null || Listed(e, rule)) return;
            // An empty value takes the bare name, avoiding a leading comma.
            e.Value = string.IsNullOrWhiteSpace(e.Value) ? rule : e.Value + "," + rule;
        }
        static void Drop(ConfigEntry<string> e, string rule)
        {
            if (e == null || string.IsNullOrEmpty(e.Value)) return;
            // Besides removing the rule, this rewrites the list trimmed and without blank entries,
            // even when the rule was not on it.
            e.Value = string.Join(",", e.Value.Split(',').Select(x => x.Trim())
                          .Where(x => x.Length > 0 && !string.Equals(x, rule, StringComparison.OrdinalIgnoreCase)).ToArray());
        }

        /// <summary>How many rules differ from what the plugin ships with.</summary>
        public static int Overridden => Count(Plugin.BlockOff) + Count(Plugin.TrollOn) + Count(Plugin.TrollOff);
        static int Count(ConfigEntry<string> e)
        {
            // Counts non-blank entries, so a name written twice counts twice.
            return e == null || string.IsNullOrWhiteSpace(e.Value)
                ? 0 : e.Value.Split(',').Count(x => x.Trim().Length > 0);
        }

        /// <summary>Answer a finding back at the player who caused it - at most once per cooldown. See <see cref="_lastAnswer"/>.</summary>
        public static void Answer(NetworkConnection conn, string rule)
        {
            // Only the host answers. A null rule, or one that does not answer back, ends here.
            if (!Plugin.IsHosting || rule == null) return;
            if (!Trolls(rule)) return;

            Player p;
            // Trusted senders are never answered, and any failure resolving the player gives up
            // without a word.
            try { if (Sender.IsTrusted(conn)) return; p = Sender.PlayerFor(conn); } catch { return; }
            if (p == null) return;

            ulong id;
            try { id = p.SteamID; } catch { return; }

            // Keyed by Steam id, so reconnecting does not reset the cooldown. realtimeSinceStartup
            // ignores timeScale.
            float now = Time.realtimeSinceStartup;
            if (_lastAnswer.TryGetValue(id, out float last) && now - last < Plugin.AnswerCooldown.Value) return;
            // Stamped before Fire runs, so the cooldown starts even when Fire returns null or
            // throws. Example: cooldown 30, answered at 100, next answer no sooner than 130.
            _lastAnswer[id] = now;

            // Null means nothing was done, so nothing is logged or said in chat.
            string did = Fire(p, id, rule);
            if (did == null) return;

            Plugin.Log.LogInfo($"[Response] {p.SteamName} · {rule} · {did}");

            try
            {
                // id % 997 is a number from 0 to 996 that stays the same for one player.
                string shame = Hazing.ShameFor(rule, (int)(id % 997));
                Chat.AsPlayer(p, shame);
            }
            catch { /* chat is a courtesy, not a promise */ }
        }

        /// <summary>The answer for the rule's family; one-shot answers already in effect return null.</summary>
        static string Fire(Player p, ulong key, string rule)
        {
            try
            {
                switch (FamilyOf(rule))
                {
                    // A gun. They can have their shot back.
                    case Family.Guns:      return Extras.HasBlowback(key) ? null : Extras.Blowback(p);

                    // Purge runs before Butterfingers. If Butterfingers then throws, the purge
                    // still stands and the catch returns null.
                    case Family.Conjuring: Actions.Purge(p); return Extras.IsButterfingers(key) ? null : Extras.Butterfingers(p);

                    case Family.Travel:    return Extras.Locker(p);

                    // A player already frozen is not passed to ToggleFreeze again; a repeat
                    // finding returns null and stays silent.
                    case Family.Others:    return Actions.IsFrozen(key) ? null : Actions.ToggleFreeze(p);

                    case Family.Economy:   return Extras.IsSkunked(key) ? null : Extras.Skunk(p);

                    // Attack, Movement and Other have no answer, so a TrollOn override for them
                    // still ends with null.
                    default:               return null;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Response] could not answer " + rule + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Any rule not filed here falls to Other and gets Other's defaults. A name added to
        /// Rules.Catalogue needs an entry here to get a family.
        /// </summary>
        static readonly Dictionary<string, Family> Of = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase)
        {
            // ---- impossible, with nothing sane to cause them ----
            ["teleport-crash"]   = Family.Attack,
            ["bad-numbers"]      = Family.Attack,
            ["lobby-crash"]      = Family.Attack,
            ["clone-spawn"]      = Family.Attack,
            ["crash-packet"]     = Family.Attack,
            ["packet-flood"]     = Family.Attack,

            ["worth-inflation"]  = Family.Economy,
            ["worth-nudge"]      = Family.Economy,
            ["free-purchase"]    = Family.Economy,
            ["not-for-sale"]     = Family.Economy,
            ["bought-a-creature"]= Family.Economy,
            ["bought-unpriced"]  = Family.Economy,
            ["purchase-other"]   = Family.Economy,
            ["catch-limit"]      = Family.Economy,
            ["force-finish"]     = Family.Economy,

            ["projectile-spoof"] = Family.Guns,
            ["remote-detonate"]  = Family.Guns,
            ["damage-spoof"]     = Family.Guns,
            ["creature-damage-spoof"]  = Family.Guns,

            ["chum"]             = Family.Conjuring,

            ["teleport-self"]    = Family.Travel,
            ["teleport-other"]   = Family.Travel,

            ["eat-as-other"]     = Family.Others,
            ["eat-toggle-other"] = Family.Others,
            ["bait-set-other"]         = Family.Others,
            ["bait-release-other"]     = Family.Others,
            ["bait-not-owned"]         = Family.Others,
            ["reload-other"]     = Family.Others,
            ["respawn-other"]    = Family.Others,
            ["self-revive"]      = Family.Others,
            ["force-drop"]       = Family.Others,
            ["boat-hijack"]      = Family.Others,
            ["npc-take"]         = Family.Others,
            ["chat-impersonation"] = Family.Others,
            ["inventory-push"]   = Family.Others,
            ["inventory-take"]   = Family.Others,
            ["item-move"]        = Family.Others,
            ["physics-grab"]     = Family.Others,
            ["pocket-unlock"]    = Family.Others,

            // ---- answered by what the host can SEE ----
            ["flying"]         = Family.Movement,
            ["flight"]         = Family.Movement,
            ["persistent-flight"] = Family.Movement,
            ["noclip"]         = Family.Movement,
            ["walking-on-water"] = Family.Movement,
            ["speed"]          = Family.Movement,
            ["projectile-flood"] = Family.Movement,
            ["runaway-physics"] = Family.Movement,
            ["no-reload"]      = Family.Movement,
            ["auto-fire"]      = Family.Movement,
            ["shot-through-wall"] = Family.Movement,
            ["perfect-accuracy"] = Family.Movement,
            ["hit-from-nowhere"] = Family.Movement,
            ["creature-hit-from-nowhere"] = Family.Movement,
            ["damage-impossible"] = Family.Movement,
            ["damage-above-weapon"] = Family.Movement,
            ["creature-damage-impossible"] = Family.Movement,
            ["creature-damage-above-weapon"] = Family.Movement,
        };

        // When each player was last answered, by Steam id.
        static readonly Dictionary<ulong, float> _lastAnswer = new Dictionary<ulong, float>();
    }
}
