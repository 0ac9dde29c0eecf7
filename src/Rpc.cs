using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Fishwarden
{
    /// <summary>
    /// One RPC the guard patches: the game's generated reader and logic
    /// methods for it, and the Guard prefix that inspects it.
    /// </summary>
    internal sealed class Rpc
    {
        /// <summary>
        /// The RPC name as it appears between the ___ separators of the generated methods.
        /// </summary>
        public string Name;
        /// <summary>
        /// The name of the Guard method that inspects this RPC. TackleCheck confirms it exists.
        /// </summary>
        public string Prefix;
        /// <summary>
        /// Decides what a resolve failure does. Critical failures disarm the whole guard; others
        /// only reduce cover.
        /// </summary>
        public bool Critical;

        /// <summary>
        /// Filled in by TackleCheck.Run. Null until then, or when nothing matched.
        /// </summary>
        public MethodInfo Reader;
        public MethodInfo Logic;
    }

    /// <summary>
    /// Resolves each RPC name to its generated RpcReader___ / RpcLogic___ method.
    ///
    /// The mod can only work while the game stays what it is, so if a game
    /// update renames one of these, we do not guess - we refuse to go live and
    /// say exactly what is missing.
    /// </summary>
    internal static class Targets
    {
        /// <summary>
        /// Every visibility and both instance and static are included, so a generated method is
        /// found whatever its modifiers.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// The single method named kind___name___*, or null when there is none.
        /// More than one match is refused rather than guessed.
        /// </summary>
        public static MethodInfo Resolve(Type type, string kind, string name)
        {
            // Example: kind "RpcLogic" with name "HitPlayer" gives "RpcLogic___HitPlayer___". The
            // trailing separator stops "AddProjectile" from also matching the methods of
            // "AddProjectiles".
            string prefix = kind + "___" + name + "___";
            // An ordinal comparison keeps the match exact and independent of culture.
            var matches = type.GetMethods(Any)
                .Where(m => m.Name.StartsWith(prefix, StringComparison.Ordinal))
                .ToList();

            if (matches.Count == 0) return null;
            // Two matches are not guessed between. The exception carries every matched name into
            // the failure text.
            if (matches.Count > 1)
                throw new AmbiguousMatchException($"{type.Name}.{prefix}* matched {matches.Count} methods: " +
                    string.Join(", ", matches.Select(m => m.Name)));
            return matches[0];
        }

        /// <summary>
        /// The critical block comes first. The self-test's rule-count check tolerates up to two
        /// entries from this list failing to attach.
        /// </summary>
        public static readonly List<Rpc> All = new List<Rpc>
        {
            // ---------------------------------------------------------- CRITICAL
            // A missing one disarms the whole guard.
            new Rpc { Name = "TeleportPlayer",          Prefix = "Teleport_Pre",                Critical = true },
            new Rpc { Name = "HitPlayer",               Prefix = "HitPlayer_Pre",               Critical = true },
            new Rpc { Name = "BuyItem",                 Prefix = "BuyItem_Pre",                 Critical = true },
            new Rpc { Name = "DropAllItems",            Prefix = "DropAllItems_Pre",            Critical = true },
            new Rpc { Name = "SendFinishGame",          Prefix = "FinishGame_Pre",              Critical = true },

            // ---------------------------------------------------------- the rest
            // A missing one only reduces cover.
            new Rpc { Name = "SetItemMultiplier",       Prefix = "SetItemMultiplier_Pre" },
            new Rpc { Name = "ResurrectPlayer",         Prefix = "ResurrectPlayer_Pre" },
            new Rpc { Name = "RespawnPlayer",           Prefix = "RespawnPlayer_Pre" },
            new Rpc { Name = "BuyBait",                 Prefix = "BuyBait_Pre" },
            new Rpc { Name = "BuyBoatMotor",            Prefix = "BuyBoatMotor_Pre" },
            new Rpc { Name = "BuyBoatRadar",            Prefix = "BuyBoatRadar_Pre" },
            new Rpc { Name = "BuyAttachment",           Prefix = "BuyAttachment_Pre" },
            new Rpc { Name = "BuyBulletUpgrade",        Prefix = "BuyBulletUpgrade_Pre" },
            new Rpc { Name = "BuySharpnessUpgrade",     Prefix = "BuySharpnessUpgrade_Pre" },
            new Rpc { Name = "SetItemHolder",           Prefix = "SetItemHolder_Pre" },
            new Rpc { Name = "RemoveItemFromInventory", Prefix = "RemoveItemFromInventory_Pre" },
            new Rpc { Name = "PutItemInInventory",      Prefix = "PutItemInInventory_Pre" },
            new Rpc { Name = "TakeItemFromNpc",         Prefix = "TakeItemFromNpc_Pre" },
            new Rpc { Name = "UnlockPocket",            Prefix = "UnlockPocket_Pre" },
            new Rpc { Name = "SendChatMessage",         Prefix = "SendChatMessage_Pre" },
            new Rpc { Name = "ActivateExplosive",       Prefix = "ActivateExplosive_Pre" },
            new Rpc { Name = "SetDriver",               Prefix = "SetDriver_Pre" },
            new Rpc { Name = "HitCreature",             Prefix = "HitCreature_Pre" },
            new Rpc { Name = "MeleeAttack",             Prefix = "MeleeAttack_Pre" },
            new Rpc { Name = "Punch",                   Prefix = "Punch_Pre" },
            new Rpc { Name = "SetItemSkin",             Prefix = "SetItemSkin_Pre" },
            new Rpc { Name = "SetBoatSkin",             Prefix = "SetBoatSkin_Pre" },
            new Rpc { Name = "PlaceBet",                Prefix = "PlaceBet_Pre" },
            new Rpc { Name = "FinishEatingCreature",    Prefix = "FinishEatingCreature_Pre" },
            new Rpc { Name = "ToggleEatCreature",       Prefix = "ToggleEatCreature_Pre" },
            new Rpc { Name = "AddProjectile",           Prefix = "AddProjectile_Pre" },
            new Rpc { Name = "AddProjectiles",          Prefix = "AddProjectiles_Pre" },
            new Rpc { Name = "ProjectileHitDynamic",    Prefix = "ProjectileHitDynamic_Pre" },
            new Rpc { Name = "ReleaseItemFromBait",     Prefix = "ReleaseItemFromBait_Pre" },
            new Rpc { Name = "HandOverItemSimulation",  Prefix = "HandOverItemSimulation_Pre" },
            new Rpc { Name = "ChangeBait",              Prefix = "ChangeBait_Pre" },
            new Rpc { Name = "ReloadWeapon",            Prefix = "ReloadWeapon_Pre" }
        };
    }
}
