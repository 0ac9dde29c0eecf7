// Stand-in for the game's server object and its RPCs, written for Fish Warden's host program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>
/// The lobby's server object. Each RPC X has a public X(args) (a call from this machine, read later: LocalTransport), a reader
/// RpcReader___X___n(PooledReader, Channel, NetworkConnection) and a logic RpcLogic___X___n(args) that
/// does the plain effect. Clients' packets arrive through Net.Deliver.
/// </summary>
public class Server : NetworkBehaviour
{
    public static Server Instance;

    /// <summary>Set by SendFinishGame: the run was ended for the whole lobby.</summary>
    public bool RunFinished;
    /// <summary>Every bet placed (PlaceBet), in order.</summary>
    public readonly List<byte> Bets = new List<byte>();
    /// <summary>Projectiles in flight (AddProjectile/AddProjectiles) and hits reported (ProjectileHitDynamic).</summary>
    public int Projectiles => _projectiles.Count;
    public int ProjectileHits;
    readonly Dictionary<uint, Player> _projectiles = new Dictionary<uint, Player>();

    void Awake() { Instance = this; }

    static PooledReader Pack(params object[] a) => Net.Pack(a);
    static NetworkConnection Me => Net.Me;

    // ================================================================ joining and moving

    [ServerRpc(RequireOwnership = false)]
    public void SpawnPlayer(ulong steamId, string steamName, Vector3 position, Quaternion rotation, int version, byte colour,
        byte face, byte voice, bool mic, bool afk, byte hat, byte outfit, byte accessory, int level)
        => LocalTransport.Send(() => RpcReader___SpawnPlayer___1(Pack(steamId, steamName, position, rotation, version, colour, face, voice, mic, afk,
            hat, outfit, accessory, level), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___SpawnPlayer___1(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___SpawnPlayer___1(r.Read<ulong>(), r.Read<string>(), r.Read<Vector3>(), r.Read<Quaternion>(), r.Read<int>(),
            r.Read<byte>(), r.Read<byte>(), r.Read<byte>(), r.Read<bool>(), r.Read<bool>(), r.Read<byte>(), r.Read<byte>(),
            r.Read<byte>(), r.Read<int>(), conn);
    /// <summary>A joiner's body: made, owned by the caller, listed, dressed, initialized.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___SpawnPlayer___1(ulong steamId, string steamName, Vector3 position, Quaternion rotation, int version,
        byte colour, byte face, byte voice, bool mic, bool afk, byte hat, byte outfit, byte accessory, int level,
        NetworkConnection conn)
    {
        if (version != GameInfo.Version)
        {
            Debug.LogWarning($"[Game] {steamName} runs version {version}, the lobby {GameInfo.Version} - not spawned.");
            return;
        }
        // An index past a list throws here, as it would in every client's spawn.
        string h = SkinManager.Hat(hat), o = SkinManager.Outfit(outfit), a = SkinManager.Accessory(accessory);
        var p = Player.Create(steamId, steamName, position, rotation);
        p.Hat = h; p.Outfit = o; p.Accessory = a;
        p.Colour = colour; p.Face = face; p.Voice = voice; p.HasMic = mic; p.IsAfk = afk; p.Level = level;
        Spawn(p.gameObject, conn);
        PlayerManager.Add(p);
        p.InitializePlayer();
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdatePlayerPosRot(Player p, Vector3 position, Quaternion rotation)
        => LocalTransport.Send(() => RpcReader___UpdatePlayerPosRot___2(Pack(p, position, rotation), Channel.Unreliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___UpdatePlayerPosRot___2(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___UpdatePlayerPosRot___2(r.Read<Player>(), r.Read<Vector3>(), r.Read<Quaternion>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___UpdatePlayerPosRot___2(Player p, Vector3 position, Quaternion rotation)
    {
        if (p == null) return;
        p.transform.position = position;
        p.transform.rotation = rotation;
    }

    [ServerRpc(RequireOwnership = false)]
    public void TeleportPlayer(Player p, Vector3 position, float rotation)
        => LocalTransport.Send(() => RpcReader___TeleportPlayer___3(Pack(p, position, rotation), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___TeleportPlayer___3(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___TeleportPlayer___3(r.Read<Player>(), r.Read<Vector3>(), r.Read<float>());
    /// <summary>Tells the player's own client to move (Player.RPCTeleport).</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___TeleportPlayer___3(Player p, Vector3 position, float rotation)
    {
        if (p == null) return;
        p.RPCTeleport(p.Owner, position, rotation);
    }

    [ServerRpc(RequireOwnership = false)]
    public void RespawnPlayer(Player p, Vector3 position, Quaternion rotation)
        => LocalTransport.Send(() => RpcReader___RespawnPlayer___4(Pack(p, position, rotation), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___RespawnPlayer___4(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___RespawnPlayer___4(r.Read<Player>(), r.Read<Vector3>(), r.Read<Quaternion>());
    /// <summary>Back to life at full health, at the given place.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___RespawnPlayer___4(Player p, Vector3 position, Quaternion rotation)
    {
        if (p == null) return;
        Revive(p);
        p.transform.position = position;
        p.transform.rotation = rotation;
    }

    [ServerRpc(RequireOwnership = false)]
    public void ResurrectPlayer(Player p, DeadPlayer body)
        => LocalTransport.Send(() => RpcReader___ResurrectPlayer___5(Pack(p, body), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___ResurrectPlayer___5(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___ResurrectPlayer___5(r.Read<Player>(), r.Read<DeadPlayer>());
    /// <summary>A dead player stands up where their body lies.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___ResurrectPlayer___5(Player p, DeadPlayer body)
    {
        if (p == null || body == null || body.Player != p || !p.Dying.IsDead) return;
        Vector3 at = body.transform.position;
        Revive(p);
        p.transform.position = at;
    }

    [ServerRpc(RequireOwnership = false)]
    public void SendFinishGame() => LocalTransport.Send(() => RpcReader___SendFinishGame___6(Pack(), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___SendFinishGame___6(PooledReader r, Channel channel, NetworkConnection conn) => RpcLogic___SendFinishGame___6();
    /// <summary>Ends the run for the whole lobby.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___SendFinishGame___6()
    {
        RunFinished = true;
        ChatManager.Receive("The run is over.");
    }

    // ================================================================ damage

    [ServerRpc(RequireOwnership = false)]
    public void HitPlayer(Player victim, int damage, Vector3 force, Vector3 point, byte kind, Player attacker)
        => LocalTransport.Send(() => RpcReader___HitPlayer___7(Pack(victim, damage, force, point, kind, attacker), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___HitPlayer___7(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___HitPlayer___7(r.Read<Player>(), r.Read<int>(), r.Read<Vector3>(), r.Read<Vector3>(), r.Read<byte>(), r.Read<Player>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___HitPlayer___7(Player victim, int damage, Vector3 force, Vector3 point, byte kind, Player attacker)
        => Damage(victim, damage, force, attacker);

    [ServerRpc(RequireOwnership = false)]
    public void HitCreature(Creature creature, Player attacker, int damage, Vector3 hitPoint, Vector3 force)
        => LocalTransport.Send(() => RpcReader___HitCreature___8(Pack(creature, attacker, damage, hitPoint, force), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___HitCreature___8(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___HitCreature___8(r.Read<Creature>(), r.Read<Player>(), r.Read<int>(), r.Read<Vector3>(), r.Read<Vector3>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___HitCreature___8(Creature creature, Player attacker, int damage, Vector3 hitPoint, Vector3 force)
    {
        if (creature != null) creature.Damage(damage, attacker);
    }

    [ServerRpc(RequireOwnership = false)]
    public void MeleeAttack(Melee melee, Transform target, bool charged, Vector3 force)
        => LocalTransport.Send(() => RpcReader___MeleeAttack___9(Pack(melee, target, charged, force), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___MeleeAttack___9(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___MeleeAttack___9(r.Read<Melee>(), r.Read<Transform>(), r.Read<bool>(), r.Read<Vector3>());
    /// <summary>The swung item's damage (double when charged) lands on the player or creature struck.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___MeleeAttack___9(Melee melee, Transform target, bool charged, Vector3 force)
    {
        if (melee == null) return;
        var item = melee.GetComponent<Item>();
        Strike(target, melee.Damage * (charged ? 2 : 1), force, item != null ? item.Holder : null);
    }

    [ServerRpc(RequireOwnership = false)]
    public void Punch(Player puncher, Transform target, bool heavy, Vector3 force)
        => LocalTransport.Send(() => RpcReader___Punch___10(Pack(puncher, target, heavy, force), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___Punch___10(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___Punch___10(r.Read<Player>(), r.Read<Transform>(), r.Read<bool>(), r.Read<Vector3>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___Punch___10(Player puncher, Transform target, bool heavy, Vector3 force)
    {
        if (puncher == null) return;
        Strike(target, puncher.Punching.Damage * (heavy ? 2 : 1), force, puncher);
    }

    [ServerRpc(RequireOwnership = false)]
    public void ActivateExplosive(Explosive explosive, uint tick, bool thrown, bool impact, Player activator)
        => LocalTransport.Send(() => RpcReader___ActivateExplosive___11(Pack(explosive, tick, thrown, impact, activator), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___ActivateExplosive___11(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___ActivateExplosive___11(r.Read<Explosive>(), r.Read<uint>(), r.Read<bool>(), r.Read<bool>(), r.Read<Player>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___ActivateExplosive___11(Explosive explosive, uint tick, bool thrown, bool impact, Player activator)
    {
        if (explosive != null) explosive.Explode(activator);
    }

    // ================================================================ shooting

    [ServerRpc(RequireOwnership = false)]
    public void AddProjectile(Player shooter, WeaponInfo info, uint tick, uint id, Vector3 position, Vector3 direction)
        => LocalTransport.Send(() => RpcReader___AddProjectile___12(Pack(shooter, info, tick, id, position, direction), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___AddProjectile___12(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___AddProjectile___12(r.Read<Player>(), r.Read<WeaponInfo>(), r.Read<uint>(), r.Read<uint>(), r.Read<Vector3>(), r.Read<Vector3>());
    /// <summary>One round leaves the shooter's held weapon and flies.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___AddProjectile___12(Player shooter, WeaponInfo info, uint tick, uint id, Vector3 position, Vector3 direction)
    {
        if (shooter == null) return;
        HeldWeapon(shooter)?.Fire();
        _projectiles[id] = shooter;
    }

    [ServerRpc(RequireOwnership = false)]
    public void AddProjectiles(Player shooter, WeaponInfo info, uint tick, uint firstId, Vector3 position, Vector3[] directions)
        => LocalTransport.Send(() => RpcReader___AddProjectiles___13(Pack(shooter, info, tick, firstId, position, directions), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___AddProjectiles___13(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___AddProjectiles___13(r.Read<Player>(), r.Read<WeaponInfo>(), r.Read<uint>(), r.Read<uint>(), r.Read<Vector3>(), r.Read<Vector3[]>());
    /// <summary>One shell, one pellet per direction.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___AddProjectiles___13(Player shooter, WeaponInfo info, uint tick, uint firstId, Vector3 position, Vector3[] directions)
    {
        if (shooter == null || directions == null) return;
        HeldWeapon(shooter)?.Fire();
        for (uint i = 0; i < directions.Length; i++) _projectiles[firstId + i] = shooter;
    }

    [ServerRpc(RequireOwnership = false)]
    public void ProjectileHitDynamic(uint id) => LocalTransport.Send(() => RpcReader___ProjectileHitDynamic___14(Pack(id), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___ProjectileHitDynamic___14(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___ProjectileHitDynamic___14(conn, r.Read<uint>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___ProjectileHitDynamic___14(NetworkConnection conn, uint id)
    {
        if (_projectiles.Remove(id)) ProjectileHits++;
    }

    [ServerRpc(RequireOwnership = false)]
    public void ReloadWeapon(Weapon weapon) => LocalTransport.Send(() => RpcReader___ReloadWeapon___15(Pack(weapon), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___ReloadWeapon___15(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___ReloadWeapon___15(r.Read<Weapon>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___ReloadWeapon___15(Weapon weapon)
    {
        if (weapon != null) weapon.Reload();
    }

    // ================================================================ shop and money

    [ServerRpc(RequireOwnership = false)]
    public void BuyItem(byte itemId, Player buyer, Item inHand, Vector3 position, Quaternion rotation, bool free)
        => LocalTransport.Send(() => RpcReader___BuyItem___16(Pack(itemId, buyer, inHand, position, rotation, free), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___BuyItem___16(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___BuyItem___16(r.Read<byte>(), r.Read<Player>(), r.Read<Item>(), r.Read<Vector3>(), r.Read<Quaternion>(), r.Read<bool>());
    /// <summary>Spends the item's cost (nothing when free) and spawns it into the buyer's hands; what they held drops.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___BuyItem___16(byte itemId, Player buyer, Item inHand, Vector3 position, Quaternion rotation, bool free)
    {
        var prefab = GameInfo.IDToItem(itemId);
        if (prefab == null) return;
        if (!MoneyManager.Spend(free ? 0 : prefab.Cost)) return;
        var item = SpawnItem(prefab, position, rotation);
        if (inHand != null && inHand != item) Drop(inHand, position);
        if (buyer != null) Hold(buyer, item);
    }

    [ServerRpc(RequireOwnership = false)]
    public void SetItemMultiplier(Item item, float multiplier)
        => LocalTransport.Send(() => RpcReader___SetItemMultiplier___17(Pack(item, multiplier), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___SetItemMultiplier___17(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___SetItemMultiplier___17(r.Read<Item>(), r.Read<float>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___SetItemMultiplier___17(Item item, float multiplier)
    {
        if (item != null) item.Multiplier = multiplier;
    }

    [ServerRpc(RequireOwnership = false)]
    public void BuyBait(Player p, byte bait, int amount) => LocalTransport.Send(() => RpcReader___BuyBait___18(Pack(p, bait, amount), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___BuyBait___18(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___BuyBait___18(r.Read<Player>(), r.Read<byte>(), r.Read<int>());
    /// <summary>Bait number <paramref name="bait"/> (1-based; 0 is none) at GameInfo.BaitPrice apiece.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___BuyBait___18(Player p, byte bait, int amount)
    {
        if (p == null || !p.Inventory.HasBait(bait)) return;
        if (MoneyManager.Spend(GameInfo.BaitPrice * amount)) p.Inventory.AddBait(bait, amount);
    }

    [ServerRpc(RequireOwnership = false)]
    public void BuyBoatMotor(Player p, byte motor, int price) => LocalTransport.Send(() => RpcReader___BuyBoatMotor___19(Pack(p, motor, price), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___BuyBoatMotor___19(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___BuyBoatMotor___19(r.Read<Player>(), r.Read<byte>(), r.Read<int>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___BuyBoatMotor___19(Player p, byte motor, int price)
    {
        var boat = Boat.Current;
        if (boat != null && MoneyManager.Spend(price)) boat.Motor = motor;
    }

    [ServerRpc(RequireOwnership = false)]
    public void BuyBoatRadar(Player p, int price) => LocalTransport.Send(() => RpcReader___BuyBoatRadar___20(Pack(p, price), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___BuyBoatRadar___20(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___BuyBoatRadar___20(r.Read<Player>(), r.Read<int>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___BuyBoatRadar___20(Player p, int price)
    {
        var boat = Boat.Current;
        if (boat != null && MoneyManager.Spend(price)) boat.HasRadar = true;
    }

    [ServerRpc(RequireOwnership = false)]
    public void BuyAttachment(Weapon weapon, byte attachment) => LocalTransport.Send(() => RpcReader___BuyAttachment___21(Pack(weapon, attachment), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___BuyAttachment___21(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___BuyAttachment___21(r.Read<Weapon>(), r.Read<byte>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___BuyAttachment___21(Weapon weapon, byte attachment)
    {
        if (weapon != null && MoneyManager.Spend(GameInfo.AttachmentPrice)) weapon.Attach(attachment);
    }

    [ServerRpc(RequireOwnership = false)]
    public void BuyBulletUpgrade(Weapon weapon) => LocalTransport.Send(() => RpcReader___BuyBulletUpgrade___22(Pack(weapon), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___BuyBulletUpgrade___22(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___BuyBulletUpgrade___22(r.Read<Weapon>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___BuyBulletUpgrade___22(Weapon weapon)
    {
        if (weapon != null && MoneyManager.Spend(GameInfo.UpgradePrice)) weapon.Upgrade();
    }

    [ServerRpc(RequireOwnership = false)]
    public void BuySharpnessUpgrade(Melee melee) => LocalTransport.Send(() => RpcReader___BuySharpnessUpgrade___23(Pack(melee), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___BuySharpnessUpgrade___23(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___BuySharpnessUpgrade___23(r.Read<Melee>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___BuySharpnessUpgrade___23(Melee melee)
    {
        if (melee != null && MoneyManager.Spend(GameInfo.UpgradePrice)) melee.Sharpen();
    }

    [ServerRpc(RequireOwnership = false)]
    public void PlaceBet(byte slot) => LocalTransport.Send(() => RpcReader___PlaceBet___24(Pack(slot), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___PlaceBet___24(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___PlaceBet___24(r.Read<byte>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___PlaceBet___24(byte slot)
    {
        if (MoneyManager.Spend(GameInfo.BetPrice)) Bets.Add(slot);
    }

    // ================================================================ items and inventory

    [ServerRpc(RequireOwnership = false)]
    public void DropAllItems(Player p, Vector3 position, Quaternion rotation)
        => LocalTransport.Send(() => RpcReader___DropAllItems___25(Pack(p, position, rotation), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___DropAllItems___25(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___DropAllItems___25(r.Read<Player>(), r.Read<Vector3>(), r.Read<Quaternion>());
    /// <summary>Hands and pockets emptied onto the ground at the given place.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___DropAllItems___25(Player p, Vector3 position, Quaternion rotation)
    {
        if (p == null) return;
        if (p.Holding.HeldItem != null) Drop(p.Holding.HeldItem, position);
        foreach (var item in p.Inventory.Items.ToArray()) Drop(item, position);
    }

    [ServerRpc(RequireOwnership = false)]
    public void SetItemHolder(Item item, Player holder, Item putAway)
        => LocalTransport.Send(() => RpcReader___SetItemHolder___26(Pack(item, holder, putAway), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___SetItemHolder___26(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___SetItemHolder___26(r.Read<Item>(), r.Read<Player>(), r.Read<Item>());
    /// <summary>The item goes into the holder's hands (none: it is dropped); <paramref name="putAway"/> goes to their pockets.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___SetItemHolder___26(Item item, Player holder, Item putAway)
    {
        if (item == null) return;
        if (holder == null) { Drop(item, item.transform.position); return; }
        if (putAway != null && putAway != item && putAway.Holder == holder) Pocket(holder, putAway, 255);
        Hold(holder, item);
    }

    [ServerRpc(RequireOwnership = false)]
    public void PutItemInInventory(Player p, Item item, byte slot)
        => LocalTransport.Send(() => RpcReader___PutItemInInventory___27(Pack(p, item, slot), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___PutItemInInventory___27(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___PutItemInInventory___27(r.Read<Player>(), r.Read<Item>(), r.Read<byte>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___PutItemInInventory___27(Player p, Item item, byte slot)
    {
        if (p != null && item != null) Pocket(p, item, slot);
    }

    [ServerRpc(RequireOwnership = false)]
    public void RemoveItemFromInventory(Player p, Item item)
        => LocalTransport.Send(() => RpcReader___RemoveItemFromInventory___28(Pack(p, item), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___RemoveItemFromInventory___28(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___RemoveItemFromInventory___28(r.Read<Player>(), r.Read<Item>());
    /// <summary>Out of the pocket and into the player's hands.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___RemoveItemFromInventory___28(Player p, Item item)
    {
        if (p == null || item == null || !p.Inventory.Items.Contains(item)) return;
        Hold(p, item);
    }

    [ServerRpc(RequireOwnership = false)]
    public void TakeItemFromNpc(Player p, byte itemId) => LocalTransport.Send(() => RpcReader___TakeItemFromNpc___29(Pack(p, itemId), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___TakeItemFromNpc___29(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___TakeItemFromNpc___29(r.Read<Player>(), r.Read<byte>());
    /// <summary>An NPC hands over item <paramref name="itemId"/>, free.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___TakeItemFromNpc___29(Player p, byte itemId)
    {
        var prefab = GameInfo.IDToItem(itemId);
        if (p == null || prefab == null) return;
        Hold(p, SpawnItem(prefab, p.transform.position, Quaternion.identity));
    }

    [ServerRpc(RequireOwnership = false)]
    public void UnlockPocket(Player p, byte pocket) => LocalTransport.Send(() => RpcReader___UnlockPocket___30(Pack(p, pocket), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___UnlockPocket___30(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___UnlockPocket___30(r.Read<Player>(), r.Read<byte>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___UnlockPocket___30(Player p, byte pocket)
    {
        if (p != null) p.Inventory.Pockets = Math.Max(p.Inventory.Pockets, Math.Min(pocket + 1, PlayerInventory.MaxPockets));
    }

    [ServerRpc(RequireOwnership = false)]
    public void HandOverItemSimulation(Item item) => LocalTransport.Send(() => RpcReader___HandOverItemSimulation___31(Pack(item), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___HandOverItemSimulation___31(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___HandOverItemSimulation___31(r.Read<Item>());
    /// <summary>The caller's physics takes the item over: it leaves whoever's hands it was in.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___HandOverItemSimulation___31(Item item)
    {
        if (item != null) Release(item);
    }

    [ServerRpc(RequireOwnership = false)]
    public void SetItemSkin(Item item, byte skin) => LocalTransport.Send(() => RpcReader___SetItemSkin___32(Pack(item, skin), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___SetItemSkin___32(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___SetItemSkin___32(r.Read<Item>(), r.Read<byte>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___SetItemSkin___32(Item item, byte skin)
    {
        if (item != null) item.Skin = skin;
    }

    // ================================================================ fishing and eating

    [ServerRpc(RequireOwnership = false)]
    public void ChangeBait(Player p, byte bait) => LocalTransport.Send(() => RpcReader___ChangeBait___33(Pack(p, bait), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___ChangeBait___33(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___ChangeBait___33(r.Read<Player>(), r.Read<byte>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___ChangeBait___33(Player p, byte bait)
    {
        if (p != null) p.Inventory.Bait = bait;
    }

    [ServerRpc(RequireOwnership = false)]
    public void ReleaseItemFromBait(FishingRod rod) => LocalTransport.Send(() => RpcReader___ReleaseItemFromBait___34(Pack(rod), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___ReleaseItemFromBait___34(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___ReleaseItemFromBait___34(r.Read<FishingRod>());
    /// <summary>The catch comes off the hook and lies where it is.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___ReleaseItemFromBait___34(FishingRod rod)
    {
        if (rod == null || rod.Hooked == null) return;
        var caught = rod.Hooked;
        rod.Hooked = null;
        Release(caught);
    }

    [ServerRpc(RequireOwnership = false)]
    public void ToggleEatCreature(Player p, bool eating) => LocalTransport.Send(() => RpcReader___ToggleEatCreature___35(Pack(p, eating), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___ToggleEatCreature___35(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___ToggleEatCreature___35(r.Read<Player>(), r.Read<bool>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___ToggleEatCreature___35(Player p, bool eating)
    {
        if (p != null) p.Eating = eating;
    }

    [ServerRpc(RequireOwnership = false)]
    public void FinishEatingCreature(Creature creature, Player p)
        => LocalTransport.Send(() => RpcReader___FinishEatingCreature___36(Pack(creature, p), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___FinishEatingCreature___36(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___FinishEatingCreature___36(r.Read<Creature>(), r.Read<Player>());
    /// <summary>The creature is gone and the eater gains its Food in health.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___FinishEatingCreature___36(Creature creature, Player p)
    {
        if (creature == null || p == null || p.Dying.IsDead) return;
        p.Vitals.Health = Math.Min(p.Vitals.MaxHealth, p.Vitals.Health + creature.Food);
        p.Eating = false;
        var item = creature.GetComponent<Item>();
        if (item != null) item.DestroyItem(AuthoritativeDespawnType.Destroyed);
        else Despawn(creature.gameObject);
    }

    // ================================================================ boat

    [ServerRpc(RequireOwnership = false)]
    public void SetDriver(Player p) => LocalTransport.Send(() => RpcReader___SetDriver___37(Pack(p), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___SetDriver___37(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___SetDriver___37(r.Read<Player>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___SetDriver___37(Player p)
    {
        var boat = Boat.Current;
        if (boat != null) boat.Driver = p;
    }

    [ServerRpc(RequireOwnership = false)]
    public void SetBoatSkin(byte skin) => LocalTransport.Send(() => RpcReader___SetBoatSkin___38(Pack(skin), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___SetBoatSkin___38(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___SetBoatSkin___38(r.Read<byte>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___SetBoatSkin___38(byte skin)
    {
        var boat = Boat.Current;
        if (boat != null) boat.Skin = skin;
    }

    // ================================================================ chat and the unguarded ones

    [ServerRpc(RequireOwnership = false)]
    public void SendChatMessage(ulong steamId, string text) => LocalTransport.Send(() => RpcReader___SendChatMessage___39(Pack(steamId, text), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___SendChatMessage___39(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___SendChatMessage___39(r.Read<ulong>(), r.Read<string>());
    /// <summary>"name: text" into every player's chat (and the host's chat box), under the id's name.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___SendChatMessage___39(ulong steamId, string text)
    {
        var from = PlayerManager.Players.FirstOrDefault(p => p != null && p.SteamID == steamId);
        ChatManager.Receive((from != null ? from.SteamName : steamId.ToString()) + ": " + text);
    }

    [ServerRpc(RequireOwnership = false)]
    public void SetIsAfk(Player p, bool afk) => LocalTransport.Send(() => RpcReader___SetIsAfk___41(Pack(p, afk), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___SetIsAfk___41(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___SetIsAfk___41(r.Read<Player>(), r.Read<bool>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___SetIsAfk___41(Player p, bool afk)
    {
        if (p != null) p.IsAfk = afk;
    }

    [ServerRpc(RequireOwnership = false)]
    public void SelectInvSlot(Player p, byte slot) => LocalTransport.Send(() => RpcReader___SelectInvSlot___42(Pack(p, slot), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___SelectInvSlot___42(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___SelectInvSlot___42(r.Read<Player>(), r.Read<byte>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___SelectInvSlot___42(Player p, byte slot)
    {
        if (p != null) p.Inventory.Slot = slot;
    }

    // A client relaying where a physics item it simulates is; FishNet hands the logic the caller's connection.
    [ServerRpc(RequireOwnership = false)]
    public void UpdateItemPosRot(Item item, Vector3 position, Quaternion rotation)
        => LocalTransport.Send(() => RpcReader___UpdateItemPosRot___43(Pack(item, position, rotation), Channel.Unreliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___UpdateItemPosRot___43(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___UpdateItemPosRot___43(r.Read<Item>(), r.Read<Vector3>(), r.Read<Quaternion>(), conn);
    [MethodImpl(NoInlining)]
    private void RpcLogic___UpdateItemPosRot___43(Item item, Vector3 position, Quaternion rotation, NetworkConnection conn)
    {
        if (item == null) return;
        item.transform.position = position;
        item.transform.rotation = rotation;
    }

    [ServerRpc(RequireOwnership = false)]
    public void SellItem(Item item) => LocalTransport.Send(() => RpcReader___SellItem___44(Pack(item), Channel.Reliable, Me));
    [MethodImpl(NoInlining)]
    private void RpcReader___SellItem___44(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___SellItem___44(r.Read<Item>());
    /// <summary>Sold: its worth (Cost x Multiplier) is paid into the lobby's money and the item is gone.</summary>
    [MethodImpl(NoInlining)]
    private void RpcLogic___SellItem___44(Item item)
    {
        if (item == null) return;
        MoneyManager.Instance._money.Value = MoneyManager.Money + Mathf.RoundToInt(item.Cost * item.Multiplier);
        item.DestroyItem(AuthoritativeDespawnType.Destroyed);
    }

    // ================================================================ shared effects

    /// <summary>Damage as the game applies it: friendly fire off spares players from other players, one-shot kills.</summary>
    internal static void Damage(Player victim, int damage, Vector3 force, Player attacker)
    {
        if (victim == null || victim.Dying.IsDead) return;
        bool pvp = attacker != null && attacker != victim;
        if (pvp && !ServerSettings.UseFriendlyFire) return;
        if (pvp && ServerSettings.OneShotEnabled) damage = Math.Max(damage, victim.Vitals.Health);
        victim.Vitals.Health = Mathf.Clamp(victim.Vitals.Health - damage, 0, victim.Vitals.MaxHealth);
        if (victim.Rigidbody != null) victim.Rigidbody.linearVelocity += force;
        if (victim.Vitals.Health <= 0) Kill(victim);
    }

    /// <summary>Dead: Dying.IsDead, a DeadPlayer body where they fell, off the alive list.</summary>
    internal static void Kill(Player p)
    {
        p.Vitals.Health = 0;
        p.Dying.IsDead = true;
        var go = new GameObject("DeadPlayer (" + p.SteamName + ")");
        go.transform.position = p.transform.position;
        var body = go.AddComponent<DeadPlayer>();
        body.Player = p;
        Instance.Spawn(go, p.Owner);
        p.Dying.DeadPlayer = body;
        PlayerManager.AlivePlayers.Remove(p);
    }

    static void Revive(Player p)
    {
        if (!p.Dying.IsDead) return;
        p.Dying.IsDead = false;
        p.Vitals.Health = p.Vitals.MaxHealth;
        if (p.Dying.DeadPlayer != null) Instance.Despawn(p.Dying.DeadPlayer.gameObject);
        p.Dying.DeadPlayer = null;
        if (!PlayerManager.AlivePlayers.Contains(p)) PlayerManager.AlivePlayers.Add(p);
    }

    static void Strike(Transform target, int damage, Vector3 force, Player attacker)
    {
        if (target == null) return;
        var victim = target.GetComponentInParent<Player>();
        if (victim != null) { Damage(victim, damage, force, attacker); return; }
        var creature = target.GetComponentInParent<Creature>();
        if (creature != null) creature.Damage(damage, attacker);
    }

    static Weapon HeldWeapon(Player p) => p.Holding.HeldItem != null ? p.Holding.HeldItem.Weapon : null;

    internal static Item SpawnItem(Item prefab, Vector3 position, Quaternion rotation)
    {
        var item = Instantiate(prefab, position, rotation);
        item.name = prefab.name;
        item.gameObject.SetActive(true);
        Instance.Spawn(item.gameObject);
        return item;
    }

    /// <summary>Into the player's hands, out of anyone else's; what they held before is dropped.</summary>
    internal static void Hold(Player p, Item item)
    {
        Release(item);
        var old = p.Holding.HeldItem;
        if (old != null && old != item) Drop(old, p.transform.position);
        item.Holder = p;
        p.Holding.HeldItem = item;
    }

    static void Pocket(Player p, Item item, byte slot)
    {
        if (p.Inventory.Items.Contains(item) || p.Inventory.Items.Count >= p.Inventory.Pockets) return;
        Release(item);
        item.Holder = p;
        p.Inventory.Items.Insert(Math.Min(slot, p.Inventory.Items.Count), item);
        item.gameObject.SetActive(false);
    }

    /// <summary>Out of whoever's hands or pockets it was in; back in the world.</summary>
    internal static void Release(Item item)
    {
        var h = item.Holder;
        if (h != null)
        {
            if (h.Holding.HeldItem == item) h.Holding.HeldItem = null;
            h.Inventory.Items.Remove(item);
        }
        item.Holder = null;
        if (!item.gameObject.activeSelf) item.gameObject.SetActive(true);
    }

    static void Drop(Item item, Vector3 at)
    {
        Release(item);
        item.transform.position = at;
    }
}
