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
    public sealed class Session
    {
        public const ulong HostSteamId = 76561190000000001UL;
        public static Session Current { get; private set; }

        /// <summary>Every line shown since the start: log lines, chat lines and command answers.</summary>
        public readonly List<string> Lines = new List<string>();
        public readonly NetworkConnection HostConnection = new NetworkConnection(0);
        public BaseUnityPlugin Plugin { get; private set; }

        readonly Dictionary<string, NetworkConnection> _conns = new Dictionary<string, NetworkConnection>(StringComparer.OrdinalIgnoreCase);
        readonly List<(float at, NetworkConnection conn)> _lateClients = new List<(float, NetworkConnection)>();
        int _nextClientId = 1, _logsSeen;
        bool _guest;

        /// <summary>Builds the world under game root <paramref name="root"/>, loads the plug-in and runs its first frame.</summary>
        public static Session Boot(string root)
        {
            if (Current != null) throw new InvalidOperationException("one session per process: Harmony patches once");
            var s = Current = new Session();
            Paths.GameRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(Paths.ConfigPath);
            UiHost.Install();
            ChatManager.Shown += (text, local) => s.Show((local ? "[chat/local] " : "[chat] ") + text);
            NetworkConnection.Kicked += (conn, why) => s.Show("[net] connection " + conn.ClientId + " kicked: " + why);

            var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            nm.ClientManager.Connection = s.HostConnection;
            InstanceFinder.IsServer = true;
            World.Build();
            SteamLobby.Enter(109775240000000001UL);
            s.BuildMenus();
            World.AddClient(s.HostConnection);
            Net.Deliver(Server.Instance, "SpawnPlayer", s.HostConnection, World.SpawnPacket(HostSteamId, "Host", IslandManager.Spawns[0]));
            s._conns["Host"] = s.HostConnection;

            string dll = Path.Combine(AppContext.BaseDirectory, "Fishwarden.dll");
            s.Plugin = Chainloader.LoadPlugins(Assembly.LoadFrom(dll)).FirstOrDefault();
            s.Frame();
            return s;
        }

        // The game's main menu (CanvasManager's buttons), its pause menu and its font.
        void BuildMenus()
        {
            new GameObject("HUD Canvas", typeof(RectTransform)).AddComponent<Canvas>();   // the in-play screen
            var canvas = new GameObject("Main Menu Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            var buttons = new List<GameObject>();
            foreach (var label in new[] { "PLAY", "SETTINGS", "QUIT" })
            {
                var b = new GameObject(label + " Button", typeof(RectTransform));
                b.transform.SetParent(canvas.transform, false);
                ((RectTransform)b.transform).sizeDelta = new Vector2(300f, 60f);
                b.AddComponent<Image>();
                b.AddComponent<UnityEngine.UI.Button>();
                var t = new GameObject("Text", typeof(RectTransform));
                t.transform.SetParent(b.transform, false);
                var rt = (RectTransform)t.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;
                t.AddComponent<TextMeshProUGUI>().text = label;
                buttons.Add(b);
            }
            canvas.gameObject.SetActive(false);
            UnityEngine.Object.FindAnyObjectByType<CanvasManager>().SetMenu(buttons);

            var pause = new GameObject("Pause Holder", typeof(RectTransform));
            var main = new GameObject("Main Screen", typeof(RectTransform));
            main.transform.SetParent(pause.transform, false);
            new GameObject("Title", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().text = "PAUSED";
            pause.SetActive(false);
            UnityEngine.Object.FindAnyObjectByType<PauseManager>().Setup(pause, main);
            UnityEngine.Object.FindAnyObjectByType<LocalizationManager>().SetFont(ScriptableObject.CreateInstance<TMP_FontAsset>());
        }

        /// <summary>Carries out one command line and returns the lines it produced.</summary>
        public List<string> Run(string line)
        {
            int start = Lines.Count;
            var words = Split(line);
            if (words.Count == 0 || words[0].StartsWith("#")) return new List<string>();
            try { Do(words[0].ToLowerInvariant(), words.Skip(1).ToList(), line); }
            catch (Exception e) { Show("[host] " + words[0] + ": " + (e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e).Message); }
            Collect();
            return Lines.Skip(start).ToList();
        }

        void Do(string cmd, List<string> a, string line)
        {
            switch (cmd)
            {
                case "join": Join(a[0], ulong.Parse(a[1]), a.Skip(2).ToList()); break;
                case "spawn": Spawn(a[0], a.Count > 1 ? a[1] : "0,0,0"); break;
                case "leave": Leave(a[0], a.Count > 1 && a[1] == "broken"); break;
                case "send": Send(a[0], a[1], a.Skip(2).ToList()); break;
                case "move": Move(a[0], Vec(a[1])); break;
                case "say": ChatManager.Send(line.Substring(line.IndexOf("say", StringComparison.OrdinalIgnoreCase) + 3).Trim()); Frame(); break;
                case "key": EngineLoop.Press(a[0].Split('+').Select(Key).ToArray()); Frame(); break;
                case "hold": EngineLoop.Hold(Key(a[0])); break;
                case "release": EngineLoop.Release(Key(a[0])); break;
                case "click": Click(string.Join(" ", a)); break;
                case "wait": Wait(float.Parse(a[0], CultureInfo.InvariantCulture)); break;
                case "wall": World.Wall("Wall", Vec(a[0]), Vec(a[1])); Show("[host] wall at " + a[0] + " size " + a[1]); break;
                case "screen": Frame(); foreach (var s in EngineLoop.Screen()) Show("[screen] " + s); break;
                case "guest": _guest = true; InstanceFinder.IsServer = false; Frame(); Show("[host] now a guest in a lobby hosted elsewhere"); break;
                case "host": _guest = false; InstanceFinder.IsServer = true; Frame(); Show("[host] hosting again"); break;
                case "island": OnlineIslandManager.TpToSpecificIsland(byte.Parse(a[0])); Frame(); Show("[host] the lobby travels to island " + a[0]); break;
                case "config": SetConfig(a[0], string.Join(" ", a.Skip(1))); break;
                case "show": ShowState(a.Count > 0 ? a[0] : null); break;
                default: Show("[host] unknown command: " + cmd); break;
            }
        }

        // ---------------------------------------------------------------- players

        void Join(string name, ulong steamId, List<string> opts)
        {
            var conn = new NetworkConnection(_nextClientId++);
            _conns[name] = conn;
            int late = opts.IndexOf("late");
            if (late < 0) World.AddClient(conn);
            else
            {
                float after = late + 1 < opts.Count && float.TryParse(opts[late + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var sec) ? sec : 0.2f;
                _lateClients.Add((Time.realtimeSinceStartup + after, conn));
            }
            // Side by side on the island's 60 m slab, however many have joined (a row of 12, then the next row).
            var at = IslandManager.Spawns[OnlineIslandManager.CurIsland] + new Vector3(2f * (_nextClientId % 12), 0f, 2f * (_nextClientId / 12 % 12));
            Net.Deliver(Server.Instance, "SpawnPlayer", conn, World.SpawnPacket(steamId, name, at));
            Frame();
            Show($"[host] {name} joined as connection {conn.ClientId}" + (late >= 0 ? " (Client object late)" : ""));
        }

        // NAME's client sends another SpawnPlayer packet, with hat,outfit,accessory indexes.
        void Spawn(string name, string skins)
        {
            var p = PlayerNamed(name);
            var s = skins.Split(',').Select(byte.Parse).ToArray();
            Net.Deliver(Server.Instance, "SpawnPlayer", Conn(name),
                World.SpawnPacket(p != null ? p.SteamID : 0UL, name, p != null ? p.transform.position : Vector3.zero, s[0], s[1], s[2]));
            Frame();
        }

        void Leave(string name, bool broken)
        {
            var conn = Conn(name);
            if (broken)
            {
                var p = PlayerNamed(name);
                UnityEngine.Object.Destroy(p.gameObject);
                Show($"[host] {name} left, leaving a destroyed entry behind");
            }
            else
            {
                conn.Kick(KickReason.Unset, LoggingType.Common, "left");
            }
            _conns.Remove(name);
            Frame();
        }

        void Move(string name, Vector3 to)
        {
            var p = PlayerNamed(name) ?? throw new ArgumentException("nobody called " + name);
            // A guest sees other players where the remote server says they are.
            if (_guest) p.transform.position = to;
            else Net.Deliver(Server.Instance, "UpdatePlayerPosRot", Conn(name), p, to, Quaternion.identity);
            Frame();
        }

        /// <summary>NAME's client sends RPC; the arguments are parsed by the logic's parameter types.</summary>
        void Send(string name, string rpc, List<string> args)
        {
            var conn = Conn(name);
            FishNet.Object.NetworkBehaviour target = Server.Instance;
            if (rpc == "ServerRelayFrame") target = PlayerNamed(name).GetComponent<PlayerVoice>();
            if (rpc == "RPCTeleport") target = Player.LocalPlayer;    // the server sends it to this machine's player
            var logic = Net.Logic(target.GetType(), rpc) ?? throw new ArgumentException("no RPC called " + rpc);
            var types = logic.GetParameters().Select(p => p.ParameterType).ToList();
            // The reader fills the connection slot itself, except for the TargetRpc, whose packet has none.
            if (rpc != "RPCTeleport") types.RemoveAll(t => t == typeof(NetworkConnection));
            else types.RemoveAt(0);
            if (args.Count != types.Count) throw new ArgumentException($"{rpc} takes {types.Count} values: " + string.Join(", ", types.Select(t => t.Name)));
            var values = types.Select((t, i) => Parse(t, args[i])).ToArray();
            Net.Deliver(target, rpc, conn, values);
            Frame();
        }

        object Parse(Type t, string s)
        {
            if (s == "null") return null;
            if (t == typeof(Vector3)) return Vec(s);
            if (t == typeof(Vector3[])) return s.Split(';').Select(Vec).ToArray();
            if (t == typeof(Quaternion)) return Quaternion.identity;
            if (t == typeof(byte[])) return new byte[Math.Max(1, int.Parse(s))];
            if (t == typeof(string)) return s;
            if (t == typeof(Player)) return PlayerNamed(s) ?? throw new ArgumentException("nobody called " + s);
            if (t == typeof(DeadPlayer)) return PlayerNamed(s)?.Dying.DeadPlayer;
            if (t == typeof(Creature)) return Find<Creature>(s);
            if (t == typeof(Transform)) return ((Component)PlayerNamed(s) ?? Find<Creature>(s)).transform;
            if (t == typeof(Item)) return ItemNamed(s);
            if (t == typeof(WeaponInfo)) return ItemNamed(s).Weapon.Info;
            if (typeof(Component).IsAssignableFrom(t)) return ItemNamed(s).GetComponent(t);
            if (t == typeof(ulong) && PlayerNamed(s) is Player who) return who.SteamID;
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        /// <summary>"NAME.held" is what NAME holds, "NAME.pocket" their first pocketed item, "#ID" the catalogue's item, else a live item by name.</summary>
        Item ItemNamed(string s)
        {
            int dot = s.IndexOf('.');
            if (dot > 0)
            {
                var p = PlayerNamed(s.Substring(0, dot)) ?? throw new ArgumentException("nobody called " + s);
                return s.EndsWith(".held") ? p.Holding.HeldItem : p.Inventory.Items.FirstOrDefault();
            }
            if (s.StartsWith("#")) return GameInfo.IDToItem(byte.Parse(s.Substring(1)));
            return Find<Item>(s);
        }

        static T Find<T>(string name) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude)
                .FirstOrDefault(c => c.name.Replace("(Clone)", "").Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("no " + typeof(T).Name + " called " + name);

        public static Player PlayerNamed(string name) =>
            PlayerManager.Players.FirstOrDefault(p => p != null && string.Equals(p.SteamName, name, StringComparison.OrdinalIgnoreCase));

        public NetworkConnection Conn(string name) =>
            _conns.TryGetValue(name, out var c) ? c : throw new ArgumentException("nobody joined as " + name);

        // ---------------------------------------------------------------- the host's hands

        void Click(string label)
        {
            bool ui = EngineLoop.Click(label);
            Frame();
            Show("[host] click " + label + (ui || EngineLoop.LastClickHit ? "" : " - nothing on screen has that label"));
        }

        /// <summary>The settings file as the host edits it: a value for Section/Key, saved at once.</summary>
        void SetConfig(string path, string value)
        {
            var cfg = Plugin.Config;
            var entry = cfg.Where(kv => kv.Key.Section + "/" + kv.Key.Key == path).Select(kv => kv.Value).FirstOrDefault()
                ?? throw new ArgumentException("no setting " + path);
            var type = entry.BoxedValue.GetType();
            entry.BoxedValue = type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            Show($"[host] {path} = {entry.BoxedValue}");
        }

        void ShowState(string name)
        {
            if (name == null)
            {
                Show($"[world] money {MoneyManager.Money}, island {OnlineIslandManager.CurIsland}, players {string.Join(", ", PlayerManager.Players.Select(p => p == null ? "(destroyed)" : p.SteamName))}");
                return;
            }
            var p = PlayerNamed(name);
            if (p == null) { Show("[world] " + name + " is not in the lobby"); return; }
            var at = p.transform.position;
            var held = p.Holding.HeldItem;
            Show($"[world] {p.SteamName}: health {p.Vitals.Health}{(p.Dying.IsDead ? " (dead)" : "")}, at ({at.x:0.#},{at.y:0.#},{at.z:0.#}), " +
                 $"holding {(held == null ? "nothing" : held.name.Replace("(Clone)", "") + " x" + held.Multiplier.ToString("0.##", CultureInfo.InvariantCulture))}, " +
                 $"pockets {p.Inventory.Items.Count}, connected {(_conns.TryGetValue(name, out var c) ? c.IsActive : false)}");
        }

        // ---------------------------------------------------------------- frames

        public void Wait(float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end) Frame();
        }

        public void Frame()
        {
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
            lock (ManualLogSource.Lines)
                for (; _logsSeen < ManualLogSource.Lines.Count; _logsSeen++) Lines.Add(ManualLogSource.Lines[_logsSeen]);
        }

        void Show(string line)
        {
            Collect();
            Lines.Add(line);
            Console.WriteLine(line);
        }

        // ---------------------------------------------------------------- parsing

        static Vector3 Vec(string s)
        {
            var f = s.Split(',').Select(x => float.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(f[0], f[1], f[2]);
        }

        static KeyCode Key(string k)
        {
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
            var words = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in line.Trim())
            {
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                if (ch == ' ' && !quoted) { if (any) words.Add(cur.ToString()); cur.Clear(); any = false; continue; }
                cur.Append(ch); any = true;
            }
            if (any) words.Add(cur.ToString());
            return words;
        }
    }
}
