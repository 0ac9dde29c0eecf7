/*
 * Drives a shared lobby through text commands and checks, for each guard rule, that a client RPC
 * breaking it produces the matching tagged logbook line, and that an honest call produces none.
 * Each test joins its own players with Join and sends RPCs with Run("send ..."). It reads the
 * returned output with Fired or Clean, then looks at game state to see whether a refused call
 * really had no effect. Tests that change the guard level, a config entry or the world undo it in
 * a finally block, because the lobby and its config outlive a single test. Fired and Clean only
 * read the text they are given, so the grouping of Run calls decides which finding each assertion
 * sees.
 */
using Fishwarden.Host;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Fishwarden.Tests
{
    /// <summary>Jobs B1-B8 and issue 5: each guard rule fires when a client sends the RPC that breaks it, and only then.</summary>
    public class GuardRuleTests : LobbyTest
    {
        public GuardRuleTests(Lobby lobby) : base(lobby) { }

        // The default level, whatever an earlier test or the breaker left.
        protected override IEnumerable<string> Setup => new[] { "say /level block" };

        /// <summary>The logbook line tagged [TAG] is in the output; it says "(blocked)" exactly when the call was refused.</summary>
        static void Fired(string output, string tag, bool refused = true)
        {
            // Only the first line carrying the tag is judged, so when one output holds the same
            // rule twice, the earlier line decides.
            var line = output.Split('\n').FirstOrDefault(l => l.Contains("[" + tag + "]"));
            // A missing tag fails with the whole output in the message, which shows what fired
            // instead.
            Assert.True(line != null, $"no [{tag}] in:\n{output}");
            // Comparing refused with EndsWith is strict both ways: a let-through finding ending in
            // (blocked) fails just as a refused one without it does.
            Assert.True(refused == line.EndsWith("(blocked)"), line);
        }

        /// <summary>
        /// Fails on any finding line: a CERTAIN, STRONG or maybe tag, two spaces, a name, two
        /// spaces, and then text that does not start with Movement. A finding whose text starts
        /// with Movement is therefore not counted here.
        /// </summary>
        static void Clean(string output) =>
            Assert.False(Regex.IsMatch(output, @"\[(CERTAIN|STRONG|maybe) \S+\]  \S+  (?!Movement)"), "a finding in:\n" + output);

        /// <summary>
        /// The invariant culture keeps a dot as the decimal point, so 1.5 stays one component of
        /// the comma-separated vector the commands read instead of splitting in two.
        /// </summary>
        static string V(Vector3 v) => string.Create(CultureInfo.InvariantCulture, $"{v.x},{v.y},{v.z}");
        /// <summary>
        /// Repeats one pellet direction n times, separated by semicolons; Pellets(3) is
        /// "1,0,0;1,0,0;1,0,0", the volley list AddProjectiles takes.
        /// </summary>
        static string Pellets(int n) => string.Join(";", Enumerable.Repeat("1,0,0", n));

        /// <summary>A creature of its own for one test, so other tests' hits do not matter.</summary>
        static string Fish(string tag, Vector3 at, int health) => World.Creature("Fish" + tag, at, health).name;

        // Every CatchLimit setting back to its default.
        void ResetCatchLimits()
        {
            // Writes every CatchLimit entry back to its default; ToList fixes the set of entries
            // before any value is written.
            foreach (var kv in S.Plugin.Config.Where(kv => kv.Key.Section == "CatchLimit").ToList())
                kv.Value.BoxedValue = kv.Value.DefaultValue;
        }

        [Fact]
        public void B1_teleports_by_a_client_are_refused_the_host_may_teleport()
        {
            // The host's own teleport moves a to x 10, which gives a fixed position to compare
            // later refusals against.
            string a = Join("Tia"), b = Join("Tom"), m = Join("Tex");
            Run($"send Host TeleportPlayer {a} 10,1,10 0");
            Assert.Equal(10f, P(a).transform.position.x);

            // A client teleporting itself is refused: the finding ends in (blocked) and b does not
            // reach x 100.
            Fired(Run($"send {b} TeleportPlayer {b} 100,5,100 0"), "CERTAIN teleport-self");
            Assert.NotEqual(100f, P(b).transform.position.x);
            // Teleporting another player is refused too, so a keeps the x of 10 the host gave it.
            Fired(Run($"send {b} TeleportPlayer {a} 300,5,300 0"), "CERTAIN teleport-other");
            Assert.Equal(10f, P(a).transform.position.x);
            // The screen summary reads 20 strikes once these two certain refusals are logged.
            Assert.Contains("20 strikes", Run("screen"));

            // NaN coordinates count as a crash attempt: besides the finding, the output says so
            // and m is no longer found in the lobby.
            var o = Run($"send {m} TeleportPlayer {m} NaN,0,0 0");
            Fired(o, "CERTAIN teleport-crash");
            Assert.Contains("tried to crash the lobby", o);
            Assert.Null(P(m));
        }

        [Fact]
        public void B2_player_damage_within_the_weapon_lands_the_rest_is_refused()
        {
            string a = Join("Dee"), b = Join("Dan"), c = Join("Dot");
            // a needs a Pistol in hand so that the ceiling of 10 applies; 9.375 is rounded up.
            Run($"send {a} TakeItemFromNpc {a} 2");          // Pistol: 25 x 0.25 PvP x 1.5 = 10
            // Exactly the ceiling, with a as the named hitter, lands and takes b from 100 to 90.
            Clean(Run($"send {a} HitPlayer {b} 10 0,0,0 0,0,0 0 {a}"));
            Assert.Equal(90, P(b).Vitals.Health);

            // a sends the call but names c as the hitter, which is a spoof.
            Fired(Run($"send {a} HitPlayer {b} 5 0,0,0 0,0,0 0 {c}"), "CERTAIN damage-spoof");
            // One over the ceiling: 11 against 10.
            var o = Run($"send {a} HitPlayer {b} 11 0,0,0 0,0,0 0 {a}");
            Fired(o, "CERTAIN damage-above-weapon");
            Assert.Contains("11 damage to " + b + " using Pistol, which cannot exceed 10 against a player", o);
            // a is moved 500 m along x for one call and then moved back, so the hit is judged on
            // distance and the next call on damage alone.
            var home = P(a).transform.position;
            Run($"move {a} {V(home + new Vector3(500, 0, 0))}");
            Fired(Run($"send {a} HitPlayer {b} 5 0,0,0 0,0,0 0 {a}"), "CERTAIN hit-from-nowhere");
            Run($"move {a} {V(home)}");
            // 99999 with no hitter named is beyond any weapon.
            Fired(Run($"send {a} HitPlayer {b} 99999 0,0,0 0,0,0 0 null"), "CERTAIN damage-impossible");
            // None of the four refused hits landed: b still has the 90 left by the first hit.
            Assert.Equal(90, P(b).Vitals.Health);

            // With oneshot on, the same 11 and even 99999 from nobody pass clean and kill. finally
            // turns it off so later tests meet the damage rules again.
            try
            {
                Run("oneshot on");
                Clean(Run($"send {a} HitPlayer {b} 11 0,0,0 0,0,0 0 {a}"));
                Assert.True(P(b).Dying.IsDead);
                Clean(Run($"send {a} HitPlayer {c} 99999 0,0,0 0,0,0 0 null"));
                Assert.True(P(c).Dying.IsDead);
            }
            finally { Run("oneshot off"); }
        }

        [Fact]
        public void B3_shop_purchases_are_checked_against_stands_price_and_buyer()
        {
            string a = Join("Sam"), b = Join("Sue");
            // Money is set directly so the price shows as the drop: 1000 to 970 for the Lantern,
            // item 6.
            MoneyManager.Instance._money.Value = 1000;
            Clean(Run($"send {a} BuyItem 6 {a} null 0,1,0 0 false"));
            Assert.Equal(970, MoneyManager.Money);
            Assert.Equal("Lantern", P(a).Holding.HeldItem.name);

            // The same call with its last argument true is logged as a free purchase and refused.
            Fired(Run($"send {a} BuyItem 2 {a} null 0,1,0 0 true"), "CERTAIN free-purchase");
            // Item 8 is on no stand at this point, so it is not for sale.
            Fired(Run($"send {a} BuyItem 8 {a} null 0,1,0 0 false"), "CERTAIN not-for-sale");
            // b buying for a is refused even though the item is on sale.
            Fired(Run($"send {b} BuyItem 2 {a} null 0,1,0 0 false"), "CERTAIN purchase-other");
            try
            {
                // The catalogue reads the stands: once one sells the Tuna and the Gold Bar, the next checks speak.
                Run("stand #7", "stand #8", "wait 21");
                // Item 7 now has a stand, yet it is a creature, the Tuna, and buying it is
                // refused.
                Fired(Run($"send {a} BuyItem 7 {a} null 0,1,0 0 false"), "CERTAIN bought-a-creature");
                // Item 8 has a stand but no price, so it is refused as unpriced.
                Fired(Run($"send {a} BuyItem 8 {a} null 0,1,0 0 false"), "CERTAIN bought-unpriced");
            }
            finally
            {
                // Removes every stand for item 7 and up, whether or not the asserts passed, so
                // later tests meet the catalogue without these two.
                foreach (var st in UnityEngine.Object.FindObjectsByType<ItemPurchasable>(FindObjectsSortMode.None))
                    if (st.ItemToPurchase.ID >= 7) UnityEngine.Object.Destroy(st.gameObject);
            }
            // The money and the held Lantern are as the first purchase left them: no refused
            // purchase charged anything or handed anything over.
            Assert.Equal(970, MoneyManager.Money);
            Assert.Equal("Lantern", P(a).Holding.HeldItem.name);
        }

        [Fact]
        public void B3_a_proven_purchase_let_through_is_remembered_for_undo()
        {
            string a = Join("Una");
            try
            {
                // At the watch level a certain finding is still logged, but the call goes through
                // and a gets the Shotgun, item 3.
                Run("say /level watch");
                Fired(Run($"send {a} BuyItem 3 {a} null 0,1,0 0 true"), "CERTAIN free-purchase", refused: false);
                Assert.Equal("Shotgun", P(a).Holding.HeldItem.name);
                // /gut finds and removes the item spawned by the let-through purchase, which shows
                // it was recorded for undo.
                Assert.Contains("1 spawned item removed", Run($"say /gut {a}"));
                Assert.Null(P(a).Holding.HeldItem);
            }
            finally { Run("say /level block"); }
        }

        [Fact]
        public void B4_sell_values_repeat_after_the_grace_and_size_tiers()
        {
            string a = Join("Wes"), b = Join("Wyn");
            // a holds a Lantern, and every SetItemMultiplier below sets the sell value of a's held
            // item.
            Run($"send {a} TakeItemFromNpc {a} 6");
            var lantern = P(a).Holding.HeldItem;
            // Two sell values one second apart on the same item pass clean, and the second one
            // takes effect.
            Clean(Run($"send {a} SetItemMultiplier {a}.held 1.5", "wait 1", $"send {a} SetItemMultiplier {a}.held 1.8"));
            Assert.Equal(1.8f, lantern.Multiplier);
            // A third change to the same Lantern one second later is certain and refused, so the
            // multiplier stays at 1.8.
            var o = Run("wait 1", $"send {a} SetItemMultiplier {a}.held 1.9");
            Fired(o, "CERTAIN worth-inflation");
            Assert.Contains("set a sell value on Lantern again", o);
            Assert.NotEqual(1.9f, lantern.Multiplier);

            Run($"send {b} TakeItemFromNpc {b} 1");
            // The size tiers are shown on fresh items: 3 is only a maybe and is let through.
            Fired(Run($"send {b} SetItemMultiplier {b}.held 3"), "maybe worth-nudge", refused: false);
            Run($"send {b} TakeItemFromNpc {b} 2");
            // 10 is strong, still let through, and takes effect.
            Fired(Run($"send {b} SetItemMultiplier {b}.held 10"), "STRONG worth-inflation", refused: false);
            Assert.Equal(10f, P(b).Holding.HeldItem.Multiplier);
            // Six seconds on, a third item's 100 is certain and refused, so its multiplier stays
            // at 1.
            Run("wait 6", $"send {b} TakeItemFromNpc {b} 3");
            Fired(Run($"send {b} SetItemMultiplier {b}.held 100"), "CERTAIN worth-inflation");
            Assert.Equal(1f, P(b).Holding.HeldItem.Multiplier);
        }

        [Fact]
        public void B5_acting_for_another_player_is_found_strong_let_through_certain_refused()
        {
            string a = Join("Ola"), b = Join("Oz");
            // a ends with the Lantern in pocket 0 and the Pistol in hand; b holds item 1, the
            // Fishing Rod.
            Run($"send {a} TakeItemFromNpc {a} 6", $"send {a} PutItemInInventory {a} {a}.held 0", $"send {a} TakeItemFromNpc {a} 2",
                $"send {b} TakeItemFromNpc {b} 1");
            // Strong findings name the act but let it through, hence refused false; the asserts
            // below show a's items really change.
            Fired(Run($"send {b} ReloadWeapon {a}.held"), "STRONG reload-other", false);
            // Taking from a's pocket went through, so the Lantern is back in a's hand.
            Fired(Run($"send {b} RemoveItemFromInventory {a} {a}.pocket"), "STRONG inventory-take", false);
            Assert.Equal("Lantern", P(a).Holding.HeldItem.name);
            // Pushing it into the pocket and handing b's Fishing Rod to a also go through, leaving
            // a holding the rod.
            Fired(Run($"send {b} PutItemInInventory {a} {a}.held 0"), "STRONG inventory-push", false);
            Fired(Run($"send {b} SetItemHolder {b}.held {a} null"), "STRONG item-move", false);
            Assert.Equal("Fishing Rod", P(a).Holding.HeldItem.name);
            // Certain acts are refused: releasing a's catch and dropping all of a's items leave
            // the rod in a's hand.
            Fired(Run($"send {b} ReleaseItemFromBait {a}.held"), "CERTAIN bait-release-other");
            Fired(Run($"send {b} DropAllItems {a} 0,1,0 0"), "CERTAIN force-drop");
            Assert.Equal("Fishing Rod", P(a).Holding.HeldItem.name);
            // Unlocking a pocket for a takes effect, so a has 5 pockets.
            Fired(Run($"send {b} TakeItemFromNpc {a} 4"), "STRONG npc-take", false);
            Fired(Run($"send {b} UnlockPocket {a} 4"), "STRONG pocket-unlock", false);
            Assert.Equal(5, P(a).Inventory.Pockets);
            // The physics grab is let through and leaves a's hand empty.
            Fired(Run($"send {b} HandOverItemSimulation {a}.held"), "STRONG physics-grab", false);
            Assert.Null(P(a).Holding.HeldItem);

            // From here on every act is certain and refused, and each check shows that a's state
            // did not change.
            Fired(Run($"send {b} RespawnPlayer {a} 300,1,300 0"), "CERTAIN respawn-other");
            Assert.NotEqual(300f, P(a).transform.position.x);
            Fired(Run($"send {b} ChangeBait {a} 1"), "CERTAIN bait-set-other");
            // b changing its own bait is still refused, because b does not own bait 2.
            Fired(Run($"send {b} ChangeBait {b} 2"), "CERTAIN bait-not-owned");
            Fired(Run($"send {b} ToggleEatCreature {a} true"), "CERTAIN eat-toggle-other");
            Assert.False(P(a).Eating);
            // b takes a Tuna first, so b holds the creature that the eat call names.
            Fired(Run($"send {b} TakeItemFromNpc {b} 7", $"send {b} FinishEatingCreature Tuna {a}"), "CERTAIN eat-as-other");
            Fired(Run($"send {b} SetDriver {a}"), "CERTAIN boat-hijack");
            Assert.NotEqual(P(a), Boat.Current.Driver);
            // b takes Dynamite, item 5, and fires it in a's name; a's full health shows nothing
            // went off.
            Fired(Run($"send {b} TakeItemFromNpc {b} 5", $"send {b} ActivateExplosive Dynamite 0 false false {a}"), "CERTAIN remote-detonate");
            Assert.Equal(100, P(a).Vitals.Health);
            // A client asking to finish the game is refused, and the run goes on.
            Fired(Run($"send {b} SendFinishGame"), "CERTAIN force-finish");
            Assert.False(Server.Instance.RunFinished);
            // A chat line sent under a's name is refused and never reaches a's chat.
            var o = Run($"send {b} SendChatMessage {a} \"I cheat\"");
            Fired(o, "CERTAIN chat-impersonation");
            Assert.DoesNotContain("I cheat", string.Join("\n", P(a).Chat));
            // The host kills b with 200 damage, so the self-revive has a dead player to act on.
            Run($"send Host HitPlayer {b} 200 0,0,0 0,0,0 0 null");
            Fired(Run($"send {b} ResurrectPlayer {b} {b}"), "CERTAIN self-revive");
            Assert.True(P(b).Dying.IsDead);

            // After /mute, b's chat line is dropped without appearing in the output and without a
            // finding.
            Run($"say /mute {b}");
            o = Run($"send {b} SendChatMessage {b} \"hush\"");
            Assert.DoesNotContain("hush", o);
            Clean(o);
        }

        [Fact]
        public void B6_creature_hits_within_the_weapon_land_the_rest_is_refused()
        {
            string a = Join("Cal"), b = Join("Cy");
            // A 200-health creature of this test's own, about 10 m from the spot a is moved to.
            string fish = Fish(a, new Vector3(20, -2, -30), 200);
            Run($"move {a} 20,1,-20", $"send {a} TakeItemFromNpc {a} 2");   // Pistol: 25 x headshot 2 x 1.5 = 75
            // 75, the ceiling, lands and takes the creature from 200 to 125.
            Clean(Run($"send {a} HitCreature {fish} {a} 75 20,1.5,-31 0,0,0"));
            var creature = UnityEngine.Object.FindObjectsByType<Creature>(FindObjectsSortMode.None).First(c => c.name == fish);
            Assert.Equal(125, creature.Health);

            // The hit names b while a sends it, which is a creature-damage spoof.
            Fired(Run($"send {a} HitCreature {fish} {b} 40 20,1.5,-31 0,0,0"), "CERTAIN creature-damage-spoof");
            var o = Run($"send {a} HitCreature {fish} {a} 76 20,1.5,-31 0,0,0");
            Fired(o, "CERTAIN creature-damage-above-weapon");
            Assert.Contains("76 damage to a creature using Pistol, which cannot exceed 75", o);
            // A hit point at x 1000 is far from both a and the creature.
            Fired(Run($"send {a} HitCreature {fish} {a} 40 1000,1.5,0 0,0,0"), "CERTAIN creature-hit-from-nowhere");
            // 5000 damage with no hitter named is beyond any weapon.
            Fired(Run($"send {a} HitCreature {fish} null 5000 20,1.5,-31 0,0,0"), "CERTAIN creature-damage-impossible");
            // None of the four refused hits landed: health stays at 125.
            Assert.Equal(125, creature.Health);
        }

        [Fact]
        public void B7_projectiles_spoofed_or_flooding_and_the_biggest_volley()
        {
            string a = Join("Pia"), b = Join("Pat");
            Run($"send {a} TakeItemFromNpc {a} 3");
            // Takes the largest "biggest honest volley so far" from the lines logged by earlier
            // tests, or 0 if there is none. The honest volley below is one more than that, so it
            // becomes the new record.
            int most = S.Lines.Select(l => Regex.Match(l, @"biggest honest volley so far: (\d+)"))
                .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max();
            // The ceiling sits two above the record. For example, with a record of 8 the honest
            // volley is 9, the strong flood 11 and the certain flood 20.
            int ceiling = most + 2, before = Server.Instance.Projectiles;
            try
            {
                // Each AddProjectiles call below uses its own projectile id: 5000, 6000 and 7000.
                Run($"config CatchLimit/MaxProjectilesPerShot {ceiling}");
                var o = Run($"send {a} AddProjectiles {a} {a}.held 0 5000 0,2,0 {Pellets(most + 1)}");
                Clean(o);
                Assert.Contains($"biggest honest volley so far: {most + 1} projectiles", o);
                // Every honest pellet became a projectile.
                Assert.Equal(before + most + 1, Server.Instance.Projectiles);

                // One over the ceiling is strong and let through; before is read again after it,
                // so the final count covers only the two refused calls.
                Fired(Run($"send {a} AddProjectiles {a} {a}.held 0 6000 0,2,0 {Pellets(ceiling + 1)}"), "STRONG projectile-flood", false);
                before = Server.Instance.Projectiles;
                Run("wait 6");
                // Twice the ceiling is certain and refused.
                Fired(Run($"send {a} AddProjectiles {a} {a}.held 0 7000 0,2,0 {Pellets(ceiling * 2)}"), "CERTAIN projectile-flood");
                // a sends the shot in b's name.
                Fired(Run($"send {a} AddProjectile {b} {a}.held 0 8000 0,2,0 1,0,0"), "CERTAIN projectile-spoof");
                // Neither refused call added a projectile. finally restores every CatchLimit
                // default, MaxProjectilesPerShot included.
                Assert.Equal(before, Server.Instance.Projectiles);
            }
            finally { ResetCatchLimits(); }
        }

        [Fact]
        public void B8_every_limited_rpc_has_its_catch_limit()
        {
            string a = Join("Lia");
            // A 1000-health creature about 2 m from a's spot, so every hit stays in reach and it
            // survives the small hits.
            string fish = Fish(a, new Vector3(-14, 0, 22), 1000);
            Run($"move {a} -14,1,24");
            // Each entry holds the text the limit message uses, a setup call or "", and the
            // limited call. Order matters: the projectile hits entry refers to projectile 9000, or
            // 9001 on the second pass, which the shots entry just before it creates.
            var calls = new (string label, string setup, string call)[]
            {
                ("purchases (bait)", "", $"BuyBait {a} 1 1"),
                ("physics handovers", $"TakeItemFromNpc {a} 6", $"HandOverItemSimulation {a}.held"),
                ("creature hits", "", $"HitCreature {fish} {a} 5 -14,1,22 0,0,0"),
                ("melee swings", $"TakeItemFromNpc {a} 4", $"MeleeAttack {a}.held {fish} false 0,0,0"),
                ("punches", "", $"Punch {a} {fish} false 0,0,0"),
                ("chat messages", "", $"SendChatMessage {a} hello"),
                ("skin changes", "", $"SetItemSkin {a}.held 1"),
                ("boat skin changes", "", "SetBoatSkin 1"),
                ("bets", "", "PlaceBet 1"),
                ("creatures eaten", $"TakeItemFromNpc {a} 7", $"FinishEatingCreature Tuna {a}"),
                ("shots", $"TakeItemFromNpc {a} 2", $"AddProjectile {a} {a}.held 0 9000 -14,2,24 1,0,0"),
                ("projectile hits", "", "ProjectileHitDynamic 9000"),
                ("catches released", $"TakeItemFromNpc {a} 1", $"ReleaseItemFromBait {a}.held"),
                ("detonations", $"TakeItemFromNpc {a} 5", $"ActivateExplosive Dynamite 0 false false {a}"),
            };
            try
            {
                // Every per-minute limit becomes 1; MaxProjectilesPerShot is left out because, as
                // B7 shows, it caps one volley rather than a count.
                foreach (var kv in S.Plugin.Config.Where(kv => kv.Key.Section == "CatchLimit" && kv.Key.Key != "MaxProjectilesPerShot").ToList())
                    kv.Value.BoxedValue = 1;
                int bets = Server.Instance.Bets.Count;
                foreach (var (label, setup, call) in calls)
                {
                    // The first call of each kind, after its setup, must pass clean.
                    string first = setup == "" ? "" : Run($"send {a} {setup}");
                    first += Run($"send {a} {call}");
                    Clean(first);
                    // For the second call the setup runs again, and 9000 becomes 9001, so the
                    // second shot creates projectile 9001 and the second projectile hit refers to
                    // it.
                    if (setup != "") Run($"send {a} {setup}");
                    var o = Run($"send {a} {call}".Replace("9000", "9001"), "wait 6");
                    // The second call in the minute passes the ceiling of 1: it is strong, let
                    // through, and the message counts 2.
                    Fired(o, "STRONG catch-limit", false);
                    Assert.Contains($"2 {label} in under a minute (ceiling 1)", o);
                }
                // Both PlaceBet calls were recorded, since the second was only reported.
                Assert.Equal(bets + 2, Server.Instance.Bets.Count);
            }
            finally { ResetCatchLimits(); }
        }

        [Fact]
        public void Ownership_the_same_calls_about_yourself_pass_and_take_effect()
        {
            string a = Join("Ivy");
            MoneyManager.Instance._money.Value = 1000;
            // a makes the calls that B5 flags, but this time about a, and all of them take effect
            // with no finding.
            var o = Run($"send {a} TakeItemFromNpc {a} 6", $"send {a} PutItemInInventory {a} {a}.held 0",
                $"send {a} RemoveItemFromInventory {a} {a}.pocket", $"send {a} SetItemHolder {a}.held {a} null",
                $"send {a} UnlockPocket {a} 3", $"send {a} DropAllItems {a} 0,1,0 0", $"send {a} BuyBait {a} 1 1",
                $"send {a} ChangeBait {a} 1", $"send {a} ToggleEatCreature {a} true", $"send {a} SetDriver {a}",
                $"send {a} TakeItemFromNpc {a} 2", $"send {a} ReloadWeapon {a}.held", $"send {a} HandOverItemSimulation {a}.held",
                $"send {a} RespawnPlayer {a} 0,1,5 0", $"send {a} SendChatMessage {a} \"all mine\"");
            Clean(o);
            // UnlockPocket 3 leaves a with 4 pockets, and BuyBait 1 1 with one bait.
            Assert.Equal(4, P(a).Inventory.Pockets);
            Assert.Equal(1, P(a).Inventory.Bait);
            Assert.True(P(a).Eating);
            Assert.Equal(P(a), Boat.Current.Driver);
            // The final handover simulation leaves a's hand empty.
            Assert.Null(P(a).Holding.HeldItem);
            Assert.Contains("all mine", string.Join("\n", P(a).Chat));
        }

        [Fact]
        public void Reach_allows_fists_a_few_metres_and_guns_their_range()
        {
            string puncher = Join("Rex"), gunner = Join("Roy"), v = Join("Rue");
            // v's spot is the reference point for both distances below.
            var at = P(v).transform.position;
            try
            {
                // Fists: reach 2 x Reach/Tolerance 2 + Reach/MeleeSlackMetres 2.5 = 6.5 m.
                Run($"move {puncher} {V(at + new Vector3(0, 0, 6))}");
                // Fists from 6 m are within the 6.5 m reach.
                Clean(Run($"send {puncher} HitPlayer {v} 3 0,0,0 0,0,0 0 {puncher}"));
                // At 7 m the hit is refused; the logbook shows the 6.5 m reach rounded to 7m.
                Run($"move {puncher} {V(at + new Vector3(0, 0, 7))}");
                var o = Run($"send {puncher} HitPlayer {v} 3 0,0,0 0,0,0 0 {puncher}");
                Fired(o, "CERTAIN hit-from-nowhere");
                Assert.Contains("but their reach is 7m", o);
                Assert.Contains("(fists), reach read 2.00 melee=True", o);
                // A Pistol: range 60 x 2 + Reach/SlackMetres 25 = 145 m.
                Run($"send {gunner} TakeItemFromNpc {gunner} 2", $"move {gunner} {V(at + new Vector3(0, 0, 140))}");
                // 140 m is within 145 m, and 150 m below is beyond it.
                Clean(Run($"send {gunner} HitPlayer {v} 5 0,0,0 0,0,0 0 {gunner}"));
                Run($"move {gunner} {V(at + new Vector3(0, 0, 150))}");
                o = Run($"send {gunner} HitPlayer {v} 5 0,0,0 0,0,0 0 {gunner}");
                Fired(o, "CERTAIN hit-from-nowhere");
                Assert.Contains("but their reach is 145m", o);
                // Only the two clean hits landed: 100 - 3 - 5 = 92.
                Assert.Equal(92, P(v).Vitals.Health);
            }
            finally { Run($"move {gunner} {V(at)}"); }   // back on the ground
        }

        [Fact]
        public void Rate_window_counts_a_minute_then_starts_again_and_zero_switches_it_off()
        {
            string a = Join("Kit");
            try
            {
                // With a ceiling of two chat lines a minute, the third is strong and let through.
                Run("config CatchLimit/ChatPerMinute 2");
                Clean(Run($"send {a} SendChatMessage {a} one", $"send {a} SendChatMessage {a} two"));
                Fired(Run($"send {a} SendChatMessage {a} three"), "STRONG catch-limit", false);
                // After 61 s the window starts again, so two more lines pass.
                Clean(Run("wait 61", $"send {a} SendChatMessage {a} four", $"send {a} SendChatMessage {a} five"));
                // A ceiling of 0 switches the limit off: three lines in a row pass, and the last
                // one is delivered.
                Run("config CatchLimit/ChatPerMinute 0");
                Clean(Run("wait 6", $"send {a} SendChatMessage {a} six", $"send {a} SendChatMessage {a} seven",
                    $"send {a} SendChatMessage {a} eight"));
                Assert.Contains(P(a).Chat, l => l.EndsWith("eight"));
            }
            finally { ResetCatchLimits(); }
        }

        [Fact]
        public void Weapons_reads_melee_and_fist_damage()
        {
            string a = Join("Mo"), b = Join("Max");
            // The creature is 2 m from b, inside the fist reach shown in the Reach test.
            string fish = Fish(b, P(b).transform.position + new Vector3(0, 0, 2), 200);
            // A Machete (35) against a player: 35 x 0.25 x 1.5 = 13.1, rounded up to 14.
            Run($"send {a} TakeItemFromNpc {a} 4");
            // 14 is the ceiling and 15 is over it; b loses only the 14 and is left with 86.
            Clean(Run($"send {a} HitPlayer {b} 14 0,0,0 0,0,0 0 {a}"));
            var o = Run($"send {a} HitPlayer {b} 15 0,0,0 0,0,0 0 {a}");
            Fired(o, "CERTAIN damage-above-weapon");
            Assert.Contains("using Machete, which cannot exceed 14 against a player", o);
            Assert.Equal(86, P(b).Vitals.Health);
            // Bare fists (10) against a creature: 10 x headshot 2 x 1.5 = 30.
            var spot = V(P(b).transform.position + new Vector3(0, 0.5f, 2));
            // b holds nothing, so the fist ceiling of 30 applies: 30 passes and 31 is refused.
            Clean(Run($"send {b} HitCreature {fish} {b} 30 {spot} 0,0,0"));
            o = Run($"send {b} HitCreature {fish} {b} 31 {spot} 0,0,0");
            Fired(o, "CERTAIN creature-damage-above-weapon");
            Assert.Contains("using fists, which cannot exceed 30", o);
        }

        [Fact]
        public void Worths_backstop_counts_sell_values_a_minute_and_zero_switches_it_off()
        {
            string a = Join("Bea"), b = Join("Bo");
            try
            {
                // With three sell values a minute allowed, a's first three items pass.
                Run("config Guard/WorthsPerMinute 3");
                foreach (var id in new[] { 1, 2, 3 })
                    Clean(Run($"send {a} TakeItemFromNpc {a} {id}", $"send {a} SetItemMultiplier {a}.held 1.2"));
                // The fourth item's sell value inside the minute is certain and refused.
                var o = Run($"send {a} TakeItemFromNpc {a} 4", $"send {a} SetItemMultiplier {a}.held 1.2");
                Fired(o, "CERTAIN worth-inflation");
                Assert.Contains("set 4 sell values in under a minute (ceiling 3)", o);

                // A ceiling of 0 switches the backstop off, so b's five items all pass.
                Run("config Guard/WorthsPerMinute 0");
                foreach (var id in new[] { 1, 2, 3, 4, 6 })
                    Clean(Run($"send {b} TakeItemFromNpc {b} {id}", $"send {b} SetItemMultiplier {b}.held 1.2"));
            }
            finally { Run("config Guard/WorthsPerMinute 15"); }
        }
    }
}
