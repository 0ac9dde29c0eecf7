/*
 * Server-side prefixes that judge incoming game RPCs before they run and return whether the
 * original call may proceed. Reader_Pre and Reader_Post bracket each read by handing the sending
 * connection to Sender, and each prefix reads it back through Sender.Current. A prefix skips the
 * sender when TackleCheck has not passed, when this machine is not hosting, or when Sender trusts
 * the connection; otherwise it builds a Verdict from ownership checks, numeric ceilings and
 * per-sender rate limits. Every verdict goes through Apply, which consults Rules, Policy, Safety
 * and Throttle, records the finding in several ledgers, answers the sender and may escalate to
 * removal. Static fields hold the rate-limit buckets, burst timestamps, symptom counts and a
 * pending purchase handed from BuyItem_Pre to BuyItem_Post.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Managing.Logging;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace Fishwarden;

/// <summary>
/// Harmony prefixes return false to keep the patched original from running. Each prefix here
/// returns true for skipped senders, so only a judged call can be refused.
/// </summary>
internal static class Guard
{
    // Who a permitted purchase was for, so the spawned item can be noted in BuyItem_Post.
    private static Player _pendingSpawn;
    /// <summary>
    /// The sender key of the purchasing connection is kept beside _pendingSpawn, so the spawn is
    /// credited to whoever sent the purchase rather than to the buyer named in it.
    /// </summary>
    private static ulong _pendingSpawnKey;

    // End of the current one-minute window for counting crash symptoms.
    private static float _symptomWindow;

    /// <summary>
    /// A symptom rule must fire this many times from one sender inside the current window before
    /// Attack treats it as an attack. The eighth occurrence counts, and so does every later one in
    /// the same window.
    /// </summary>
    private const int PatternNeeded = 8;
    /// <summary>
    /// Largest volley length AddProjectiles_Pre has seen since load, used only to log each new
    /// high.
    /// </summary>
    private static int _mostPellets;
    /// <summary>
    /// Rules that Attack treats as an attack the first time they reach it, which sends the sender
    /// straight to Repel.
    /// </summary>
    private static readonly HashSet<string> Attacks = new() { "teleport-crash", "bad-numbers", "lobby-crash", "clone-spawn" };
    /// <summary>
    /// Rules that only become an attack after PatternNeeded occurrences from one sender within the
    /// window.
    /// </summary>
    private static readonly HashSet<string> Symptoms = new() { "crash-packet", "packet-flood" };
    /// <summary>
    /// Symptom counts per sender key, cleared for every sender together whenever the window rolls
    /// over.
    /// </summary>
    private static readonly Dictionary<ulong, int> _symptoms = new();
    /// <summary>
    /// Timestamp lists for Burst, keyed by client id (or -1 when the connection is null) plus the
    /// action name.
    /// </summary>
    private static readonly Dictionary<string, List<float>> _bursts = new();

    /// <summary>
    /// Reader_Pre hands the connection from the patched reader's third argument to Sender.Capture,
    /// and Reader_Post calls Sender.Clear afterwards. Every prefix below asks Sender.Current for
    /// the sender.
    /// </summary>
    public static void Reader_Pre(NetworkConnection __2) => Sender.Capture(__2);
    public static void Reader_Post() => Sender.Clear();

    // ----- movement -------------------------------------------------------
    public static bool Teleport_Pre(Player __0, Vector3 __1, float __2)
    {
        // Every teleport from a judged sender ends in a certain finding. Coordinates that fail
        // Body.Sane are refused outright, and any other target becomes teleport-other or
        // teleport-self.
        var conn = Sender.Current;
        if (Skip(conn)) return true;
        if (!Body.Sane(__1))
        {
            // A position that cannot exist is a crash vector, so it is blocked before anything else.
            Plugin.Log.LogError($"[Fishwarden] BLOCKED CRASH TELEPORT from {Sender.NameOf(conn)} - " +
                                $"coordinates are not a place");
            // Report routes through Apply, and teleport-crash is in Attacks, so this can end in
            // Repel. The false below refuses the call whatever Apply decided.
            Report(conn, "TeleportPlayer", Verdict.Certain("teleport-crash",
                "sent a teleport to coordinates no position can hold - this crashes everyone it is applied to"));
            return false;
        }
        var v = Verdict.Clean;
        // A null target falls into the teleport-self branch below, because the ownership test
        // needs a player.
        var who = __0 != null ? __0.SteamName : "(gone)";
        // __0 is the player being teleported, not the sender.
        if (__0 != null && __0.Owner != conn)
            v = Verdict.Certain("teleport-other", $"moved {who} to {Fmt(__1)} - sender is not that player");
        else
            v = Verdict.Certain("teleport-self", $"teleported themselves to {Fmt(__1)} - no client can do this legitimately");
        return Apply(conn, "TeleportPlayer", v);
    }

    // ----- damage ---------------------------------------------------------
    public static bool HitPlayer_Pre(Player __0, int __1, Vector3 __2, Vector3 __3, byte __4, Player __5)
    {
        // Checks run in order and the first match wins: spoofed attacker, damage above the held
        // weapon's limit, reach, then the absolute ceiling. Each finding also passes the target to
        // Rollback.NoteKill under the sender's key.
        var conn = Sender.Current;
        if (Skip(conn)) return true;
        // oneShot is read once and suppresses only the two damage ceilings; the spoof and reach
        // checks still run.
        var v = Verdict.Clean;
        var target = __0 != null ? __0.SteamName : "(gone)";
        // With one-shot enabled on the server, big damage numbers are expected.
        bool oneShot = OneShotOn();
        // __5 is who dealt the damage. Check it is actually them.
        if (__5 != null && __5.Owner != conn)
        {
            v = Verdict.Certain("damage-spoof", $"claimed {__1} damage to {target} as {__5.SteamName}, who did not send it");
            Rollback.NoteKill(Sender.KeyOf(conn), __0);
        }
        else if (!oneShot && Weapons.IsImpossible(__5, __1, Weapons.PlayerDamageScale(__0), out int limit, out string held))
        {
            v = Verdict.Certain("damage-above-weapon", $"{__1} damage to {target} using {held}, which cannot exceed {limit} against a player");
            Rollback.NoteKill(Sender.KeyOf(conn), __0);
        }
        else if (Plugin.WatchReach.Value && Reach.TooFar(__5, __0, out float d, out float max))
        {
            v = Verdict.Certain("hit-from-nowhere", $"hit {target} from {d:0}m away, but their reach is {max:0}m");
            // The reach breakdown goes to the log only, not into the verdict.
            Plugin.Log.LogWarning($"[Reach] {Sender.NameOf(conn)}: {Reach.Explain(__5, __0, conn)}");
            Rollback.NoteKill(Sender.KeyOf(conn), __0);
        }
        else if (!oneShot && __1 > Plugin.MaxPlausibleDamage.Value)
        {
            // Example: with a ceiling of 500, a 600-damage hit that passed the weapon and reach
            // checks is flagged here.
            v = Verdict.Certain("damage-impossible", $"{__1} damage to {target} (absolute ceiling {Plugin.MaxPlausibleDamage.Value})");
            Rollback.NoteKill(Sender.KeyOf(conn), __0);
        }
        return Apply(conn, "HitPlayer", v);
    }

    // ----- economy --------------------------------------------------------
    public static bool BuyItem_Pre(byte __0, Player __1, Item __2, Vector3 __3, Quaternion __4, bool __5)
    {
        var conn = Sender.Current;
        if (Skip(conn)) return true;
        var v = Verdict.Clean;
        // ItemName and Resolve each look the id up separately and swallow failures. An id the game
        // does not know gives the label "item #id" and a null item.
        var name = ItemName(__0);
        var item = Resolve(__0);

        // The order matters: checks that need no item data come first, and every check that
        // touches the item is guarded against an unknown id.
        if (__5)
            v = Verdict.Certain("free-purchase", $"spawned {name} with the purchase marked free");
        else if (!Catalogue.Sells(__0))
            v = Verdict.Certain("not-for-sale", $"bought {name}, which no shop in the game sells");
        else if (item != null && HasCreature(item))
            v = Verdict.Certain("bought-a-creature", $"bought {name}, which is a creature and is not sold anywhere");
        else if (item != null && ItemCost(item) <= 0)
            v = Verdict.Certain("bought-unpriced", $"bought {name}, which has no price and is not shop stock");
        else if (__1 != null && __1.Owner != conn)
            v = Verdict.Certain("purchase-other", $"bought {name} on behalf of {__1.SteamName}");
        // allowed can be true even for a certain finding, for example when the rule is switched
        // off or the policy only logs.
        var allowed = Apply(conn, "BuyItem", v);
        if (allowed)
        {
            // Diagnostics only.
            try
            {
                // The price shown comes from ItemCost, which reads 1 when the cost cannot be read.
                Plugin.Log.LogInfo($"[Shop] {Sender.NameOf(conn)} bought {name}" +
                                   (item != null ? $" for {ItemCost(item)}" : " (unknown item)") +
                                   (Catalogue.Usable ? "" : "  - CATALOGUE BLIND, not checked against stock"));
            }
            catch { }
        }

        // Only a purchase that was allowed with a certain verdict is remembered, so that the item
        // it spawns can be recorded for rollback.
        if (allowed && v.Confidence == Confidence.Certain)
        {
            _pendingSpawn = __1;
            _pendingSpawnKey = Sender.KeyOf(conn);
        }
        return allowed;
    }

    // The item exists only now, so this is the first moment it can be noted.
    public static void BuyItem_Post()
    {
        // The pending buyer is cleared before anything else. Each remembered purchase is therefore
        // consumed by the first BuyItem_Post that follows, whether or not an item is found.
        var buyer = _pendingSpawn; var key = _pendingSpawnKey;
        _pendingSpawn = null;
        if (buyer == null) return;
        try
        {
            // The spawned item is taken to be whatever the buyer now holds. A buyer with no
            // Holding or an empty hand records nothing.
            var held = buyer.Holding != null ? buyer.Holding.HeldItem : null;
            if (held != null) Rollback.NoteSpawn(key, held);
        }
        catch { }
    }

    // ----- losing everything -------------------------------------------------
    public static bool DropAllItems_Pre(Player __0, Vector3 __1, Quaternion __2)
    {
        // Only a drop forced on another player is flagged; a null player or the sender's own drop
        // passes clean.
        var conn = Sender.Current;
        if (Skip(conn)) return true;
        var v = Verdict.Clean;
        if (__0 != null && __0.Owner != conn)
            v = Verdict.Certain("force-drop", $"forced {__0.SteamName} to drop everything they were carrying");
        return Apply(conn, "DropAllItems", v);
    }
    public static bool FinishGame_Pre()
    {
        // Any judged sender that asks to finish the game gets a certain force-finish finding,
        // whatever the call carries.
        var conn = Sender.Current;
        if (Skip(conn)) return true;
        var v = Verdict.Certain("force-finish", "tried to end the run for the whole lobby");
        return Apply(conn, "SendFinishGame", v);
    }

    /// <summary>
    /// Returns true when the call should run unjudged: the TackleCheck gate has not passed, this
    /// machine is not hosting, or Sender trusts the connection.
    /// </summary>
    private static bool Skip(NetworkConnection conn)
    {
        if (!TackleCheck.Passed) return true;
        if (!Plugin.IsHosting) return true;
        return Sender.IsTrusted(conn);
    }

    // Apply a verdict: log it, answer it, decide whether the call may proceed.
    private static bool Apply(NetworkConnection conn, string rpc, Verdict v)
    {
        // Clean verdicts and disabled rules let the call through before any ledger sees them.
        if (!v.IsHostile) return true;
        if (!Rules.Enabled(v.Rule)) return true;     // rules can be switched off one at a time
        // Policy maps the current level and confidence to an action, which holding fire can then
        // lower to Log.
        var action = Policy.For(Plugin.CurrentLevel, v.Confidence);
        // While holding fire, anything short of certain is only logged.
        bool held = Safety.Holds(Safety.HoldFire, v.Confidence);
        if (held) action = Action.Log;
        // Block and Remove refuse the call unless the rule is on Enforcement/NotRefused. Log,
        // including the holding-fire downgrade above, lets it through and only writes it down.
        bool block = (action == Action.Block || action == Action.Remove) && Response.Blocks(v.Rule);
        // Safety hears every enabled hostile finding, held or not, before the throttle can drop
        // it.
        Safety.Saw(Sender.KeyOf(conn), v.Confidence, v.Rule);

        var key = Sender.KeyOf(conn);
        string senderName = Sender.NameOf(conn);
        Rollback.NoteOffence(key);
        Summary.Note(key, senderName, v, block);
        Troll.Reacted(key, senderName, v.Rule);
        // A throttled finding has already reached Safety, Rollback, Summary and the troll reaction.
        // It skips the logbook, evidence, announcement, answer, attack and removal steps, but the
        // call is still refused when block is set. Symptoms only count toward an attack pattern
        // once they get past this line.
        if (!Throttle.ShouldReport(key, senderName, v)) return !block;

        // The entry returned by Logbook.Record is what Evidence.Capture stores for certain
        // findings.
        var entry = Logbook.Record(conn, rpc, v, block);
        AutoTroll.Consider(conn, key, senderName, v);
        if (v.Confidence == Confidence.Certain)
        {
            Evidence.Capture(entry);
            // A held certain finding is still logged and captured but not announced. Quiet
            // overrides AnnounceFindings.
            if (!held && Plugin.AnnounceFindings.Value && !Plugin.Quiet.Value)
                Announce($"[Fishwarden] {senderName} - {v.Detail}");
        }
        // The sender is answered on a refusal, and also on a Remove action that did not block
        // because Response.Blocks said no for the rule.
        if (block || action == Action.Remove) Response.Answer(conn, v.Rule);

        // Once past the throttle, Attack and Repel run whatever the level or holding fire, so a
        // crash pattern removes the sender even under a log-only policy. ConsiderRemoval is then
        // skipped, and whether the call itself is refused still depends on block.
        if (Attack(conn, v)) { Repel(conn, v); return !block; }

        // Only a Remove action that is not an attack reaches the strike threshold check.
        if (action == Action.Remove) ConsiderRemoval(conn);
        return !block;
    }

    // A finding from somewhere else entering the same logbook.
    public static void Report(NetworkConnection conn, string source, Verdict v)
    {
        // Repeats Skip's checks and drops clean verdicts early, so findings raised outside the RPC
        // prefixes can be handed in with any connection.
        if (!v.IsHostile) return;
        if (!Plugin.IsHosting || !TackleCheck.Passed) return;
        if (Sender.IsTrusted(conn)) return;
        Apply(conn, source, v);
    }

    // ----- reaction to attack ----------------------------------------------
    private static void Repel(NetworkConnection conn, Verdict v)
    {
        // Logs and announces, bans the player when EnforceBans is on, then removes them through
        // RemoveNow with their current strike count. The ban and the removal each have their own
        // try, so a failed ban does not stop the kick.
        string name = Sender.NameOf(conn);
        Plugin.Log.LogError($"[Fishwarden] {name} tried to crash the lobby ({v.Rule}). Removing regardless of level - " +
                            "this is not a cheat, it is an attack on everyone here.");
        Announce($"[Fishwarden] {name} tried to crash the lobby and has been removed.");
        try
        {
            if (Plugin.EnforceBans.Value)
            {
                var p = Sender.PlayerFor(conn);
                if (p != null) Bans.Add(p.SteamID, name, $"tried to crash the lobby ({v.Rule})");
            }
        }
        catch { }
        try { RemoveNow(conn, Logbook.StrikesFor(conn), "tried to crash the lobby"); }
        catch (Exception e) { Plugin.Log.LogError($"[Fishwarden] could not remove them: {e.Message}"); }
    }

    private static bool Attack(NetworkConnection conn, Verdict v)
    {
        // A null rule is never an attack. Members of Attacks return true at once, and a rule
        // outside both sets returns false without touching the counts.
        if (v.Rule is null) return false;
        if (Attacks.Contains(v.Rule)) return true;
        if (!Symptoms.Contains(v.Rule)) return false;

        // Real time, not game time: a time scale of 0 must not freeze the window.
        float rt = Time.realtimeSinceStartup;
        // All senders share one window. The first symptom after it ends opens a new 60-second
        // window and clears every count. _symptomWindow starts at 0, so the very first symptom
        // opens a window.
        if (rt >= _symptomWindow) { _symptomWindow = rt + 60f; _symptoms.Clear(); }
        ulong k = Sender.KeyOf(conn);
        _symptoms.TryGetValue(k, out int n);
        n++; _symptoms[k] = n;
        // Example: the eighth crash-packet from one key inside the window makes n 8 and returns
        // true, while the seventh returned false. Only findings that got past Throttle in Apply
        // are counted.
        if (n < PatternNeeded) return false;
        Plugin.Log.LogWarning($"[Fishwarden] {n} of '{v.Rule}' from one player inside a " +
                              $"minute - that is a pattern rather than bad luck.");
        return true;
    }

    private static void ConsiderRemoval(NetworkConnection conn)
    {
        // There are three gates in order: enough strikes, Safety.MayRemove for that key, then
        // AutoKick choosing between a host case and an immediate kick.
        int strikes = Logbook.StrikesFor(conn);
        int threshold = Plugin.KickThreshold.Value;
        if (strikes < threshold) return;

        // A strike count alone never removes anyone; something has to be proven.
        if (!Safety.MayRemove(Sender.KeyOf(conn)))
        {
            Plugin.Log.LogInfo($"[Fishwarden] {Sender.NameOf(conn)} is at {strikes} strikes but " +
                               "nothing is proven - not removing. Heuristics never kick on their own.");
            return;
        }

        // With automatic kicking off, a strike-out opens a case for the host instead.
        if (!Plugin.AutoKick.Value)
        {
            Cases.OpenCase(conn, strikes);
            return;
        }

        RemoveNow(conn, strikes, "threshold");
    }

    public static void RemoveNow(NetworkConnection conn, int strikes, string why)
    {
        string name = Sender.NameOf(conn);
        // Example: a removal at 5 strikes via ConsiderRemoval gives "Fishwarden: 5 strikes
        // (threshold)", with the appeal text appended when one is set.
        string reason = $"Fishwarden: {strikes} strikes ({why})";
        // The appeal line is only added when the host has configured one.
        string appeal = Plugin.AppealTo.Value;
        if (!string.IsNullOrWhiteSpace(appeal)) reason += $" - wrongly kicked? {appeal}";
        try
        {
            // The announcement goes out before the kick. Any exception outside the ban's own try
            // skips everything after it, including the kick, and leaves only the error log.
            Announce($"[Fishwarden] {name} removed - {strikes} strikes. Gone fishing.");
            if (Plugin.EnforceBans.Value)
            {
                var p = Sender.PlayerFor(conn);
                if (p != null)
                {
                    try { Bans.Add(p.SteamID, name, reason); } catch { }
                }
            }
            // Rollback runs before the kick, and its message is both logged and announced.
            if (Plugin.GutOnRemoval.Value)
            {
                // Roll back what this sender spawned or changed, and say what was undone.
                string gutMsg = Rollback.Gut(Sender.KeyOf(conn));
                Plugin.Log.LogInfo($"[Fishwarden] {gutMsg}");
                Announce($"[Fishwarden] {gutMsg}");
            }
            conn.Kick(KickReason.Unset, LoggingType.Common, reason);
            Plugin.Log.LogWarning($"[Fishwarden] kicked {name} ({strikes} strikes)");
        }
        catch (Exception e) { Plugin.Log.LogError($"[Fishwarden] kick failed: {e.Message}"); }
    }

    // Guards against an announcement re-entering itself.
    private static bool _saying;
    public static void Announce(string msg)
    {
        // A broadcast that leads back into Announce returns here without sending. The finally
        // clears the flag even when Chat.Broadcast throws, so later announcements are not
        // silenced.
        if (_saying) return;
        try { _saying = true; Chat.Broadcast(msg); }
        finally { _saying = false; }
    }

    // Defaults to false when the setting cannot be read.
    internal static bool OneShotOn()
    {
        try { return ServerSettings.OneShotEnabled; } catch { return false; }
    }

    // ----- small helpers ----------------------------------------------------
    private static Item Resolve(byte id) { try { return GameInfo.IDToItem(id); } catch { return null; } }
    /// <summary>
    /// A failed read counts as no creature, so a lookup error cannot produce bought-a-creature.
    /// </summary>
    private static bool HasCreature(Item item) { try { return item.Creature != null; } catch { return false; } }
    /// <summary>
    /// A failed read counts as a price of 1, so an unreadable cost never trips the bought-unpriced
    /// check.
    /// </summary>
    private static int ItemCost(Item item) { try { return item.Cost; } catch { return 1; } }
    private static string ItemName(byte id)
    {
        try {
            var it = GameInfo.IDToItem(id);
            // Unity appends "(Clone)" to the names of instantiated objects; stripping it makes
            // logs show the base item name.
            if (it != null && !string.IsNullOrEmpty(it.name)) return it.name.Replace("(Clone)", "").Trim();
        } catch { }
        return $"item #{id}";
    }
    /// <summary>
    /// Prints whole-unit coordinates: (12.6, -3.2, 40) prints as (13,-3,40).
    /// </summary>
    private static string Fmt(Vector3 v) => $"({v.x:0},{v.y:0},{v.z:0})";
    // Whether the call came from the player it is about.
    private static bool Owns(NetworkConnection conn, Player p) => p != null && p.Owner == conn;
    /// <summary>
    /// Names a player object rather than a connection, giving "?" when its SteamName is null.
    /// </summary>
    private static string NameOf(Player p) => p == null ? "(gone)" : p.SteamName ?? "?";

    // ----- item worth -------------------------------------------------------
    public static bool SetItemMultiplier_Pre(Item __0, float __1)
    {
        var conn = Sender.Current;
        if (Skip(conn)) return true;
        // Worths.Saw is told about every multiplier from a judged sender, clean or not, before any
        // judgement is made.
        Worths.Saw(__1);
        var v = Verdict.Clean;
        // Checks go from most to least certain: a skimming pattern reported by Worths, then the
        // impossible, maximum and vanilla ceilings. Example with ceilings of 10, 5 and 2: x12 is
        // certain, x7 strong, x3 contextual and x1.5 clean.
        string skimming = Worths.Abusing(Sender.KeyOf(conn), __0);
        if (skimming != null)
            v = Verdict.Certain("worth-inflation", $"{skimming} - the kill bonus is paid once, on the thing you killed");
        else if (__1 > Plugin.ImpossibleWorthMultiplier.Value)
            v = Verdict.Certain("worth-inflation", $"set sell value to x{__1:0} on {ItemLabel(__0)} - nothing in the game pays " +
                                $"more than x{Plugin.ImpossibleWorthMultiplier.Value:0}");
        else if (__1 > Plugin.MaxWorthMultiplier.Value)
            v = Verdict.Strong("worth-inflation", $"set sell value to x{__1:0.0} on {ItemLabel(__0)} (ordinary play tops out " +
                               $"around x{Plugin.MaxWorthMultiplier.Value:0}, {Worths.Seen()})");
        else if (__1 > Plugin.VanillaWorthCeiling.Value)
            v = Verdict.Contextual("worth-nudge", $"set sell value to x{__1:0.0} on {ItemLabel(__0)}");

        // Track the inflated item so it can be rolled back.
        if (v.Confidence == Confidence.Certain && __0 != null)
            Rollback.NoteInflated(Sender.KeyOf(conn), __0);
        // The item is recorded for rollback before Apply decides, so a refused call still leaves
        // it recorded.
        return Apply(conn, "SetItemMultiplier", v);
    }

    // Buying for another player is certain; buying for yourself is rate-limited.
    public static bool BuyBait_Pre(Player __0, byte __1, int __2)
        => Guarded(conn => BuyCheck(conn, __0, "bait"), "BuyBait");
    public static bool BuyBoatMotor_Pre(Player __0, byte __1, int __2)
        => Guarded(conn => BuyCheck(conn, __0, "a boat motor"), "BuyBoatMotor");
    public static bool BuyBoatRadar_Pre(Player __0, int __1)
        => Guarded(conn => BuyCheck(conn, __0, "boat radar"), "BuyBoatRadar");
    public static bool BuyAttachment_Pre(Weapon __0, byte __1)
        => Guarded(conn => BuyCheck(conn, HolderOf(__0), "a weapon attachment"), "BuyAttachment");
    public static bool BuyBulletUpgrade_Pre(Weapon __0)
        => Guarded(conn => BuyCheck(conn, HolderOf(__0), "a bullet upgrade"), "BuyBulletUpgrade");
    public static bool BuySharpnessUpgrade_Pre(Melee __0)
        => Guarded(conn => BuyCheck(conn, HolderOf(__0), "a sharpness upgrade"), "BuySharpnessUpgrade");

    /// <summary>
    /// A purchase for someone else is certain. Own purchases and those with no buyer share one
    /// "purchase" bucket across all six shop prefixes, so bait and motors count against the same
    /// allowance.
    /// </summary>
    private static Verdict BuyCheck(NetworkConnection conn, Player buyer, string what)
    {
        if (buyer != null && !Owns(conn, buyer))
            return Verdict.Certain("purchase-other", $"bought {what} on behalf of {NameOf(buyer)}");
        return Limit(conn, "purchase", Plugin.PurchasesPerMinute.Value, $"purchases ({what})");
    }

    // Moving another player's items is never the sender's business.
    public static bool SetItemHolder_Pre(Item __0, Player __1, Item __2)
        => Guarded(conn => !Owns(conn, __1) && __1 != null
            ? Verdict.Strong("item-move", $"put {ItemLabel(__0)} into {NameOf(__1)}'s hands") : Verdict.Clean, "SetItemHolder");
    /// <summary>
    /// Like SetItemHolder above, this prefix and the next three flag a named player who is not the
    /// sender's own with a strong finding. A null player or the sender's own player passes clean,
    /// with no rate limit.
    /// </summary>
    public static bool RemoveItemFromInventory_Pre(Player __0, Item __1)
        => Guarded(conn => !Owns(conn, __0) && __0 != null
            ? Verdict.Strong("inventory-take", $"took {ItemLabel(__1)} out of {NameOf(__0)}'s inventory") : Verdict.Clean, "RemoveItemFromInventory");
    public static bool PutItemInInventory_Pre(Player __0, Item __1, byte __2)
        => Guarded(conn => !Owns(conn, __0) && __0 != null
            ? Verdict.Strong("inventory-push", $"pushed {ItemLabel(__1)} into {NameOf(__0)}'s inventory") : Verdict.Clean, "PutItemInInventory");
    public static bool TakeItemFromNpc_Pre(Player __0, byte __1)
        => Guarded(conn => !Owns(conn, __0) && __0 != null
            ? Verdict.Strong("npc-take", $"took an NPC item as {NameOf(__0)}") : Verdict.Clean, "TakeItemFromNpc");
    public static bool UnlockPocket_Pre(Player __0, byte __1)
        => Guarded(conn => !Owns(conn, __0) && __0 != null
            ? Verdict.Strong("pocket-unlock", $"unlocked a pocket as {NameOf(__0)}") : Verdict.Clean, "UnlockPocket");

    // Reviving yourself is not something a client does.
    public static bool ResurrectPlayer_Pre(Player __0, DeadPlayer __1)
        => Guarded(conn => {
            // Reviving someone else passes clean. Every self-revive is certain, and the burst
            // count only changes the wording.
            if (!Owns(conn, __0)) return Verdict.Clean;
            int n = Burst(conn, "selfrevive", Plugin.SelfReviveWindow.Value);
            return n <= 1
                ? Verdict.Certain("self-revive", "resurrected themselves - the game cancels a revive if the reviver is dead")
                : Verdict.Certain("self-revive", $"resurrected themselves ({n} times in {Plugin.SelfReviveWindow.Value:0}s)");
        }, "ResurrectPlayer");

    // How many times this connection has performed `what` recently - 1 on the first.
    private static int Burst(NetworkConnection conn, string what, float window)
    {
        // This is a sliding window: the new time is added, then every time older than window
        // seconds is dropped. Example with a 30s window: calls at 0, 10 and 45 leave only 45, so
        // the third call returns 1.
        var k = (conn?.ClientId ?? -1) + ":" + what;
        float now = Time.realtimeSinceStartup;
        if (!_bursts.TryGetValue(k, out var times)) _bursts[k] = times = new List<float>();
        times.Add(now);
        times.RemoveAll(t => now - t > window);
        return times.Count;
    }

    // Reloading is also reported to Firing, so honest reloads are accounted for.
    public static bool ReloadWeapon_Pre(Weapon __0)
        => Guarded(conn => {
            // Reloaded is told about every reload that reaches the judge, including a reload of
            // someone else's weapon, before ownership is checked.
            Firing.Reloaded(conn);
            var holder = HolderOf(__0);
            return holder != null && !Owns(conn, holder)
                ? Verdict.Strong("reload-other", $"reloaded {NameOf(holder)}'s weapon")
                : Verdict.Clean;
        }, "ReloadWeapon");

    // Bait index 0 is no bait; any other index must be one the player owns.
    public static bool ChangeBait_Pre(Player __0, byte __1)
        => Guarded(conn => {
            if (__0 != null && !Owns(conn, __0))
                return Verdict.Certain("bait-set-other", $"changed {NameOf(__0)}'s bait");
            // OwnedBait returns -1 when the count cannot be read, which is not 0, so only a
            // confirmed zero count is flagged.
            if (__1 == 0 || OwnedBait(__0, __1) != 0) return Verdict.Clean;
            return Verdict.Certain("bait-not-owned", $"equipped bait #{__1} without owning any");
        }, "ChangeBait");

    // How many of a bait the player owns, or -1 when it cannot be read.
    private static int OwnedBait(Player p, byte index)
    {
        // Indexes are 1-based against _ownedBaits: index 3 reads element 2.
        if (p == null || index == 0) return -1;
        try
        {
            var inv = p.Inventory;
            if (inv == null) return -1;
            // The owned-bait list is read by field name through Harmony's Traverse. A missing
            // field or a value that is not an IList gives -1.
            if (Traverse.Create(inv).Field("_ownedBaits").GetValue() is not IList bags) return -1;
            int i = index - 1;
            if (i < 0 || i >= bags.Count) return -1;
            // Convert.ToInt32 accepts whatever numeric type the list holds. A value it cannot
            // convert throws and lands in the catch.
            return Convert.ToInt32(bags[i]);
        }
        catch { return -1; }
    }

    // Taking physics control of an item someone else is holding.
    public static bool HandOverItemSimulation_Pre(Item __0)
        => Guarded(conn => {
            var h = __0 == null ? null : __0.Holder;
            if (h != null && !Owns(conn, h))
                return Verdict.Strong("physics-grab", $"took physics control of {ItemLabel(__0)} while {NameOf(h)} was holding it");
            // An unheld item, or one the sender holds, is only rate-limited.
            return Limit(conn, "handover", Plugin.HandoversPerMinute.Value, "physics handovers");
        }, "HandOverItemSimulation");

    // Respawning another player somewhere is a teleport by another name.
    public static bool RespawnPlayer_Pre(Player __0, Vector3 __1, Quaternion __2)
        => Guarded(conn => !Owns(conn, __0) && __0 != null
            ? Verdict.Certain("respawn-other", $"respawned {NameOf(__0)} at ({__1.x:0},{__1.y:0},{__1.z:0}) - a teleport by another name")
            : Verdict.Clean, "RespawnPlayer");
    public static bool HitCreature_Pre(Creature __0, Player __1, int __2, Vector3 __3, Vector3 __4) {
        // Order matters here: spoof, weapon limit, reach from the hit point, then Aim.NoteHit, the
        // absolute ceiling and the rate limit. Aim only hears about hits that passed the first
        // three checks, and a hostile Aim result wins over everything after it.
        var conn = Sender.Current; if (Skip(conn)) return true;
        var v = Verdict.Clean;
        if (__1 != null && !Owns(conn, __1))
            v = Verdict.Certain("creature-damage-spoof", $"claimed {__2} damage to a creature as {NameOf(__1)}");
        else if (!OneShotOn() && Weapons.IsImpossible(__1, __2, Weapons.CreatureScale(), false, out int limit, out string held))
            v = Verdict.Certain("creature-damage-above-weapon", $"{__2} damage to a creature using {held}, which cannot exceed {limit}");
        else if (Plugin.WatchReach.Value && Reach.TooFarFromPoint(__1, __3, out float d, out float max))
            v = Verdict.Certain("creature-hit-from-nowhere", $"hit a creature {d:0}m away, but their reach is {max:0}m");
        else { var a = Aim.NoteHit(conn, __1, __3); if (a.IsHostile) v = a; else if (!OneShotOn() && __2 > Plugin.MaxPlausibleDamage.Value)
            v = Verdict.Certain("creature-damage-impossible", $"{__2} damage to a creature (absolute ceiling {Plugin.MaxPlausibleDamage.Value})");
        else v = Limit(conn, "hitcreature", Plugin.HitsPerMinute.Value, "creature hits"); }
        return Apply(conn, "HitCreature", v);
    }

    // ----- weapons ----------------------------------------------------------
    // Melee swings carry no position, so they are only rate-limited.
    public static bool MeleeAttack_Pre(Melee __0, Transform __1, bool __2, Vector3 __3) =>
        Guarded(conn => Extras.TryDetonate(Sender.PlayerFor(conn)) ? Verdict.Clean
            : Limit(conn, "melee", Plugin.HitsPerMinute.Value, "melee swings"), "MeleeAttack");
    /// <summary>
    /// As with MeleeAttack, a swing that Extras.TryDetonate consumes is clean and does not count
    /// toward the limit. Melee swings, punches and creature hits have separate buckets but share
    /// the HitsPerMinute ceiling.
    /// </summary>
    public static bool Punch_Pre(Player __0, Transform __1, bool __2, Vector3 __3) =>
        Guarded(conn => Extras.TryDetonate(Sender.PlayerFor(conn)) ? Verdict.Clean
            : Limit(conn, "punch", Plugin.HitsPerMinute.Value, "punches"), "Punch");

    // Detonating as someone else is certain; otherwise detonations are rate-limited.
    public static bool ActivateExplosive_Pre(Explosive __0, uint __1, bool __2, bool __3, Player __4) =>
        Guarded(conn => __4 != null && !Owns(conn, __4)
            ? Verdict.Certain("remote-detonate", $"detonated an explosive as {NameOf(__4)}")
            : Limit(conn, "explosive", Plugin.ExplosivesPerMinute.Value, "detonations"), "ActivateExplosive");

    // Chat is rate-limited, and messages from muted connections are refused.
    public static bool SendChatMessage_Pre(ulong __0, string __1)
    {
        // A muted sender is refused here before Apply, so the refusal leaves no finding.
        var conn = Sender.Current; if (Skip(conn)) return true;
        if (Actions.ShouldMute(conn)) return false;
        var v = Verdict.Clean;
        var p = Sender.PlayerFor(conn);
        // id stays 0 when the player or its SteamID cannot be read, and a claimed id of 0 is also
        // let past. Both cases skip the impersonation check and fall through to the rate limit.
        ulong id = 0;
        try { if (p != null) id = p.SteamID; } catch { }
        if (id != 0 && __0 != 0 && __0 != id)
            v = Verdict.Certain("chat-impersonation", $"sent chat claiming to be steam id {__0}");
        else v = Limit(conn, "chat", Plugin.ChatPerMinute.Value, "chat messages");
        return Apply(conn, "SendChatMessage", v);
    }

    // ----- consequential + cosmetic -------------------------------------------
    public static bool SetDriver_Pre(Player __0) =>
        Guarded(conn => __0 != null && !Owns(conn, __0)
            ? Verdict.Certain("boat-hijack", $"made {NameOf(__0)} the driver") : Verdict.Clean, "SetDriver");
    // Purely cosmetic, but can be flooded.
    public static bool SetItemSkin_Pre(Item __0, byte __1) =>
        Guarded(conn => Limit(conn, "skin", Plugin.CosmeticPerMinute.Value, "skin changes"), "SetItemSkin");
    /// <summary>
    /// Item skins and boat skins use separate buckets under the same CosmeticPerMinute ceiling.
    /// </summary>
    public static bool SetBoatSkin_Pre(byte __0) =>
        Guarded(conn => Limit(conn, "boatskin", Plugin.CosmeticPerMinute.Value, "boat skin changes"), "SetBoatSkin");

    /// <summary>
    /// Bets are only rate-limited; the bet value is not examined.
    /// </summary>
    public static bool PlaceBet_Pre(byte __0) =>
        Guarded(conn => Limit(conn, "bet", Plugin.BetsPerMinute.Value, "bets"), "PlaceBet");

    /// <summary>
    /// Eating as someone else is certain, while eating for oneself is rate-limited.
    /// </summary>
    public static bool FinishEatingCreature_Pre(Creature __0, Player __1) =>
        Guarded(conn => __1 != null && !Owns(conn, __1)
            ? Verdict.Certain("eat-as-other", $"finished eating a creature as {NameOf(__1)}")
            : Limit(conn, "eat", Plugin.EatsPerMinute.Value, "creatures eaten"), "FinishEatingCreature");
    public static bool ToggleEatCreature_Pre(Player __0, bool __1) =>
        Guarded(conn => __0 != null && !Owns(conn, __0)
            ? Verdict.Certain("eat-toggle-other", $"started {NameOf(__0)} eating") : Verdict.Clean, "ToggleEatCreature");

    // ----- projectiles ------------------------------------------------------
    public static bool AddProjectile_Pre(Player __0, WeaponInfo __1, uint __2, uint __3, Vector3 __4,
        Vector3 __5) => Guarded(conn => {
            // A spoofed shooter returns before Aim or Firing hear of the shot, and a shot consumed
            // by Extras.TryDetonate is clean and unrecorded. A hostile Firing result wins over the
            // rate limit, and in that case the shot is not counted in the projectile bucket.
            if (__0 != null && !Owns(conn, __0))
                return Verdict.Certain("projectile-spoof", $"fired a projectile as {NameOf(__0)}");
            if (Extras.TryDetonate(__0)) return Verdict.Clean;
            Aim.NoteShot(conn);
            var fired = Firing.Shot(conn, __0);
            return fired.IsHostile ? fired : Limit(conn, "projectile", Plugin.ProjectilesPerMinute.Value, "shots");
        }, "AddProjectile");
    // A volley is checked against the configured per-shot ceiling; a count just above it is
    // treated as a likely misconfiguration rather than an attack.
    public static bool AddProjectiles_Pre(Player __0, WeaponInfo __1, uint __2, uint __3,
        Vector3 __4, Vector3[] __5) => Guarded(conn => {
            if (__0 != null && !Owns(conn, __0))
                return Verdict.Certain("projectile-spoof", $"fired a volley as {NameOf(__0)}");
            if (Extras.TryDetonate(__0)) return Verdict.Clean;
            // A null array counts as 0 projectiles.
            int count = __5?.Length ?? 0;
            // The high-water mark is logged before the ceiling test, so an over-ceiling volley
            // raises it too.
            if (count > _mostPellets)
            {
                _mostPellets = count;
                Plugin.Log.LogInfo($"[Rules] biggest honest volley so far: {count} projectiles (ceiling {Plugin.MaxProjectilesPerShot.Value}). " +
                                   "If a real weapon is reaching the ceiling, this is the number to raise it past.");
            }
            if (count > Plugin.MaxProjectilesPerShot.Value)
            {
                // Example with a ceiling of 12: 13 to 23 projectiles are strong, 24 or more are
                // certain, and 12 or fewer go on to Aim and Firing.
                if (count < Plugin.MaxProjectilesPerShot.Value * 2)
                {
                    Plugin.Log.LogWarning($"[Rules] {count} projectiles in one shot against a " +
                                          $"ceiling of {Plugin.MaxProjectilesPerShot.Value} - close enough to " +
                                          "the ceiling that this is more likely a real weapon than an attack. Raise CatchLimit/MaxProjectilesPerShot in the config; the code default no longer applies once the file exists.");
                    return Verdict.Strong("projectile-flood", $"{count} projectiles in a single shot (ceiling " +
                                          $"{Plugin.MaxProjectilesPerShot.Value}, which may simply be too low)");
                }
                return Verdict.Certain("projectile-flood", $"{count} projectiles in a single shot (ceiling {Plugin.MaxProjectilesPerShot.Value})");
            }
            // Over-ceiling volleys return above, so Aim and Firing only hear of volleys within the
            // ceiling. A volley counts once against the projectile bucket, however many pellets it
            // holds.
            Aim.NoteShot(conn);
            var fired = Firing.Shot(conn, __0);
            return fired.IsHostile ? fired : Limit(conn, "projectile", Plugin.ProjectilesPerMinute.Value, "shots");
        }, "AddProjectiles");

    /// <summary>
    /// Hits share the ProjectilesPerMinute ceiling with shots but have their own "projhit" bucket.
    /// </summary>
    public static bool ProjectileHitDynamic_Pre(NetworkConnection __0, uint __1) =>
        Guarded(conn => Limit(conn, "projhit", Plugin.ProjectilesPerMinute.Value, "projectile hits"), "ProjectileHitDynamic");

    // Releasing a catch is normal play, but cheap to spam, so it is rate-limited.
    public static bool ReleaseItemFromBait_Pre(FishingRod __0) =>
        Guarded(conn => { var r = HolderOf(__0); return r != null && !Owns(conn, r)
            ? Verdict.Certain("bait-release-other", $"released a catch from {NameOf(r)}'s rod")
            : Limit(conn, "bait", Plugin.BaitReleasesPerMinute.Value, "catches released"); }, "ReleaseItemFromBait");

    // ----- helpers ------------------------------------------------------
    // The common shape of a check: skip trusted senders, otherwise judge and apply.
    private static bool Guarded(Func<NetworkConnection, Verdict> judge, string rpc)
    {
        // Skip is evaluated first and short-circuits, so judge runs only for judged senders. That
        // includes its side effects, such as Burst or Firing.Reloaded.
        var conn = Sender.Current;
        return Skip(conn) || Apply(conn, rpc, judge(conn));
    }
    // The player holding the item a tool belongs to.
    private static Player HolderOf(Component tool)
    {
        // GetComponent finds the Item on the tool's own GameObject. With no Item there, there is
        // no holder.
        if (tool == null) return null;
        try { var it = tool.GetComponent<Item>(); return it != null ? it.Holder : null; }
        catch { return null; }
    }
    private static string ItemLabel(Item i)
    {
        if (i == null) return "an item";
        try { return (i.name ?? "an item").Replace("(Clone)", "").Trim(); } catch { return "an item"; }
    }
    // `what` keys the bucket, so one kind of flood does not use up another's allowance.
    private static Verdict Limit(NetworkConnection conn, string what, int perMinute, string label)
    {
        // A ceiling of 0 or less turns the limit off for that action.
        if (perMinute <= 0) return Verdict.Clean;
        var k = (conn?.ClientId ?? -1) + ":" + what;
        float now = Time.realtimeSinceStartup;
        if (!_buckets.TryGetValue(k, out var b)) { b = new Bucket { WindowStart = now }; _buckets[k] = b; }
        // This is a fixed window, not a sliding one: the count resets only once 60 seconds have
        // passed since the window opened. Example with a ceiling of 30: calls 1 to 30 are clean,
        // and call 31 inside the window is the first over the limit.
        if (now - b.WindowStart >= 60f) { b.WindowStart = now; b.Count = 0; }
        b.Count++;
        if (b.Count <= perMinute) return Verdict.Clean;
        // Throttled, so an ongoing flood does not become a log flood.
        if (now - b.LastFinding < Plugin.MovementFindingCooldown.Value) return Verdict.Clean;
        // Over-limit calls inside the cooldown return Clean, so only the first in each cooldown
        // period becomes a finding. LastFinding starts at -999, which lets the first one through.
        b.LastFinding = now;
        // The count in the message is the running total for the window, so later findings show
        // larger numbers.
        return Verdict.Strong("catch-limit", $"{b.Count} {label} in under a minute (ceiling {perMinute})");
    }

    /// <summary>
    /// Clears only the rate-limit buckets; burst timestamps and symptom counts are kept.
    /// </summary>
    public static void ResetLimits() => _buckets.Clear();

    private sealed class Bucket { public int Count; public float WindowStart; public float LastFinding = -999f; }
    /// <summary>
    /// Keyed the same way as _bursts but held separately, so a Limit key and a Burst key with the
    /// same text never share state.
    /// </summary>
    private static readonly Dictionary<string, Bucket> _buckets = new();
}
