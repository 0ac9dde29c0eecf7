// Stand-in for the game's managers and settings (players, items, money, islands, chat, menus, skins, lobby), written for Fish Warden's host program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object.Synchronizing;
using Steamworks;
using TMPro;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

public static class PlayerManager
{
    public static readonly List<Player> Players = new List<Player>();
    public static readonly List<Player> AlivePlayers = new List<Player>();
    /// <summary>Everyone but the LocalPlayer.</summary>
    public static readonly List<Player> OtherPlayers = new List<Player>();

    internal static void Add(Player p)
    {
        var me = InstanceFinder.ClientManager != null ? InstanceFinder.ClientManager.Connection : null;
        if (me != null && p.Owner == me && Player.LocalPlayer == null) Player.LocalPlayer = p;
        Players.Add(p);
        if (!p.Dying.IsDead) AlivePlayers.Add(p);
        if (p != Player.LocalPlayer) OtherPlayers.Add(p);
    }

    internal static void Remove(Player p)
    {
        Players.Remove(p); AlivePlayers.Remove(p); OtherPlayers.Remove(p);
        if (ReferenceEquals(Player.LocalPlayer, p)) Player.LocalPlayer = null;
    }
}

/// <summary>The item catalogue (prefabs by ID), colours and prices.</summary>
public static class GameInfo
{
    public const int Version = 1;
    /// <summary>Item prefabs (inactive GameObjects); World.Build fills it.</summary>
    public static readonly List<Item> Items = new List<Item>();
    public static float HeadShotDamageMulti = 2f;
    public static Color RedColor = new Color(0.85f, 0.2f, 0.2f, 1f);
    public static Color GreenColor = new Color(0.3f, 0.8f, 0.35f, 1f);
    public static Color OrangeColor = new Color(0.95f, 0.55f, 0.15f, 1f);
    public static Color RareColor = new Color(0.55f, 0.35f, 0.95f, 1f);
    public static int BaitPrice = 5, AttachmentPrice = 100, UpgradePrice = 150, BetPrice = 10;

    public static Item IDToItem(byte id) => Items.FirstOrDefault(i => i != null && i.ID == id);

    /// <summary>A prefab by name, compared lower-case without spaces ("tuna", "goldbar").</summary>
    public static Item GetSpawnable(string name) => Items.FirstOrDefault(i => i != null && Key(i.name) == Key(name));

    static string Key(string s) => (s ?? "").Replace(" ", "").ToLowerInvariant();
}

public static class ServerSettings
{
    /// <summary>Any hit from another player kills.</summary>
    public static bool OneShotEnabled;
    /// <summary>Off: players cannot hurt each other.</summary>
    public static bool UseFriendlyFire { get; private set; } = true;
}

/// <summary>This machine's chat box: lines from the server and local lines.</summary>
public static class ChatManager
{
    /// <summary>True while the chat box is open for typing.</summary>
    public static bool IsTyping;
    /// <summary>Every line shown, oldest first.</summary>
    public static readonly List<string> Lines = new List<string>();
    /// <summary>Raised for each line shown: (text, local). Local lines were never sent to anyone.</summary>
    public static event Action<string, bool> Shown;

    /// <summary>A line on this machine only.</summary>
    public static void ChatMessage(string text) => Show(text, true);

    /// <summary>This machine's player sends what was typed: "/..." goes to the game's command parser, the rest to the server.</summary>
    public static void Send(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (text.StartsWith("/"))
        {
            if (!DazedCommands.IsServerCommand(text)) ChatMessage("Unknown command: " + text.Split(' ')[0]);
            return;
        }
        var me = Player.LocalPlayer;
        if (me != null && Server.Instance != null) Server.Instance.SendChatMessage(me.SteamID, text);
    }

    /// <summary>A line the server sent to everyone: every player's chat and this machine's.</summary>
    internal static void Receive(string line)
    {
        foreach (var p in PlayerManager.Players) if (p != null) p.Chat.Add(line);
        Show(line, false);
    }

    static void Show(string text, bool local)
    {
        Lines.Add(text);
        Shown?.Invoke(text, local);
    }
}

/// <summary>The game's own chat commands.</summary>
public static class DazedCommands
{
    /// <summary>Runs a command it knows and returns true; false for names it does not know.</summary>
    [MethodImpl(NoInlining)]
    public static bool IsServerCommand(string fullCommand)
    {
        string name = (fullCommand ?? "").TrimStart('/').Split(' ')[0].ToLowerInvariant();
        switch (name)
        {
            case "help": ChatManager.ChatMessage("Commands: /help, /money"); return true;
            case "money": ChatManager.ChatMessage("Money: " + MoneyManager.Money); return true;
            default: return false;
        }
    }
}

/// <summary>Escape pauses; the pause menu is shown while paused.</summary>
public class PauseManager : MonoBehaviour
{
    public static bool IsPaused;
    [SerializeField] private GameObject _pauseHolder;
    [SerializeField] private GameObject _mainScreen;

    public void Setup(GameObject pauseHolder, GameObject mainScreen)
    {
        _pauseHolder = pauseHolder; _mainScreen = mainScreen;
        if (_pauseHolder != null) _pauseHolder.SetActive(IsPaused);
    }

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || ChatManager.IsTyping) return;
        IsPaused = !IsPaused;
        if (_pauseHolder != null) _pauseHolder.SetActive(IsPaused);
    }
}

/// <summary>The lobby's shared money.</summary>
public class MoneyManager : MonoBehaviour
{
    public static MoneyManager Instance;
    public SyncVar<int> _money = new SyncVar<int>();
    public static int Money => Instance != null ? Instance._money.Value : 0;

    void Awake() { Instance = this; }

    /// <summary>Pays when the lobby can afford it.</summary>
    internal static bool Spend(int amount)
    {
        if (Instance == null || Money < amount) return false;
        Instance._money.Value = Money - amount;
        return true;
    }
}

/// <summary>Island spawn points; World.Build adds them.</summary>
public static class IslandManager
{
    public static readonly List<Vector3> Spawns = new List<Vector3>();
    public static int TotalIslands => Spawns.Count;
}

public static class OnlineIslandManager
{
    public static byte CurIsland;
    public static byte MaxIslandUnlocked;

    /// <summary>The lobby travels: every player is teleported to that island's spawn, side by side.</summary>
    public static void TpToSpecificIsland(byte island)
    {
        CurIsland = island;
        // The island loads first; everyone is moved onto it a frame later.
        Server.Instance.StartCoroutine(MoveLobby(IslandManager.Spawns[island]));
    }

    static IEnumerator MoveLobby(Vector3 at)
    {
        yield return null;
        int i = 0;
        foreach (var p in PlayerManager.Players.ToArray())
            if (p != null) Server.Instance.TeleportPlayer(p, at + new Vector3(1.5f * i++, 0f, 0f), 0f);
    }
}

public static class WaterManager
{
    public static float WaterHeight = 0f;
}

public class BossManager : MonoBehaviour
{
    /// <summary>The boss creature up now, if any.</summary>
    public static Creature Boss;

    /// <summary>Ends the boss fight: the boss is despawned.</summary>
    [MethodImpl(NoInlining)]
    public void KillBoss()
    {
        if (Boss == null) return;
        Boss.IsDead = true;
        Boss.Despawn(Boss.gameObject);
        Boss = null;
    }
}

/// <summary>Every hat, outfit and accessory; a spawn picks from them by index.</summary>
public static class SkinManager
{
    private static List<string> _allHats = new List<string> { "None", "Bucket Hat", "Cap", "Beanie", "Sou'wester", "Crown" };
    private static List<string> _allOutfits = new List<string> { "Default", "Overalls", "Raincoat", "Wetsuit" };
    private static List<string> _allAccessories = new List<string> { "None", "Glasses", "Scarf", "Pipe" };

    internal static string Hat(byte i) => _allHats[i];
    internal static string Outfit(byte i) => _allOutfits[i];
    internal static string Accessory(byte i) => _allAccessories[i];
}

/// <summary>Holds the main menu's buttons (the host program builds them).</summary>
public class CanvasManager : MonoBehaviour
{
    [SerializeField] private List<GameObject> _allMainMenuButtons = new List<GameObject>();
    public void SetMenu(IEnumerable<GameObject> buttons) => _allMainMenuButtons = buttons.ToList();
}

/// <summary>Holds the game's text font (the host program makes it).</summary>
public class LocalizationManager : MonoBehaviour
{
    [SerializeField] private TMP_FontAsset _defaultFontAsset;
    public void SetFont(TMP_FontAsset font) => _defaultFontAsset = font;
}

/// <summary>The Steam lobby this game hosts or sits in.</summary>
public static class SteamLobby
{
    public static int MaxPlayers = 4;
    public static CSteamID CurrentLobbyID { get; private set; }
    public static void Enter(ulong lobbyId) => CurrentLobbyID = new CSteamID(lobbyId);
}
