/*
 * Intercepts the game's server-command check with a Harmony prefix, so slash commands whose first
 * word is in a fixed list are handled here and reported as successful, while any other text goes
 * on to the game's own parser. Install patches the method once. Pre splits the chat line into a
 * lower-cased name and a trimmed argument, and Handle sends the name to a per-command method. Most
 * commands that target a player go through WithPlayer, which resolves the name with Find and
 * echoes the result string, and every reply reaches local chat through Say. An exception inside
 * the prefix is logged and the line is then passed to the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace Fishwarden
{
    /// <summary>
    /// Hooks Dazed's own command parser so our names do NOT fall through to the
    /// built-in commands of the same name.
    /// Also claims /help warden, while plain /help stays Dazed's.
    /// </summary>
    internal static class Commands
    {
        /// <summary>
        /// Pre compares these entries exactly against the lower-cased first word, so each entry
        /// must be lower case. A command that is not listed here reaches the game's parser even if
        /// Handle has a case for it.
        /// </summary>
        static readonly string[] Ours = new[]
        {
            "net", "level", "rule", "warden",
            "logbook", "report",
            "crew", "uncrew", "pardon", "gut",
            "chum", "skunk", "unskunk", "cooler", "uncooler", "locker",
            "blowback", "butterfingers", "troll",
            "wall", "unban", "finder", "anchor", "help",
            "cases", "accept", "dismiss", "autokick", "trace", "summary", "selftest", "stress", "island", "fly",
            "purge", "mute", "freeze", "lockdown", "strip", "autotroll",
        };

        /// <summary>
        /// If the game's method cannot be found by name, chat commands stay unpatched with only a
        /// warning, and the rest of the plugin keeps loading.
        /// </summary>
        public static void Install(Harmony h)
        {
            var isCmd = AccessTools.Method(typeof(DazedCommands), "IsServerCommand");
            if (isCmd == null)
            {
                Plugin.Log.LogWarning("[Fishwarden] chat commands unavailable - IsServerCommand not found.");
                return;
            }
            // Harmony binds Pre's fullCommand to the original argument of the same name and
            // __result to the original's return value.
            h.Patch(isCmd, prefix: new HarmonyMethod(AccessTools.Method(typeof(Commands), nameof(Pre))));
        }

        /// <summary>
        /// Returning true runs the original, and returning false skips it with __result as its
        /// answer. Example: "/Crew  Bob " gives body "Crew  Bob", name "crew" and arg "Bob".
        /// </summary>
        static bool Pre(string fullCommand, ref bool __result)
        {
            try
            {
                // Text without a leading slash, and a bare "/", is left for the game.
                if (string.IsNullOrEmpty(fullCommand) || !fullCommand.StartsWith("/")) return true;
                var body = fullCommand.Substring(1).Trim();
                if (body.Length == 0) return true;

                // Only the first space splits the line, so inner spaces stay in arg and names that
                // contain spaces still reach Find whole.
                var space = body.IndexOf(' ');
                var name = (space < 0 ? body : body.Substring(0, space)).ToLowerInvariant();
                var arg = space < 0 ? "" : body.Substring(space + 1).Trim();

                // /help alone is Dazed's page - /help warden is ours.
                if (name == "help" && !arg.StartsWith("warden", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (!Ours.Contains(name)) return true;

                // Handle runs before the command is claimed, so if it throws, the catch returns
                // true and the game also sees the line.
                Handle(name, arg);
                __result = true;          // claim success
                return false;             // skip Dazed entirely
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Fishwarden] command error: " + e);
                return true;              // never break chat over our bug
            }
        }

        /// <summary>
        /// Names without a case do nothing. Net, level and warden share one handler, and each case
        /// ends by printing through Say, either directly or through WithPlayer or HostOnly.
        /// </summary>
        static void Handle(string cmd, string arg)
        {
            switch (cmd)
            {
                case "help": Help(); break;

                case "net": case "level": case "warden": Net(arg); break;
                case "rule": Rule(arg); break;
                case "logbook": Recent(); break;
                case "report": Report(); break;

                case "crew": WithPlayer(arg, Crew.Grant); break;
                case "uncrew": WithPlayer(arg, Crew.Revoke); break;
                case "pardon":
                    // Clears the player's record in three stores keyed by SteamID: logbook
                    // strikes, rollback data and any effect held by Extras.
                    WithPlayer(arg, p => { Logbook.Pardon(p.SteamID); Rollback.Clear(p.SteamID); Extras.Release(p.SteamID); return p.SteamName + " pardoned - strikes cleared."; });
                    break;
                case "gut": Gut(arg); break;

                // Acts as a toggle on Extras.ChumOut, clearing chum when it is out and dropping it
                // otherwise. Only the host may use it.
                case "chum": HostOnly(() => Extras.ChumOut ? DropOrClear() : Extras.DropChum()); break;
                case "skunk": WithPlayer(arg, Extras.Skunk); break;
                case "unskunk": WithPlayer(arg, Extras.Unskunk); break;
                case "cooler": WithPlayer(arg, Extras.Cool); break;
                case "uncooler": WithPlayer(arg, Extras.Uncool); break;
                case "locker": WithPlayer(arg, Extras.Locker); break;
                case "blowback": WithPlayer(arg, Extras.Blowback); break;
                case "troll": WithPlayer(arg, Troll.Toggle); break;
                case "butterfingers": WithPlayer(arg, Extras.Butterfingers); break;

                case "wall": Wall(); break;
                case "unban": Unban(arg); break;
                case "finder": Say(ClientWatch.Readout()); break;
                case "anchor": Anchor(); break;

                case "cases": Say(Cases.List()); break;
                case "accept": Decide(arg, true); break;
                case "dismiss": Decide(arg, false); break;
                case "autokick": AutoKick(arg); break;
                case "trace": TraceCmd(arg); break;
                case "fly": Say(HostTools.ToggleFly()); break;
                case "island": Island(arg); break;
                case "purge":
                    // "all" is taken as the keyword before any name lookup.
                    if (arg.Equals("all", StringComparison.OrdinalIgnoreCase)) { Say(Actions.PurgeAll()); break; }
                    WithPlayer(arg, Actions.Purge);
                    break;
                case "mute": Mute(arg); break;
                case "freeze": WithPlayer(arg, Actions.ToggleFreeze); break;
                case "strip": WithPlayer(arg, Actions.Strip); break;
                case "lockdown": Say(Actions.ToggleLockdown()); break;
                case "autotroll": AutoTrollCmd(arg); break;

                case "selftest": foreach (var line in SelfTest.Run()) Say(line); break;
                case "summary": foreach (var line in Summary.Lines(true)) Say(line); break;
                // A missing or non-numeric argument falls back to 20000. Any parsed number,
                // including zero or a negative, is passed on as it is.
                case "stress": { int n; if (!int.TryParse(arg, out n)) n = 20000; foreach (var line in SelfTest.Stress(n)) Say(line); break; }
            }
        }

        /// <summary>
        /// Wraps ClearChum so that both branches of the chum toggle yield a reply string.
        /// </summary>
        static string DropOrClear() { Extras.ClearChum(); return "Chum cleared."; }

        // ---- help ------------------------------------------------------

        static void Help()
        {
            // The command list is fixed text, not built from Ours or Handle.
            Say("Fishwarden " + Plugin.PluginVersion);
            Say("  /level watch|block|strict|lockdown    /level status");
            Say("  /logbook  /report  /wall  /unban <n>");
            Say("  /crew <n>  /uncrew <n>  /pardon <n>  /gut <n|all>");
            Say("  /chum  /skunk <n>  /cooler <n>  /locker <n>");
            Say("  /blowback <n>  /butterfingers <n>  /troll <n>");
            Say("  /mute <n> [swearing|racism|antisemitism|politics|shouting]");
            Say("  /freeze <n>  /strip <n>  /purge <n|all>  /lockdown");
            Say("  /cases  /accept <n|all>  /dismiss <n|all>  /autokick on|off  /rule off <name>");
            Say("  /summary  -  what everyone has been trying");
            Say("  /selftest  -  check the guard is behaving   /stress [n]");
            Say("  /island <n>|next|prev  -  move the whole lobby   /fly");
            Say("  /trace  -  what got called that I have no rule for");
            Say("  /finder (as a guest)  /anchor");
        }

        // ---- host commands ---------------------------------------------

        static void Net(string arg)
        {
            // With no argument, /level or /net behaves like /level status.
            if (string.IsNullOrEmpty(arg)) { Status(); return; }
            // The four fixed levels are matched first, ignoring case, and each one echoes the
            // resulting policy.
            switch (arg.ToLowerInvariant())
            {
                case "watch": Plugin.SetLevel(Level.Watch); Say(Policy.Spell()); return;
                case "block": Plugin.SetLevel(Level.Block); Say(Policy.Spell()); return;
                case "strict": Plugin.SetLevel(Level.Strict); Say(Policy.Spell()); return;
                case "lockdown": Plugin.SetLevel(Level.Lockdown); Say(Policy.Spell()); return;
                case "status": Status(); return;
            }
            // A named preset, not a level.
            var preset = Presets.Find(arg);
            // Presets.Find gets the argument in its original case. A null result means no such
            // preset, which falls through to the usage text listing every preset name.
            if (preset != null) { Say(Presets.Apply(preset)); return; }

            Say("usage: /level watch | block | strict | lockdown");
            Say("   or a preset: " + string.Join(", ", Presets.All.Select(p => p.Name)));
        }

        static void Rule(string arg)
        {
            // With no argument, the command lists the rules that are switched off instead of
            // changing anything.
            if (string.IsNullOrWhiteSpace(arg))
            {
                Say(Rules.DisabledCount == 0
                    ? "Every rule is switched on."
                    : "Not checking: " + string.Join(", ", Rules.Disabled));
                Say("usage: /rule off <name>  |  /rule on <name>");
                return;
            }
            var space = arg.IndexOf(' ');
            // A lone word such as "/rule off" has no space and so gets the usage line.
            if (space < 0) { Say("usage: /rule off <name>  |  /rule on <name>"); return; }

            var verb = arg.Substring(0, space).ToLowerInvariant();
            var name = arg.Substring(space + 1).Trim();

            // Disable and Enable report whether the state changed. Example: "/rule OFF foo bar"
            // gives verb "off" and name "foo bar".
            if (verb == "off") Say(Rules.Disable(name) ? $"'{name}' switched off." : $"'{name}' was already off.");
            else if (verb == "on") Say(Rules.Enable(name) ? $"'{name}' switched back on." : $"'{name}' was already on.");
            else Say("usage: /rule off <name>  |  /rule on <name>");
        }

        static void Status()
        {
            // When the startup check failed, at most four failure lines are shown and nothing
            // else.
            if (!TackleCheck.Passed)
            {
                Say("Fishwarden is DISARMED - the game changed and the guard could not attach.");
                foreach (var f in TackleCheck.Failures.Take(4)) Say("  " + f);
                return;
            }

            Say("Fishwarden " + Plugin.PluginVersion + " - " + Policy.Spell() + " - " + TackleCheck.Summary());

            // A guest sees only the header line, because the remaining figures are host-side.
            if (!Plugin.IsHosting)
            {
                Say("  guest: nothing to enforce here. /finder for what I have seen.");
                return;
            }

            Say("  " + Catalogue.Summary());
            Say("  auto-kick: " + (Plugin.AutoKick.Value ? "ON" : "OFF - cases wait for you"));
            if (Cases.PendingCount > 0) Say($"  {Cases.PendingCount} case(s) waiting - /cases");

            var extra = Extras.Status();
            if (extra.Length > 0) Say("  " + extra);

            var tally = Logbook.Tally();
            // An empty tally ends the status here.
            if (tally.Count == 0) { Say("  no findings this session - clean water."); return; }

            // Players are listed by strikes, highest first. With KickThreshold at 3, a player with
            // exactly 3 strikes is marked over threshold because the test is >=.
            foreach (var kv in tally.OrderByDescending(k => k.Value))
            {
                Say($"  {Logbook.Name(kv.Key)}: {kv.Value} strikes" +
                    (kv.Value >= Plugin.KickThreshold.Value ? " (over threshold)" : "") +
                    (Rollback.HasDamage(kv.Key) ? " - /gut to undo" : ""));
            }
        }

        static void Recent()
        {
            // Prints each entry that Logbook.Tail(8) returns, or a notice when there are none.
            var hits = Logbook.Tail(8);
            if (hits.Count == 0) { Say("Logbook is empty."); return; }
            foreach (var e in hits) Say(e.Line);
        }

        static void Report()
        {
            try
            {
                // Creates the folder if needed. The file name carries local time to the second, so
                // two reports written in the same second share a name, and File.WriteAllText
                // replaces the first.
                Directory.CreateDirectory(Logbook.Folder);
                var path = Path.Combine(Logbook.Folder, "report_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".txt");
                File.WriteAllText(path, Logbook.Report());
                Say("Report written: " + path);
            }
            catch (Exception e) { Say("Could not write the report: " + e.Message); }
        }

        static void Gut(string arg)
        {
            // Only the host may undo. "all", in any case, restores the whole world instead of one
            // player's damage.
            if (!Plugin.IsHosting) { Say("Only the host can undo anything."); return; }
            if (arg.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                Say(Rollback.RestoreWorld());
                return;
            }
            WithPlayer(arg, p => Rollback.Gut(p.SteamID));
        }

        static void Wall()
        {
            // The header shows the full count, but only the first 12 entries of Bans.All are
            // printed.
            if (Bans.Count == 0) { Say("Trophy wall is empty."); return; }
            Say($"Trophy wall ({Bans.Count}):");
            foreach (var b in Bans.All.Take(12))
                Say($"  {b.Name} - {b.Reason} ({b.When:yyyy-MM-dd})");
        }

        static void Unban(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg)) { Say("Who? /wall lists them."); return; }
            // The raw text is matched by Bans.Find, and removal then uses the SteamId of the entry
            // it returns.
            var hit = Bans.Find(arg);
            if (hit == null) { Say("Nobody on the wall matching \"" + arg + "\"."); return; }
            Bans.Remove(hit.SteamId);
            Say(hit.Name + " taken off the wall - they can rejoin.");
        }

        static void Decide(string arg, bool accept)
        {
            if (!Plugin.IsHosting) { Say("Only the host reviews cases."); return; }
            // An empty argument only gives a hint. "all" acts on every case, and anything else
            // must be a number.
            if (string.IsNullOrWhiteSpace(arg)) { Say(accept ? "Accept which? /cases lists them." : "Dismiss which? /cases lists them."); return; }

            if (arg.Equals("all", StringComparison.OrdinalIgnoreCase))
            { Say(accept ? Cases.AcceptAll() : Cases.DismissAll()); return; }

            int n;
            // Accepts both "3" and "#3", because leading '#' characters are trimmed before
            // parsing. The number goes to Cases as typed.
            if (!int.TryParse(arg.TrimStart('#'), out n)) { Say($"'{arg}' is not a case number. /cases lists them."); return; }

            Say(accept ? Cases.Accept(n) : Cases.Dismiss(n));
        }

        static void AutoKick(string arg)
        {
            // "on"/"true" and "off"/"false" set the value, an empty argument flips it, and
            // anything else only prints usage.
            var a = arg.ToLowerInvariant();
            if (a == "on" || a == "true") Plugin.AutoKick.Value = true;
            else if (a == "off" || a == "false") Plugin.AutoKick.Value = false;
            else if (a.Length == 0) Plugin.AutoKick.Value = !Plugin.AutoKick.Value;
            else { Say("usage: /autokick on | off"); return; }

            Say(Plugin.AutoKick.Value
                ? "Auto-kick ON - players are removed as soon as they cross the threshold."
                : "Auto-kick OFF - crossing the threshold opens a case for you to accept or dismiss.");
        }

        static void AutoTrollCmd(string arg)
        {
            // With no argument, the current mode is shown without changing it.
            var a = (arg ?? "").Trim().ToLowerInvariant();
            if (a.Length == 0)
            {
                Say(AutoTroll.Summary());
                Say("usage: /autotroll off | proven | strikes | rules");
                return;
            }
            // Each keyword selects one Trigger mode, and the new summary is printed after the
            // change.
            switch (a)
            {
                case "off": AutoTroll.SetMode(AutoTroll.Trigger.Off); break;
                case "proven": AutoTroll.SetMode(AutoTroll.Trigger.AnyProven); break;
                case "strikes": AutoTroll.SetMode(AutoTroll.Trigger.AfterStrikes); break;
                case "rules": AutoTroll.SetMode(AutoTroll.Trigger.ChosenRules); break;
                default: Say("usage: /autotroll off | proven | strikes | rules"); return;
            }
            Say(AutoTroll.Summary());
        }

        static void Mute(string arg)
        {
            // "/mute <player> <category>" - categories are the values of MuteLines.Reason
            var reason = MuteLines.Reason.General;
            var words = arg ?? "";
            // The category is taken from the last word. If it is not a known category's name (a
            // number is not one), the whole text is kept as the player name, so names with spaces
            // still work.
            int sp = words.LastIndexOf(' ');
            // sp > 0 requires some text before the last space, so a single word is always taken as
            // the name with the General reason.
            if (sp > 0)
            {
                var last = words.Substring(sp + 1);
                MuteLines.Reason parsed;
                // The name check comes before TryParse because Enum.TryParse would also accept
                // numeric text.
                if (Enum.GetNames(typeof(MuteLines.Reason)).Contains(last, StringComparer.OrdinalIgnoreCase)
                    && Enum.TryParse(last, true, out parsed))
                {
                    reason = parsed;
                    words = words.Substring(0, sp);
                }
                else if (last.Equals("politics", StringComparison.OrdinalIgnoreCase))
                {
                    reason = MuteLines.Reason.Political;   // help says "politics", the reason says Political
                    words = words.Substring(0, sp);
                }
            }

            // Find prints its own message when no single player matches.
            var player = Find(words);
            if (player == null) return;
            Say(Actions.ToggleMute(player, reason));
        }

        static void Island(string arg)
        {
            var a = (arg ?? "").Trim().ToLowerInvariant();
            // With no argument or "status", the command prints the current island and the usage
            // line.
            if (a.Length == 0 || a == "status") { Say(HostTools.Where()); Say("usage: /island <number> | next | prev"); return; }
            if (a == "next") { Say(HostTools.Next(false)); return; }
            // "prev" and "back" both step backwards, which Next signals with true.
            if (a == "prev" || a == "back") { Say(HostTools.Next(true)); return; }
            int n;
            if (!int.TryParse(a, out n)) { Say("usage: /island <number> | next | prev"); return; }
            // The typed number is passed to GoTo reduced by one, so "/island 1" becomes GoTo(0).
            Say(HostTools.GoTo(n - 1));
        }

        static void TraceCmd(string arg)
        {
            var a = arg.ToLowerInvariant();
            // "on" sets only the unguarded trace, "off" clears both flags, and "all" sets both.
            // Any other text, including none, prints the trace summary.
            if (a == "on") { Plugin.TraceUnguarded.Value = true; Say("Trace on - unguarded RPCs will be logged."); return; }
            if (a == "off") { Plugin.TraceUnguarded.Value = false; Plugin.TraceEverything.Value = false; Say("Trace off."); return; }
            if (a == "all")
            {
                Plugin.TraceUnguarded.Value = true;
                Plugin.TraceEverything.Value = true;
                Say("Logging EVERY client RPC. Reproduce the thing once, then /trace off.");
                Say("Needs a restart to tap the guarded ones as well.");
                return;
            }
            Say(Trace.Summary());
        }

        static void Anchor()
        {
            // Each call flips the setting, and no argument is read.
            Plugin.Anchor.Value = !Plugin.Anchor.Value;
            Say("Anchor " + (Plugin.Anchor.Value ? "ON - teleports aimed at you will be refused." : "OFF - teleports are allowed but still logged."));
        }

        // ---- helpers ---------------------------------------------------

        static void HostOnly(Func<string> f)
        {
            // Guests get a refusal, and f is not called for them.
            if (!Plugin.IsHosting) { Say("Only the host can do that."); return; }
            Say(f());
        }

        static void WithPlayer(string arg, Func<Player, string> f)
        {
            // Find has already told the user why when it returns null, so nothing more is printed
            // here.
            var p = Find(arg);
            if (p == null) return;
            Say(f(p));
        }

        static Player Find(string query)
        {
            // Blank queries are refused before the player list is read.
            if (string.IsNullOrWhiteSpace(query)) { Say("Who? Try /net status for names."); return null; }

            // Collects every player except nulls and the local one. An exception while enumerating
            // is swallowed and keeps whatever was gathered before it.
            var others = new List<Player>();
            try
            {
                foreach (var p in PlayerManager.Players)
                    if (p != null && p != Player.LocalPlayer) others.Add(p);
            }
            catch { }

            if (others.Count == 0) { Say("Nobody else is here."); return null; }

            // The query and each name are compared only after Clean, so case, tags and punctuation
            // are ignored.
            var q = Clean(query);

            // Exact name first - "Fish" must not silently match "Fishwarden_Test".
            var exact = others.Where(p => Clean(p.SteamName) == q).ToList();
            // A unique exact match wins even if other names contain the query.
            if (exact.Count == 1) return exact[0];
            if (exact.Count > 1) { Ambiguous(exact); return null; }

            // The match works in both directions: the query may be part of the name, or the name
            // part of the query. The Length > 0 checks are needed because an empty cleaned name or
            // query is contained in every other one and would otherwise match every search.
            var hits = others.Where(p => { var n = Clean(p.SteamName); return n.Length > 0 && q.Length > 0 && (n.Contains(q) || q.Contains(n)); }).ToList();
            // Example: query "bob" finds "Bobby", and "captainbob" finds "Bob". The chosen name is
            // echoed so that a loose match is visible.
            if (hits.Count == 1) { Say("(matched \"" + query + "\" to " + hits[0].SteamName + ")"); return hits[0]; }
            if (hits.Count > 1) { Ambiguous(hits); return null; }

            // No exact or partial match leaves nothing to act on.
            Say("No player matching \"" + query + "\".");
            return null;
        }

        static void Ambiguous(List<Player> hits)
        {
            Say("That matches more than one player - be more specific: " + string.Join(", ", hits.Select(p => p.SteamName)));
        }

        static string Clean(string s)
        {
            // Example: "<b>Fish_Man</b>" loses its tags to become "Fish_Man" and then its
            // underscore to become "fishman". Letters outside A–Z are removed as well.
            if (string.IsNullOrEmpty(s)) return "";
            s = Regex.Replace(s, "<.*?>", "");                 // strip rich-text tags
            return Regex.Replace(s, "[^a-zA-Z0-9]", "").ToLowerInvariant();
        }

        /// <summary>
        /// Every reply from the commands goes through Chat.Info.
        /// </summary>
        static void Say(string msg) => Chat.Info(msg);
    }
}
