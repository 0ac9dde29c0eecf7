// Stand-in for the game's items, tools, creatures, shop stands and boat, written for Fish Warden's host program.
using System.Linq;
using FishNet.Object;
using UnityEngine;

public enum AuthoritativeDespawnType { Destroyed }

/// <summary>Anything that can be held, pocketed, bought or sold. Its tools live on the same GameObject.</summary>
public class Item : NetworkBehaviour
{
    public byte ID;
    /// <summary>Shop price; 0 for things no shop sells.</summary>
    public int Cost;
    public Player Holder;
    /// <summary>Sell-value multiplier (Server.SetItemMultiplier).</summary>
    public float Multiplier = 1f;
    public byte Skin;
    public Creature Creature => GetComponent<Creature>();
    public Weapon Weapon => GetComponent<Weapon>();
    public Melee Melee => GetComponent<Melee>();
    public FishingRod FishingRod => GetComponent<FishingRod>();

    public void DestroyItem(AuthoritativeDespawnType how) => Remove();
    public void DestroyItem(byte reason, byte slot) => Remove();

    void Remove()
    {
        Server.Release(this);
        Despawn(gameObject);
    }
}

/// <summary>Rounds per magazine and the attachments fitted. Replaced, not changed, when one is bought.</summary>
public sealed class Attachments
{
    public int AmmoPerMag;
    public byte[] Fitted = new byte[0];
}

/// <summary>What a shot says about the gun it came from.</summary>
public sealed class WeaponInfo
{
    public byte ItemID;
    public int Damage;
}

public class Weapon : MonoBehaviour
{
    public const byte ExtendedMag = 1;
    [SerializeField] private float _range = 50f;
    [SerializeField] private float _timeBetweenShots = 0.25f;
    [SerializeField] private int _damage = 20;
    [SerializeField] private Attachments _attachments = new Attachments { AmmoPerMag = 8 };
    [SerializeField] private int _ammo = 8;
    public WeaponInfo Info = new WeaponInfo();
    public int Ammo => _ammo;

    public Weapon Setup(byte itemId, float range, float timeBetweenShots, int damage, int ammoPerMag)
    {
        _range = range; _timeBetweenShots = timeBetweenShots; _damage = damage;
        _attachments = new Attachments { AmmoPerMag = ammoPerMag };
        _ammo = ammoPerMag;
        Info = new WeaponInfo { ItemID = itemId, Damage = damage };
        return this;
    }

    internal void Fire() { if (_ammo > 0) _ammo--; }
    internal void Reload() => _ammo = _attachments.AmmoPerMag;
    internal void Upgrade() => _damage += 5;
    /// <summary>An extended magazine doubles the magazine; any other attachment is only fitted.</summary>
    internal void Attach(byte attachment) => _attachments = new Attachments
    {
        AmmoPerMag = attachment == ExtendedMag ? _attachments.AmmoPerMag * 2 : _attachments.AmmoPerMag,
        Fitted = _attachments.Fitted.Append(attachment).ToArray(),
    };
}

public class Melee : MonoBehaviour
{
    [SerializeField] private float _range = 2.5f;
    [SerializeField] private int _damage = 30;
    internal int Damage => _damage;
    public Melee Setup(float range, int damage) { _range = range; _damage = damage; return this; }
    internal void Sharpen() => _damage += 5;
}

public class FishingRod : MonoBehaviour
{
    /// <summary>The catch on the line, if any.</summary>
    public Item Hooked;
}

/// <summary>A fish or beast with health. Food is the health an eater gains.</summary>
public class Creature : NetworkBehaviour
{
    public int Health = 100, MaxHealth = 100;
    public int Food = 25;
    public bool IsDead;
    public Player Killer;

    internal void Damage(int damage, Player by)
    {
        if (IsDead) return;
        Health = Mathf.Clamp(Health - damage, 0, MaxHealth);
        if (Health > 0) return;
        IsDead = true;
        Killer = by;
        if (this == BossManager.Boss) BossManager.Boss = null;
    }
}

/// <summary>Blows up once: everyone alive within the radius takes the damage, creatures too, and the item is gone.</summary>
public class Explosive : MonoBehaviour
{
    [SerializeField] private float _radius = 6f;
    [SerializeField] private int _damage = 80;
    public bool Exploded;

    public Explosive Setup(float radius, int damage) { _radius = radius; _damage = damage; return this; }

    internal void Explode(Player by)
    {
        if (Exploded) return;
        Exploded = true;
        Vector3 at = transform.position;
        foreach (var p in PlayerManager.AlivePlayers.ToArray())
            if (p != null && Vector3.Distance(p.transform.position, at) <= _radius)
                Server.Damage(p, _damage, (p.transform.position - at).normalized * 5f, by);
        foreach (var c in FindObjectsByType<Creature>(FindObjectsSortMode.None))
            if (Vector3.Distance(c.transform.position, at) <= _radius) c.Damage(_damage, by);
        var item = GetComponent<Item>();
        if (item != null) item.DestroyItem(AuthoritativeDespawnType.Destroyed);
    }
}

/// <summary>A shop stand selling one item.</summary>
public class ItemPurchasable : MonoBehaviour
{
    [SerializeField] private Item _itemToPurchase;
    public Item ItemToPurchase => _itemToPurchase;

    public ItemPurchasable Stock(Item prefab) { _itemToPurchase = prefab; return this; }

    /// <summary>This machine's player buys here (through the server like any purchase).</summary>
    public void Purchase(Player buyer) => Server.Instance.BuyItem(_itemToPurchase.ID, buyer, buyer.Holding.HeldItem,
        transform.position + Vector3.up, Quaternion.identity, false);
}

/// <summary>The lobby's boat. Each physics step it sinks a little, notes who stands on it, then floats back up.
/// A listed player whose body is gone makes the step throw before it floats: the boat sinks.</summary>
public class Boat : NetworkBehaviour
{
    public static Boat Current => FindAnyObjectByType<Boat>();
    public Player Driver;
    public byte Motor, Skin;
    public bool HasRadar;

    void FixedUpdate()
    {
        Vector3 pos = transform.position;
        pos.y -= 2f * Time.deltaTime;
        transform.position = pos;
        foreach (var p in PlayerManager.Players)
        {
            Transform t = p.Transform;
            if (t == null) throw new System.NullReferenceException("a listed player's Transform is gone");
            Vector3 d = t.position - pos;
            p.Movement.OnBoat = new Vector2(d.x, d.z).magnitude < 3f && Mathf.Abs(d.y) < 2f;
        }
        if (pos.y < WaterManager.WaterHeight) { pos.y = WaterManager.WaterHeight; transform.position = pos; }
    }
}
