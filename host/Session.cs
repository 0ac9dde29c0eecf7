// The start: plays the host's part for Fish Warden - builds the game stand-in's world, loads the plug-in as
// BepInEx's chain-loader does, runs frames and carries out one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fishwarden.Host
{
    /// <summary>
    /// Drives a scripted game session from text commands. Boot builds one world per process, with
    /// its menus and the host's player on connection 0, then loads the plug-in from Fishwarden.dll
    /// beside the program and runs one frame. Run splits each line and dispatches it through Do to
    /// a handler. Handlers that change the world mostly deliver a packet or RPC with Net.Deliver
    /// from a named client's connection, then call Frame. Frame admits late clients whose time has
    /// come, steps EngineLoop and copies new log lines into Lines. Show adds answers to the same
    /// list, so log, chat and answer lines stay in the order they happened.
    /// </summary>
    public sealed class Session
    {
        /// <summary>
        /// The Steam ID carried by the host player's SpawnPlayer packet at boot; ShowState and
        /// Parse look players up by name, not by this value.
        /// </summary>
        public const ulong HostSteamId = 76561190000000001UL;
        /// <summary>
        /// Set once by Boot; a second Boot in the same process throws before changing anything.
        /// </summary>
        public static Session Current { get; private set; }

        /// <summary>Every line shown since the start: log lines, chat lines and command answers.</summary>
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// The host always has client id 0; joiners take ids from _nextClientId, which starts at 1.
        /// </summary>
        public readonly NetworkConnection HostConnection = new NetworkConnection(0);
        public BaseUnityPlugin Plugin { get; private set; }

        /// <summary>
        /// Keyed case-insensitively, so "bob" and "Bob" are one joiner; joining again under a name
        /// replaces its connection here but does not close the old one.
        /// </summary>
        readonly Dictionary<string, NetworkConnection> _conns = new Dictionary<string, NetworkConnection>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Connections whose World.AddClient is put off until Time.realtimeSinceStartup reaches at;
        /// Frame adds them and drops them from this list.
        /// </summary>
        readonly List<(float at, NetworkConnection conn)> _lateClients = new List<(float, NetworkConnection)>();
        /// <summary>
        /// _logsSeen counts the entries of ManualLogSource.Lines already copied into Lines, so each
        /// log line is copied exactly once.
        /// </summary>
        int _nextClientId = 1, _logsSeen;
        /// <summary>
        /// While true, Move places players directly and Island receives the change as a teleport,
        /// rather than going through the server's handlers.
        /// </summary>
        bool _guest;

        /// <summary>Builds the world under game root <paramref name="root"/>, loads the plug-in and runs its first frame.</summary>
        public static Session Boot(string root)
        {
            if (Current != null) throw new InvalidOperationException("one session per process: Harmony patches once");
            var s = Current = new Session();
            // GameRootPath must be set before the plug-in loads, because Paths.ConfigPath and the
            // log file are derived from it.
            Paths.GameRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(Paths.ConfigPath);
            UiHost.Install();
            // Both handlers are attached before the world is built, so chat and kicks during boot
            // already reach Lines.
            ChatManager.Shown += (text, local) => s.Show((local ? "[chat/local] " : "[chat] ") + text);
            NetworkConnection.Kicked += (conn, why) => s.Show("[net] connection " + conn.ClientId + " kicked: " + why);

            var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            // The network manager's client connection is the host's own, and the process acts as
            // server until the "guest" command.
            nm.ClientManager.Connection = s.HostConnection;
            InstanceFinder.IsServer = true;
            World.Build();
            SteamLobby.Enter(109775240000000001UL);
            s.BuildMenus();
            World.AddClient(s.HostConnection);
            // The host's player is spawned through the same SpawnPlayer path as joiners, at the
            // first spawn point.
            Net.Deliver(Server.Instance, "SpawnPlayer", s.HostConnection, World.SpawnPacket(HostSteamId, "Host", IslandManager.Spawns[0]));
            s._conns["Host"] = s.HostConnection;

            // Only the first plug-in class found is kept; if there is none, Plugin is null and the
            // "config" command fails with a NullReferenceException that Run reports.
            string dll = Path.Combine(AppContext.BaseDirectory, "Fishwarden.dll");
            s.Plugin = Chainloader.LoadPlugins(Assembly.LoadFrom(dll)).FirstOrDefault();
            s.Frame();
            return s;
        }

        // The game's screen canvas with its main menu (CanvasManager's buttons, on a panel hidden in play),
        // its pause menu and its font, and the scene's EventSystem.
        void BuildMenus()
        {
            // One font asset is shared by every label and is also handed to LocalizationManager at
            // the end.
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "GameFont SDF";
            font.sourceFontFile = new Font { name = "GameFont" };
            var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            var scaler = canvas.gameObject.AddComponent<CanvasScaler>();
            // The canvas scales from a 1920x1080 reference, weighing width and height equally
            // (0.5).
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvas.gameObject.AddComponent<GraphicRaycaster>();
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();

            var menu = new GameObject("Main Menu", typeof(RectTransform));
            menu.transform.SetParent(canvas.transform, false);
            var buttons = new List<GameObject>();
            foreach (var label in new[] { "PLAY", "SETTINGS", "QUIT" })
            {
                var b = new GameObject(label + " Button", typeof(RectTransform));
                b.transform.SetParent(menu.transform, false);
                ((RectTransform)b.transform).sizeDelta = new Vector2(300f, 60f);
                b.AddComponent<Image>();
                b.AddComponent<UnityEngine.UI.Button>();
                var t = new GameObject("Text", typeof(RectTransform));
                t.transform.SetParent(b.transform, false);
                var rt = (RectTransform)t.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;
                var tmp = t.AddComponent<TextMeshProUGUI>();
                tmp.text = label; tmp.font = font; tmp.fontSize = 32f; tmp.fontStyle = FontStyles.Bold;
                buttons.Add(b);
            }
            // The main menu is hidden, as during play, before CanvasManager receives its PLAY,
            // SETTINGS and QUIT buttons in that order.
            menu.SetActive(false);
            UnityEngine.Object.FindAnyObjectByType<CanvasManager>().SetMenu(buttons);

            var pause = new GameObject("Pause Holder", typeof(RectTransform));
            pause.transform.SetParent(canvas.transform, false);
            var main = new GameObject("Main Screen", typeof(RectTransform));
            main.transform.SetParent(pause.transform, false);
            // The title is drawn at 40 and the three entries at 18, all in the same pale colour.
            foreach (var (text, size) in new[] { ("PAUSED", 40f), ("RESUME", 18f), ("OPTIONS", 18f), ("MAIN MENU", 18f) })
            {
                var t = new GameObject(text, typeof(RectTransform));
                t.transform.SetParent(main.transform, false);
                var tmp = t.AddComponent<TextMeshProUGUI>();
                tmp.text = text; tmp.font = font; tmp.fontSize = size; tmp.fontStyle = FontStyles.Bold;
                tmp.color = new Color(0.96f, 0.92f, 0.84f, 1f);
            }
            // The options screen (shown from the pause menu) and its volume slider: track, fill and handle.
            var options = new GameObject("Options Screen", typeof(RectTransform));
            options.transform.SetParent(pause.transform, false);
            options.SetActive(false);
            var volume = new GameObject("Volume Slider", typeof(RectTransform));
            volume.transform.SetParent(options.transform, false);
            ((RectTransform)volume.transform).sizeDelta = new Vector2(400f, 20f);
            volume.AddComponent<Image>();
            var slider = volume.AddComponent<Slider>();
            // Part makes a child RectTransform stretched to its parent's full rect: anchors 0 to 1
            // and a zero size delta.
            RectTransform Part(string name, Transform parent)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;
                return rt;
            }
            // Fill and handle each sit inside their own area object, in the nesting a Slider
            // expects.
            slider.fillRect = Part("Fill", Part("Fill Area", volume.transform));
            slider.fillRect.gameObject.AddComponent<Image>();
            slider.handleRect = Part("Handle", Part("Handle Slide Area", volume.transform));
            slider.targetGraphic = slider.handleRect.gameObject.AddComponent<Image>();
            // The volume slider starts at 0.8.
            slider.value = 0.8f;
            // The pause holder starts hidden; PauseManager gets the holder and its main screen.
            pause.SetActive(false);
            UnityEngine.Object.FindAnyObjectByType<PauseManager>().Setup(pause, main);
            UnityEngine.Object.FindAnyObjectByType<LocalizationManager>().SetFont(font);
        }

        /// <summary>Carries out one command line and returns the lines it produced.</summary>
        public List<string> Run(string line)
        {
            // Marks where this command's output begins, so the returned list holds only lines it
            // added.
            int start = Lines.Count;
            var words = Split(line);
            // Blank lines and lines whose first word starts with "#" do nothing and return an
            // empty list.
            if (words.Count == 0 || words[0].StartsWith("#")) return new List<string>();
            // Only the command word is lowercased; arguments keep their case, and the raw line is
            // passed for "say".
            try { Do(words[0].ToLowerInvariant(), words.Skip(1).ToList(), line); }
            catch (Exception e) { Show("[host] " + words[0] + ": " + (e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e).Message); }
            // Picks up log lines written after the handler's last Show, such as those from a
            // command that throws.
            Collect();
            return Lines.Skip(start).ToList();
        }

        void Do(string cmd, List<string> a, string line)
        {
            // Arguments are read by position, so a missing one throws ArgumentOutOfRangeException
            // and Run shows its message.
            switch (cmd)
            {
                case "join": Join(a[0], ulong.Parse(a[1]), a.Skip(2).ToList()); break;
                // Skins default to "0,0,0" and the claimed name to the joiner's own name.
                case "spawn": Spawn(a[0], a.Count > 1 ? a[1] : "0,0,0", a.Count > 2 ? a[2] : a[0]); break;
                // Only the exact word "broken" destroys the player object; anything else kicks the
                // connection normally.
                case "leave": Leave(a[0], a.Count > 1 && a[1] == "broken"); break;
                case "send": Send(a[0], a[1], a.Skip(2).ToList()); break;
                case "move": Move(a[0], Vec(a[1])); break;
                // Sends everything after the first "say" in the raw line, so spacing and quote
                // marks reach the chat unchanged: say "hi  all" sends "hi  all" with its quotes.
                case "say": ChatManager.Send(line.Substring(line.IndexOf("say", StringComparison.OrdinalIgnoreCase) + 3).Trim()); Frame(); break;
                // "key shift+w" presses LeftShift and W together, then runs one frame.
                case "key": EngineLoop.Press(a[0].Split('+').Select(Key).ToArray()); Frame(); break;
                case "hold": EngineLoop.Hold(Key(a[0])); break;
                case "release": EngineLoop.Release(Key(a[0])); break;
                case "click":
                    // A last word "#N" picks the Nth match, but only with at least one word before
                    // it and N above 0: "click RESUME #2" clicks label RESUME, nth 2, while "click
                    // RESUME #0" clicks the label "RESUME #0".
                    int nth = a.Count > 1 && a[a.Count - 1].StartsWith("#") && int.TryParse(a[a.Count - 1].Substring(1), out var n) ? n : 0;
                    Click(string.Join(" ", nth > 0 ? a.Take(a.Count - 1) : a), nth); break;
                // The last word is the value and the rest the label: "slide Volume Slider 0.5".
                case "slide": Slide(string.Join(" ", a.Take(a.Count - 1)), float.Parse(a[a.Count - 1], CultureInfo.InvariantCulture)); break;
                case "wait": Wait(float.Parse(a[0], CultureInfo.InvariantCulture)); break;
                case "wall": World.Wall("Wall", Vec(a[0]), Vec(a[1])); Show("[host] wall at " + a[0] + " size " + a[1]); break;
                case "screen": Frame(); foreach (var s in EngineLoop.Screen()) Show("[screen] " + s); break;
                // Flipping InstanceFinder.IsServer with one frame between lets the plug-in see the
                // change before the next command.
                case "guest": _guest = true; InstanceFinder.IsServer = false; Frame(); Show("[host] now a guest in a lobby hosted elsewhere"); break;
                case "host": _guest = false; InstanceFinder.IsServer = true; Frame(); Show("[host] hosting again"); break;
                case "island": Island(byte.Parse(a[0])); Show("[host] the lobby travels to island " + a[0]); break;
                case "config": SetConfig(a[0], string.Join(" ", a.Skip(1))); break;
                case "show": ShowState(a.Count > 0 ? a[0] : null); break;
                case "oneshot": ServerSettings.OneShotEnabled = a[0] == "on"; Frame(); Show("[host] one-shot " + (ServerSettings.OneShotEnabled ? "on" : "off")); break;
                // The item is found through ItemNamed, so "#ID", "NAME.held" and live item names
                // all work.
                case "stand": { var item = ItemNamed(a[0]); new GameObject("Stand " + item.name).AddComponent<ItemPurchasable>().Stock(item); Frame(); Show("[host] a shop stand now sells " + item.name); break; }
                case "destroy": DestroyPart(a[0]); break;
                case "boss": World.Boss(a[0], Vec(a[1]), int.Parse(a[2])); Frame(); Show($"[host] the boss {a[0]} is up at {a[1]}"); break;
                case "chat": ChatManager.IsTyping = a[0] == "open"; Frame(); Show("[host] chat box " + (ChatManager.IsTyping ? "open - typing" : "closed")); break;
                default: Show("[host] unknown command: " + cmd); break;
            }
        }

        // ---------------------------------------------------------------- players

        void Join(string name, ulong steamId, List<string> opts)
        {
            // Every join takes a fresh id, even for a name used before.
            var conn = new NetworkConnection(_nextClientId++);
            _conns[name] = conn;
            // "late" defers World.AddClient; a number after it gives the delay in seconds, else
            // 0.2: "join Bob 12 late 1.5".
            int late = opts.IndexOf("late");
            if (late < 0) World.AddClient(conn);
            else
            {
                float after = late + 1 < opts.Count && float.TryParse(opts[late + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var sec) ? sec : 0.2f;
                _lateClients.Add((Time.realtimeSinceStartup + after, conn));
            }
            // Side by side on the island's ground (it is 60 m across): a joiner past the edge would stand in the air.
            var at = IslandManager.Spawns[OnlineIslandManager.CurIsland] + new Vector3(2f * (_nextClientId % 14), 0f, 2f * (_nextClientId / 14 % 14));
            // The position comes from the id counter after the increment: the first joiner has
            // counter 2, so x +4, z +0; counter 15 gives 15 % 14 = 1 and 15 / 14 = 1, so x +2, z
            // +2. The packet is sent even for a late client, before its AddClient.
            Net.Deliver(Server.Instance, "SpawnPlayer", conn, World.SpawnPacket(steamId, name, at));
            Frame();
            Show($"[host] {name} joined as connection {conn.ClientId}" + (late >= 0 ? " (Client object late)" : ""));
        }

        // NAME's client sends another SpawnPlayer packet, with hat,outfit,accessory indexes and the name it claims
        // (a NAME not yet joined: a new client whose first SpawnPlayer this is).
        void Spawn(string name, string skins, string claimed)
        {
            var p = PlayerNamed(name);
            // Exactly three byte values are read; fewer throw IndexOutOfRangeException, and a
            // value above 255 throws OverflowException.
            var s = skins.Split(',').Select(byte.Parse).ToArray();
            // An unknown name gets a new connection added at once; since no player has that name,
            // the packet carries Steam ID 0 and the origin.
            if (!_conns.ContainsKey(name)) { _conns[name] = new NetworkConnection(_nextClientId++); World.AddClient(_conns[name]); }
            Net.Deliver(Server.Instance, "SpawnPlayer", Live(name),
                World.SpawnPacket(p != null ? p.SteamID : 0UL, claimed, p != null ? p.transform.position : Vector3.zero, s[0], s[1], s[2]));
            Frame();
        }

        void Leave(string name, bool broken)
        {
            var conn = Conn(name);
            // The broken path destroys the player without kicking, so PlayerManager.Players can
            // keep a destroyed entry, which ShowState prints as "(destroyed)".
            if (broken)
            {
                // No player by that name makes the next line throw NullReferenceException,
                // reported by Run.
                var p = PlayerNamed(name);
                UnityEngine.Object.Destroy(p.gameObject);
                Show($"[host] {name} left, leaving a destroyed entry behind");
            }
            else
            {
                conn.Kick(KickReason.Unset, LoggingType.Common, "left");
            }
            // The name is forgotten either way, so later commands for it fail with "nobody joined
            // as".
            _conns.Remove(name);
            Frame();
        }

        void Move(string name, Vector3 to)
        {
            // Missing players throw here before any packet is sent.
            var p = PlayerNamed(name) ?? throw new ArgumentException("nobody called " + name);
            // A guest sees other players where the remote server says they are.
            if (_guest) p.transform.position = to;
            else Net.Deliver(Server.Instance, "UpdatePlayerPosRot", Live(name), p, to, Quaternion.identity);
            // As host, the move goes as an UpdatePlayerPosRot RPC from the player's own live
            // connection, through the server's normal handling.
            Frame();
        }

        // The lobby travels. A guest hears it from the remote server: the island changes, and a frame later the
        // server's teleport of this machine's player arrives.
        void Island(byte n)
        {
            // As host, the game's own island teleport runs directly.
            if (!_guest) OnlineIslandManager.TpToSpecificIsland(n);
            else
            {
                OnlineIslandManager.CurIsland = n;
                Frame();
                // The teleport is delivered to the local player as coming from HostConnection,
                // with the new island's spawn point.
                Net.Deliver(Player.LocalPlayer, "RPCTeleport", HostConnection, IslandManager.Spawns[n], 0f);
            }
            Frame();
        }

        /// <summary>NAME's client sends RPC; the arguments are parsed by the logic's parameter types.</summary>
        void Send(string name, string rpc, List<string> args)
        {
            // A kicked or unknown sender fails here, before any lookup or delivery.
            var conn = Live(name);
            FishNet.Object.NetworkBehaviour target = Server.Instance;
            // The voice relay is handled by the sender's PlayerVoice and the teleport by the local
            // player; every other RPC goes to Server.Instance.
            if (rpc == "ServerRelayFrame") target = PlayerNamed(name).GetComponent<PlayerVoice>();
            if (rpc == "RPCTeleport") target = Player.LocalPlayer;    // the server sends it to this machine's player
            var logic = Net.Logic(target.GetType(), rpc) ?? throw new ArgumentException("no RPC called " + rpc);
            // Types come from the handler's parameters: an RPCTeleport handler taking a
            // connection, a Vector3 and a float loses its first slot, leaving two values to give.
            var types = logic.GetParameters().Select(p => p.ParameterType).ToList();
            // The reader fills the connection slot itself, except for the TargetRpc, whose packet has none.
            if (rpc != "RPCTeleport") types.RemoveAll(t => t == typeof(NetworkConnection));
            else types.RemoveAt(0);
            // A wrong count lists the expected types: "X takes 2 values: Vector3, Single".
            if (args.Count != types.Count) throw new ArgumentException($"{rpc} takes {types.Count} values: " + string.Join(", ", types.Select(t => t.Name)));
            // Each word is converted by Parse according to its parameter's type, in order.
            var values = types.Select((t, i) => Parse(t, args[i])).ToArray();
            Net.Deliver(target, rpc, conn, values);
            Frame();
        }

        object Parse(Type t, string s)
        {
            // The word "null" gives null for any type.
            if (s == "null") return null;
            if (t == typeof(Vector3)) return Vec(s);
            if (t == typeof(Vector3[])) return s.Split(';').Select(Vec).ToArray();
            // Any word gives the identity rotation.
            if (t == typeof(Quaternion)) return Quaternion.identity;
            // The word is a length, at least 1: "0" and "1" both give one zero byte.
            if (t == typeof(byte[])) return new byte[Math.Max(1, int.Parse(s))];
            if (t == typeof(string)) return s;
            if (t == typeof(Player)) return PlayerNamed(s) ?? throw new ArgumentException("nobody called " + s);
            // Null when no player has that name; otherwise that player's DeadPlayer.
            if (t == typeof(DeadPlayer)) return PlayerNamed(s)?.Dying.DeadPlayer;
            if (t == typeof(Creature)) return Find<Creature>(s);
            // Players are tried before creatures; with neither, Find throws.
            if (t == typeof(Transform)) return ((Component)PlayerNamed(s) ?? Find<Creature>(s)).transform;
            if (t == typeof(Item)) return ItemNamed(s);
            if (t == typeof(WeaponInfo)) return ItemNamed(s).Weapon.Info;
            // Any other component type is read from the named item.
            if (typeof(Component).IsAssignableFrom(t)) return ItemNamed(s).GetComponent(t);
            // A ulong may name a player, giving their Steam ID; otherwise the word is read as a
            // number below.
            if (t == typeof(ulong) && PlayerNamed(s) is Player who) return who.SteamID;
            // Everything else is converted with the invariant culture: "1.5" for a float, "true"
            // for a bool.
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        /// <summary>"NAME.held" is what NAME holds, "NAME.pocket" their first pocketed item, "#ID" the catalogue's item, else a live item by name.</summary>
        Item ItemNamed(string s)
        {
            // A dot after the first character means a player path: any suffix other than ".held"
            // gives the first pocketed item, or null with empty pockets.
            int dot = s.IndexOf('.');
            if (dot > 0)
            {
                var p = PlayerNamed(s.Substring(0, dot)) ?? throw new ArgumentException("nobody called " + s);
                return s.EndsWith(".held") ? p.Holding.HeldItem : p.Inventory.Items.FirstOrDefault();
            }
            // "#12" asks the catalogue for ID 12; the number must fit in a byte.
            if (s.StartsWith("#")) return GameInfo.IDToItem(byte.Parse(s.Substring(1)));
            return Find<Item>(s);
        }

        /// <summary>
        /// Active objects only; "(Clone)" is stripped and case ignored, and the first match in
        /// search order wins. ShowThing relies on the ArgumentException thrown when none matches.
        /// </summary>
        static T Find<T>(string name) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude)
                .FirstOrDefault(c => c.name.Replace("(Clone)", "").Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("no " + typeof(T).Name + " called " + name);

        /// <summary>
        /// Returns null rather than throwing, and skips destroyed entries in the player list.
        /// </summary>
        public static Player PlayerNamed(string name) =>
            PlayerManager.Players.FirstOrDefault(p => p != null && string.Equals(p.SteamName, name, StringComparison.OrdinalIgnoreCase));

        public NetworkConnection Conn(string name) =>
            _conns.TryGetValue(name, out var c) ? c : throw new ArgumentException("nobody joined as " + name);

        // A kicked client's connection is closed: nothing it sends arrives.
        NetworkConnection Live(string name) => Conn(name).IsActive ? Conn(name) : throw new ArgumentException(name + " is not connected");

        // ---------------------------------------------------------------- the host's hands

        void Click(string label, int nth = 0)
        {
            // The note is shown only when neither a UI element nor EngineLoop.LastClickHit reports
            // a hit.
            bool ui = EngineLoop.Click(label, nth);
            Frame();
            Show("[host] click " + label + (nth > 0 ? " #" + nth : "") + (ui || EngineLoop.LastClickHit ? "" : " - nothing on screen has that label"));
        }

        // Drags the drawn slider under the text LABEL to VALUE.
        void Slide(string label, float value)
        {
            EngineLoop.Slide(label, value);
            Frame();
            Show("[host] slide " + label + " to " + value.ToString(CultureInfo.InvariantCulture) + (EngineLoop.LastClickHit ? "" : " - no slider under that label on screen"));
        }

        // The scene loses the game's TYPE component (e.g. CanvasManager, as before the menus load).
        void DestroyPart(string type)
        {
            // The type is looked up by its full name in the assembly that declares Server.
            var t = typeof(Server).Assembly.GetType(type) ?? throw new ArgumentException("the game has no type " + type);
            var part = UnityEngine.Object.FindAnyObjectByType(t) ?? throw new ArgumentException("no " + type + " in the scene");
            // Destroy is followed by a frame so the plug-in runs once without the component.
            UnityEngine.Object.Destroy(part);
            Frame();
            Show("[host] the scene has no " + type + " now");
        }

        /// <summary>The settings file as the host edits it: a value for Section/Key, saved at once.</summary>
        void SetConfig(string path, string value)
        {
            var cfg = Plugin.Config;
            // The path "Section/Key" must match exactly, case included.
            var entry = cfg.Where(kv => kv.Key.Section + "/" + kv.Key.Key == path).Select(kv => kv.Value).FirstOrDefault()
                ?? throw new ArgumentException("no setting " + path);
            var type = entry.BoxedValue.GetType();
            // Enums parse ignoring case; other types go through Convert.ChangeType. Setting
            // BoxedValue goes through the entry's Value setter, so an unchanged value raises no
            // event.
            entry.BoxedValue = type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            Show($"[host] {path} = {entry.BoxedValue}");
        }

        void ShowState(string name)
        {
            // No name prints the world summary and lobby caps; a name prints that player or thing.
            if (name == null)
            {
                Show($"[world] money {MoneyManager.Money}, island {OnlineIslandManager.CurIsland}, players {string.Join(", ", PlayerManager.Players.Select(p => p == null ? "(destroyed)" : p.SteamName))}, " +
                     $"projectiles {Server.Instance.Projectiles} (hits {Server.Instance.ProjectileHits})");
                var nm = UnityEngine.Object.FindAnyObjectByType<NetworkManager>();
                // The boat's height prints as NaN when there is no boat.
                Show($"[world] boat at y {(Boat.Current != null ? Boat.Current.transform.position.y : float.NaN):0.##}; lobby caps: game {SteamLobby.MaxPlayers}, " +
                     $"FishNet {nm.ServerManager.GetMaximumClients()}, Steam {Steamworks.SteamMatchmaking.GetLobbyMemberLimit(SteamLobby.CurrentLobbyID)}");
                return;
            }
            var p = PlayerNamed(name);
            // Names that are not players fall back to items and creatures.
            if (p == null) { ShowThing(name); return; }
            var at = p.transform.position;
            var held = p.Holding.HeldItem;
            Show($"[world] {p.SteamName}: health {p.Vitals.Health}{(p.Dying.IsDead ? " (dead)" : "")}, at ({at.x:0.#},{at.y:0.#},{at.z:0.#}), " +
                 $"holding {(held == null ? "nothing" : held.name.Replace("(Clone)", "") + " x" + held.Multiplier.ToString("0.##", CultureInfo.InvariantCulture))}, " +
                 $"pockets {p.Inventory.Items.Count}, connected {(_conns.TryGetValue(name, out var c) ? c.IsActive : false)}");
            // Printed only for a player whose Initialized flag is false.
            if (!p.Initialized) Show("[world] " + p.SteamName + " is not initialized (black screen)");
            var voice = p.GetComponent<PlayerVoice>();
            // The voice line appears only once that player has relayed at least one frame.
            if (voice != null && voice.Frames > 0) Show($"[world] {p.SteamName}: voice frames relayed {voice.Frames} (lobby-wide {PlayerVoice.Relayed})");
        }

        // A creature or a live item by name: where it is, its health or who holds it.
        void ShowThing(string name)
        {
            Component thing = null;
            // Items are searched before creatures, so a name used by both shows the item.
            try { thing = Find<Item>(name); } catch (ArgumentException) { try { thing = Find<Creature>(name); } catch (ArgumentException) { } }
            if (thing == null) { Show("[world] " + name + " is not in the lobby"); return; }
            var at = thing.transform.position;
            Show($"[world] {name}: at ({at.x:0.#},{at.y:0.#},{at.z:0.#}), " + (thing is Item it
                ? $"held by {(it.Holder != null ? it.Holder.SteamName : "nobody")}"
                : $"health {((Creature)thing).Health}{(((Creature)thing).IsDead ? " (dead)" : "")}{(thing == BossManager.Boss ? " (the boss)" : "")}"));
        }

        // ---------------------------------------------------------------- frames

        public void Wait(float seconds)
        {
            // Frames run back to back until real time passes end; zero or negative seconds run
            // none.
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end) Frame();
        }

        public void Frame()
        {
            // Walking backwards keeps RemoveAt from skipping an entry; due clients are added
            // before the engine frame, so they exist during it.
            for (int i = _lateClients.Count - 1; i >= 0; i--)
                if (Time.realtimeSinceStartup >= _lateClients[i].at)
                {
                    World.AddClient(_lateClients[i].conn);
                    _lateClients.RemoveAt(i);
                }
            EngineLoop.Frame();
            Collect();
        }

        // Log lines are printed by BepInEx's logger; they are gathered here too, in order.
        void Collect()
        {
            // Locks the same list that ManualLogSource.Log locks while appending.
            lock (ManualLogSource.Lines)
                for (; _logsSeen < ManualLogSource.Lines.Count; _logsSeen++) Lines.Add(ManualLogSource.Lines[_logsSeen]);
        }

        void Show(string line)
        {
            // Collecting first keeps log lines written before this answer ahead of it.
            Collect();
            Lines.Add(line);
            // Only answers are printed here; log lines were already printed by their logger.
            Console.WriteLine(line);
        }

        // ---------------------------------------------------------------- parsing

        static Vector3 Vec(string s)
        {
            // Needs at least three comma-separated numbers, invariant culture; extras are ignored:
            // "1,2.5,-3".
            var f = s.Split(',').Select(x => float.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(f[0], f[1], f[2]);
        }

        static KeyCode Key(string k)
        {
            // Four aliases, then any KeyCode name ignoring case: "w" gives W, "space" gives Space.
            switch (k.ToLowerInvariant())
            {
                case ".": return KeyCode.Period;
                case ",": return KeyCode.Comma;
                case "shift": return KeyCode.LeftShift;
                case "ctrl": return KeyCode.LeftControl;
                default: return (KeyCode)Enum.Parse(typeof(KeyCode), k, true);
            }
        }

        /// <summary>Words split on spaces; "quoted text" stays one word.</summary>
        static List<string> Split(string line)
        {
            // A quote toggles quoting and is dropped; only spaces split, and runs of spaces give
            // no empty words.
            var words = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in line.Trim())
            {
                // Setting any here means "" gives an empty word: say "" x yields say, an empty
                // word, and x.
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                if (ch == ' ' && !quoted) { if (any) words.Add(cur.ToString()); cur.Clear(); any = false; continue; }
                cur.Append(ch); any = true;
            }
            if (any) words.Add(cur.ToString());
            return words;
        }
    }
}
