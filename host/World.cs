// The start: the small world the host program builds out of the game stand-in's types (islands, shop, items,
// creatures, boat).
using FishNet.Connection;
using UnityEngine;

namespace Fishwarden.Host
{
    /// <summary>The small playable world the host program starts from.</summary>
    public static class World
    {
        /// <summary>Builds the world: server, managers, five islands with ground, the item catalogue, a shop,
        /// a boat and two creatures. UI parts (menu buttons, pause menu, font) are the host program's to add.</summary>
        public static Server Build(int money = 500)
        {
            var server = new GameObject("Server").AddComponent<Server>();
            Server.Instance = server;
            var managers = new GameObject("Managers");
            managers.AddComponent<MoneyManager>();
            MoneyManager.Instance = managers.GetComponent<MoneyManager>();
            MoneyManager.Instance._money.Value = money;
            managers.AddComponent<BossManager>();
            managers.AddComponent<PauseManager>();
            managers.AddComponent<CanvasManager>();
            managers.AddComponent<LocalizationManager>();

            for (int i = 0; i < 5; i++)
            {
                var spawn = new Vector3(i * 500f, 1f, 0f);
                IslandManager.Spawns.Add(spawn);
                Wall("Island " + (i + 1), spawn + Vector3.down * 0.5f, new Vector3(60f, 1f, 60f));
            }
            OnlineIslandManager.CurIsland = 0;
            OnlineIslandManager.MaxIslandUnlocked = 2;

            var rod = Prefab(1, "Fishing Rod", 50); rod.gameObject.AddComponent<FishingRod>();
            var pistol = Prefab(2, "Pistol", 200); pistol.gameObject.AddComponent<Weapon>().Setup(2, 60f, 0.25f, 25, 8);
            var shotgun = Prefab(3, "Shotgun", 350); shotgun.gameObject.AddComponent<Weapon>().Setup(3, 25f, 0.9f, 12, 2);
            var machete = Prefab(4, "Machete", 150); machete.gameObject.AddComponent<Melee>().Setup(2.5f, 35);
            var dynamite = Prefab(5, "Dynamite", 120); dynamite.gameObject.AddComponent<Explosive>().Setup(6f, 80);
            Prefab(6, "Lantern", 30);
            var tuna = Prefab(7, "Tuna", 40); tuna.gameObject.AddComponent<Creature>();
            Prefab(8, "Gold Bar", 0);

            int n = 0;
            foreach (var sold in new[] { rod, pistol, shotgun, machete, dynamite, GameInfo.IDToItem(6) })
            {
                var stand = new GameObject("Stand " + sold.name);
                stand.transform.position = new Vector3(-10f + 4f * n++, 1f, 10f);
                stand.AddComponent<ItemPurchasable>().Stock(sold);
            }

            var boat = new GameObject("Boat");
            boat.transform.position = new Vector3(0f, WaterManager.WaterHeight, -40f);
            boat.AddComponent<Boat>();

            Creature("Shark", new Vector3(20f, -2f, -30f), 200);
            Creature("Pike", new Vector3(-15f, -1f, -25f), 40);
            return server;
        }

        /// <summary>Solid geometry (a BoxCollider) centred at <paramref name="at"/>.</summary>
        public static GameObject Wall(string name, Vector3 at, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>A creature in the world (spawned, server-owned).</summary>
        public static Creature Creature(string name, Vector3 at, int health)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            var c = go.AddComponent<Creature>();
            c.Health = c.MaxHealth = health;
            Server.Instance.Spawn(go);
            return c;
        }

        /// <summary>The boss appears: a creature that BossManager.Boss points at.</summary>
        public static Creature Boss(string name, Vector3 at, int health) => BossManager.Boss = Creature(name, at, health);

        /// <summary>The connection's Client object arrives (join it before or after SpawnPlayer; after = black-screen case).</summary>
        public static Client AddClient(NetworkConnection conn) => global::Client.Create(conn);

        /// <summary>The 14 values a client's SpawnPlayer packet holds (the reader adds the connection as the 15th).</summary>
        public static object[] SpawnPacket(ulong steamId, string name, Vector3 at, byte hat = 0, byte outfit = 0, byte accessory = 0) =>
            new object[] { steamId, name, at, Quaternion.identity, GameInfo.Version, (byte)0, (byte)0, (byte)0, true, false, hat, outfit, accessory, 1 };

        static Item Prefab(byte id, string name, int cost)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var item = go.AddComponent<Item>();
            item.ID = id;
            item.Cost = cost;
            GameInfo.Items.Add(item);
            return item;
        }
    }
}
