// Stand-in for the game's player types (body, movement, hands, health, pockets, voice, client), written for Fish Warden's host program.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>One player's body, owned by that player's connection. Made by Server.SpawnPlayer.</summary>
public class Player : NetworkBehaviour
{
    /// <summary>This machine's own player.</summary>
    public static Player LocalPlayer;

    public ulong SteamID;
    public string SteamName;
    public PlayerHolding Holding;
    public PlayerDying Dying;
    public PlayerVitals Vitals;
    public PlayerMovement Movement;
    public PlayerPunching Punching;
    public PlayerInventory Inventory;
    public Rigidbody Rigidbody;
    /// <summary>The head camera (a child object 1.6 m up).</summary>
    public Transform CamObject;
    public PlayerCamera CurCam;
    public Transform Transform => transform;

    /// <summary>Worn skins, picked from SkinManager's lists at spawn, and the rest of the look.</summary>
    public string Hat, Outfit, Accessory;
    public byte Colour, Face, Voice;
    public bool HasMic;
    public int Level;
    public bool IsAfk, Eating;
    /// <summary>True once InitializePlayer ran to its end; false means the joiner sits at a black screen.</summary>
    public bool Initialized;
    /// <summary>Every chat line this player's client has been sent (Server.SendChatMessage).</summary>
    public readonly List<string> Chat = new List<string>();

    /// <summary>The game keeps hands off the controls while chat is open, the game is paused or the player is dead.</summary>
    public bool BlockInputs { [MethodImpl(NoInlining)] get => ChatManager.IsTyping || PauseManager.IsPaused || Dying.IsDead; }

    /// <summary>Links the body to its connection's Client object. Throws a NullReferenceException while that Client
    /// has not spawned yet (the black-screen join: the exception aborts the rest of the spawn).</summary>
    [MethodImpl(NoInlining)]
    public void InitializePlayer()
    {
        Client client = Owner != null && Client.Clients.TryGetValue(Owner, out var c) ? c : null;
        client.Player = this;
        Initialized = true;
    }

    /// <summary>TargetRpc: the server tells the owning client to move its body.</summary>
    [TargetRpc]
    public void RPCTeleport(NetworkConnection conn, Vector3 position, float rotation)
        => RpcReader___RPCTeleport___40(Net.Pack(position, rotation), Channel.Reliable, conn);
    [MethodImpl(NoInlining)]
    private void RpcReader___RPCTeleport___40(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___RPCTeleport___40(conn, r.Read<Vector3>(), r.Read<float>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___RPCTeleport___40(NetworkConnection conn, Vector3 position, float rotation)
    {
        transform.position = position;
        transform.rotation = Quaternion.Euler(0f, rotation, 0f);
        if (Rigidbody != null) Rigidbody.linearVelocity = Vector3.zero;
    }

    /// <summary>Builds a body: the Player with its parts and a head camera.</summary>
    internal static Player Create(ulong steamId, string steamName, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject("Player (" + steamName + ")");
        go.transform.position = position;
        go.transform.rotation = rotation;
        var p = go.AddComponent<Player>();
        p.SteamID = steamId;
        p.SteamName = steamName;
        p.Rigidbody = go.AddComponent<Rigidbody>();
        p.Holding = go.AddComponent<PlayerHolding>();
        p.Dying = go.AddComponent<PlayerDying>();
        p.Vitals = go.AddComponent<PlayerVitals>();
        p.Punching = go.AddComponent<PlayerPunching>();
        p.Inventory = go.AddComponent<PlayerInventory>();
        p.Movement = go.AddComponent<PlayerMovement>();
        p.Movement.Init(p, p.Rigidbody);
        go.AddComponent<PlayerVoice>();
        var cam = new GameObject("Camera");
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        p.CurCam = cam.AddComponent<PlayerCamera>();
        p.CamObject = cam.transform;
        return p;
    }

    /// <summary>Despawned (left or kicked): off PlayerManager's lists. A body destroyed without a despawn stays listed.</summary>
    public override void OnStopNetwork()
    {
        base.OnStopNetwork();
        PlayerManager.Remove(this);
    }
}

public class PlayerCamera : MonoBehaviour { }

public class PlayerHolding : MonoBehaviour
{
    public Item HeldItem;
}

public class PlayerDying : MonoBehaviour
{
    public bool IsDead;
    public DeadPlayer DeadPlayer;
}

public class PlayerVitals : MonoBehaviour
{
    public int Health = 100, MaxHealth = 100;
}

public class PlayerPunching : MonoBehaviour
{
    [SerializeField] private float _range = 2f;
    [SerializeField] private int _damage = 10;
    internal int Damage => _damage;
}

/// <summary>Pockets (Items, Pockets unlocked), baits owned per kind, the equipped bait and the selected slot.</summary>
public class PlayerInventory : MonoBehaviour
{
    public const int MaxPockets = 6;
    public readonly List<Item> Items = new List<Item>();
    public int Pockets = 2;
    public byte Bait, Slot;
    /// <summary>How many of each bait the player owns: slot i holds bait number i + 1 (0 means no bait).</summary>
    [SerializeField] private List<int> _ownedBaits = new List<int> { 0, 0, 0, 0, 0 };
    public IReadOnlyList<int> OwnedBaits => _ownedBaits;
    internal bool HasBait(byte bait) => bait >= 1 && bait <= _ownedBaits.Count;
    internal void AddBait(byte bait, int amount) => _ownedBaits[bait - 1] += amount;
}

/// <summary>The local player's own movement: WASD/Space from Input each physics step, gravity, ground and water.</summary>
public class PlayerMovement : MonoBehaviour
{
    public bool Grounded;
    /// <summary>Set by the boat each physics step while the player stands on it.</summary>
    public bool OnBoat;
    [SerializeField] private Rigidbody _rig;
    [SerializeField] private float _sprintSpeed = 9f;
    [SerializeField] private float _walkSpeed = 5f;
    private Player _player;

    internal void Init(Player p, Rigidbody rig) { _player = p; _rig = rig; }

    void FixedUpdate()
    {
        if (_player != null && _player == Player.LocalPlayer) Move();
        // Another player's body: its own client's ground test, as its Grounded reaches this machine.
        else Grounded = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, 0.6f, ~0, QueryTriggerInteraction.Ignore);
    }

    /// <summary>One step: the velocity moves the body, then input, gravity, ground and water decide the next velocity.</summary>
    [MethodImpl(NoInlining)]
    public void Move()
    {
        float dt = Time.deltaTime;
        Vector3 v = _rig.linearVelocity;
        Vector3 pos = transform.position + v * dt;
        float water = WaterManager.WaterHeight;

        Grounded = Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.6f, ~0,
            QueryTriggerInteraction.Ignore) && v.y <= 0.01f;
        if (Grounded) pos.y = hit.point.y;
        if (pos.y < water) { pos.y = water; if (v.y < 0f) v.y = 0f; }
        transform.position = pos;

        Vector3 dir = Vector3.zero;
        if (!_player.BlockInputs)
        {
            Vector3 fwd = transform.forward, right = transform.right;
            if (Input.GetKey(KeyCode.W)) dir += fwd;
            if (Input.GetKey(KeyCode.S)) dir -= fwd;
            if (Input.GetKey(KeyCode.D)) dir += right;
            if (Input.GetKey(KeyCode.A)) dir -= right;
            dir.y = 0f;
            if (dir != Vector3.zero) dir = dir.normalized * (Input.GetKey(KeyCode.LeftShift) ? _sprintSpeed : _walkSpeed);
        }
        float vy = v.y;
        if (Grounded || pos.y <= water) vy = !_player.BlockInputs && Input.GetKey(KeyCode.Space) ? 5f : 0f;
        else if (_rig.useGravity) vy -= 9.81f * dt;
        _rig.linearVelocity = new Vector3(dir.x, vy, dir.z);
    }
}

/// <summary>A dead player's body, where they fell. Server.ResurrectPlayer takes it back.</summary>
public class DeadPlayer : NetworkBehaviour
{
    public Player Player;
}

/// <summary>Each player's voice: frames their client sends, relayed by the server to everyone else.</summary>
public class PlayerVoice : NetworkBehaviour
{
    /// <summary>Frames relayed, lobby-wide and by this player.</summary>
    public static int Relayed;
    public int Frames;

    [ServerRpc]
    public void ServerRelayFrame(byte[] frame) => RpcReader___ServerRelayFrame___43(Net.Pack(frame), Channel.Unreliable, Net.Me);
    [MethodImpl(NoInlining)]
    private void RpcReader___ServerRelayFrame___43(PooledReader r, Channel channel, NetworkConnection conn)
        => RpcLogic___ServerRelayFrame___43(r.Read<byte[]>());
    [MethodImpl(NoInlining)]
    private void RpcLogic___ServerRelayFrame___43(byte[] frame)
    {
        Frames++;
        Relayed++;
    }
}

/// <summary>One connection's client object. Player.InitializePlayer needs it to exist.</summary>
public class Client : NetworkBehaviour
{
    public static readonly Dictionary<NetworkConnection, Client> Clients = new Dictionary<NetworkConnection, Client>();
    public NetworkConnection Connection;
    public Player Player;

    /// <summary>The connection's Client object arrives (spawned, owned by it, listed in Clients).</summary>
    public static Client Create(NetworkConnection conn)
    {
        var go = new GameObject("Client " + conn.ClientId);
        var c = go.AddComponent<Client>();
        c.Connection = conn;
        Server.Instance.Spawn(go, conn);
        Clients[conn] = c;
        return c;
    }

    public override void OnStopNetwork()
    {
        base.OnStopNetwork();
        if (Connection != null && Clients.TryGetValue(Connection, out var c) && c == this) Clients.Remove(Connection);
    }
}
