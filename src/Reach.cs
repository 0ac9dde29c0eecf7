using HarmonyLib;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// Whether a hit was possible at all from where it was thrown.
    ///
    /// Everything else measures how long it has been since somebody fired; this
    /// measures <b>how far away the victim is</b>, which no amount of timing can
    /// fake. (v0.4)
    /// </summary>
    internal static class Reach
    {
        /// <summary>
        /// What the thing in the attacker's hand can reach, in this game's units.
        /// <c>-1</c> when there is nothing to check it against.
        ///
        /// The weapon's own <c>_range</c> field is read by reflection; where it
        /// cannot be read, the plugin's configured limit stands in.
        /// </summary>
        public static float MaxReach(Player attacker)
        {
            // LastWasMelee is shared static state describing this call only. Callers must read it
            // straight after MaxReach, before anything calls it again.
            LastWasMelee = false;
            if (attacker == null) return -1f;
            try
            {
                Item held = attacker.Holding != null ? attacker.Holding.HeldItem : null;

                // Weapon is tested before Melee, so an item with both is measured as a gun.
                if (held != null && held.Weapon != null)
                {
                    // A gun reaches as far as its own range says.
                    float weapon = FloatField(held.Weapon, "_range");
                    // A missing, unreadable or non-positive field falls back to the configured
                    // limit rather than skipping the check.
                    return weapon > 0f ? weapon : Plugin.MaxShotDistance.Value;
                }

                // A swung object.
                if (held != null && held.Melee != null)
                {
                    LastWasMelee = true;
                    float melee = FloatField(held.Melee, "_range");
                    return melee > 0f ? melee : Plugin.MaxMeleeDistance.Value;
                }

                // A rod casts and waits - it is not a strike, so there is nothing
                // to check it against.
                if (held != null && held.FishingRod != null)
                {
                    // -1 means "no limit known", and TooFar and TooFarFromPoint then never report
                    // too far.
                    return -1f;
                }

                // Fists, and anything else that strikes without a tool in hand.
                LastWasMelee = true;
                // Reached with an empty hand or an item that is neither weapon, melee nor rod, so
                // all of these count as melee.
                PlayerPunching p = attacker.Punching;
                if (p != null)
                {
                    float fist = FloatField(p, "_range");
                    if (fist > 0f) return fist;
                }
                // Any exception above lands in the catch and returns -1, so a failed read skips
                // the check instead of flagging the player.
                return Plugin.MaxMeleeDistance.Value;
            }
            catch { return -1f; }
        }
        /// <summary>What the verdict was based on - was the attacker even holding a weapon? (v0.5.3)</summary>
        public static string Explain(Player attacker, Player victim, FishNet.Connection.NetworkConnection conn)
        {
            try
            {
                float max = MaxReach(attacker);
                // Copied at once, because the next MaxReach call resets it.
                bool melee = LastWasMelee;
                string what = "fists";
                string name = "nothing";
                try
                {
                    Item held = attacker != null && attacker.Holding != null ? attacker.Holding.HeldItem : null;
                    if (held != null)
                    {
                        name = (held.name ?? "?").Replace("(Clone)", "").Trim();
                        what = held.Weapon != null ? "weapon" : (held.Melee != null ? "melee" : (held.FishingRod != null ? "rod" : "inert item"));
                    }
                }
                catch { }

                Vector3 a = Body.Of(attacker), b = Body.Of(victim);
                // A negative value means this connection has never fired.
                float shot = Aim.SinceLastShot(conn);
                // "flat" leaves out height for the report only; TooFar compares the full 3D
                // distance.
                return $"held {name} ({what}), reach read {max:0.00} melee={melee}, " +
                       $"attacker ({a.x:0.0},{a.y:0.0},{a.z:0.0}) victim ({b.x:0.0},{b.y:0.0},{b.z:0.0}), " +
                       $"flat {Vector3.Distance(new Vector3(a.x,0,a.z), new Vector3(b.x,0,b.z)):0.0}m " +
                       $"vertical {Mathf.Abs(a.y - b.y):0.0}m, " +
                       (shot < 0 ? "never fired a shot" : $"last shot {shot:0.0}s ago");
            }
            catch (System.Exception e) { return "could not explain: " + e.Message; }
        }

        public static bool LastWasMelee { get; private set; }

        public static bool TooFar(Player attacker, Player victim, out float distance, out float allowed)
        {
            distance = -1f; allowed = -1f;
            // With a player missing, distance and allowed stay -1 and the hit is not called too
            // far.
            if (attacker == null || victim == null) return false;
            try
            {
                Vector3 a = Body.Of(attacker);
                Vector3 b = Body.Of(victim); distance = Vector3.Distance(a, b);
            }
            catch { return false; }
            allowed = Allowance(attacker);
            // An allowance of zero or less means nothing to check against, never "too far".
            return allowed > 0f && distance > allowed;
        }

        static float Allowance(Player attacker)
        {
            float max = MaxReach(attacker);
            if (max <= 0f) return -1f;
            // Melee and everything else share the reach factor; only the slack
            // added on top differs between them.
            float slack = LastWasMelee ? Plugin.MeleeReachSlack.Value : Plugin.ReachSlack.Value;
            // Example: reach 2, tolerance 1.5, slack 0.5 gives 2 × 1.5 + 0.5 = 3.5. A tolerance
            // below 1 is raised to 1, so it can only widen reach.
            return max * Mathf.Max(1f, Plugin.ReachTolerance.Value) + slack;
        }

        /// <summary>Same test against a fixed point - for explosions, which have a position but no victim.</summary>
        public static bool TooFarFromPoint(Player attacker, Vector3 point, out float distance, out float allowed)
        {
            distance = -1f; allowed = -1f;
            if (attacker == null) return false;
            try { distance = Vector3.Distance(Body.Of(attacker), point); }
            catch { return false; }
            allowed = Allowance(attacker);
            return allowed > 0f && distance > allowed;
        }

        static float FloatField(object o, string name)
        {
            try
            {
                Traverse f = Traverse.Create(o).Field(name);
                // A missing field gives -1. A field that is not a float throws in GetValue, and
                // the catch also gives -1.
                if (f == null || !f.FieldExists()) return -1f;
                return f.GetValue<float>();
            }
            catch { return -1f; }
        }
    }
}
