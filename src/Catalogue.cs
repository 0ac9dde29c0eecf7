using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// What the shop actually sells, read from the stands themselves.
    ///
    /// Every check downstream - commerce forgery, action/commerce mismatch, shop farming - is
    /// about purchases. Asking the stands gives a fact about what can be bought rather than
    /// an estimate from an item's value.
    /// </summary>
    static class Catalogue
    {
        static readonly HashSet<byte> _forSale = new HashSet<byte>();
        /// <summary>
        /// Set far in the past so the first Refresh rebuilds, unless the refresh interval exceeds
        /// 999 seconds.
        /// </summary>
        static float _builtAt = -999f;
        static int _stands;
        static bool _usable;
        static string _shelf = "";
        static float _nextMoan;

        public static bool Usable { get { return _usable; } }
        public static int Stands { get { return _stands; } }
        public static int Count { get { return _forSale.Count; } }
        /// <summary>
        /// Sorted so listings come out in a stable order.
        /// </summary>
        public static IEnumerable<byte> Ids { get { return _forSale.OrderBy(x => x); } }

        /// <summary>
        /// True when this item can actually be bought at this counter.
        /// <para>
        /// When the stands cannot be read we make no claim either way and return true, so that an
        /// unreadable catalogue produces silence rather than every legitimate buyer being blamed
        /// for it. A warning is logged instead, at most every 30 seconds.
        /// </para></summary>
        public static bool Sells(byte id)
        {
            Refresh();
            if (!_usable)
            {
                Blind();
                return true;
            }
            return _forSale.Contains(id);
        }

        /// <summary>
        /// Call every second or so, independent of purchases.
        /// </summary>
        public static void Watch()
        {
            Refresh();
            if (!_usable) Blind();
        }

        static void Blind()
        {
            float now = Time.realtimeSinceStartup;
            // At most one warning every 30 seconds of real time.
            if (now < _nextMoan) return;
            _nextMoan = now + 30f;
            Plugin.Log.LogWarning("[Catalogue] no shop stands found, so 'not-for-sale' cannot run and every " +
                                  "purchase is being allowed on affordability alone. This is the hole creatures come through.");
        }

        static void Refresh()
        {
            // The timestamp is set before scanning, so a failing scan is retried only after the
            // interval, not on every purchase.
            if (Time.realtimeSinceStartup - _builtAt < Plugin.CatalogueRefresh.Value) return;
            _builtAt = Time.realtimeSinceStartup;
            try
            {
                // This also returns inactive objects and loaded assets, not only stands in the
                // active scene.
                ItemPurchasable[] stands = Resources.FindObjectsOfTypeAll<ItemPurchasable>();
                if (stands == null || stands.Length == 0)
                {
                    // Between scenes there are simply no stands to list. Keep whatever we had
                    // and try again shortly - clearing it would make the room open for a moment.
                    if (_forSale.Count == 0) _usable = false;
                    return;
                }

                // Build into locals and swap only on success, so a failed or empty scan never
                // leaves _forSale half-filled.
                HashSet<byte> ids = new HashSet<byte>();
                SortedSet<string> names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ItemPurchasable stand in stands)
                {
                    if (stand == null) continue;
                    // A failure on one stand skips only that stand.
                    try
                    {
                        // private Item _itemToPurchase
                        Item item = Traverse.Create(stand).Field("_itemToPurchase").GetValue() as Item;
                        if (item == null) continue;
                        ids.Add(item.ID);
                        try { if (!string.IsNullOrEmpty(item.name)) names.Add(item.name); } catch { }
                    }
                    catch { }
                }
                if (ids.Count == 0)
                {
                    if (_forSale.Count == 0) _usable = false;
                    return;
                }

                bool was = _usable;
                // This counts every object returned, including null stands and stands without an
                // item.
                _stands = stands.Length;
                _forSale.Clear();
                foreach (byte id in ids) _forSale.Add(id);
                _usable = true;
                _shelf = string.Join(", ", names.ToArray());

                // Logged only on the change from unusable to usable, not on every rescan.
                if (!was)
                {
                    Plugin.Log.LogInfo($"[Catalogue] {_stands} shop stand(s) selling " +
                                       $"{_forSale.Count} item(s) - purchases of anything else " +
                                       "are now proven.");
                    if (_shelf.Length > 0)
                        Plugin.Log.LogInfo("[Catalogue] on the shelves: " + _shelf);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Catalogue] could not read the shop stands: " + e.Message);
                if (_forSale.Count == 0) _usable = false;
            }
        }

        public static string Summary()
        {
            Refresh();
            if (!_usable) return "Shop catalogue unavailable - purchases are not being checked against it.";
            return $"{_forSale.Count} item(s) for sale across {_stands} stand(s).";
        }

        /// <summary>
        /// Forces the next call to rescan regardless of the interval.
        /// </summary>
        public static void Invalidate() { _builtAt = -999f; }

        /// <summary>Every item name on every shop stand in this build.</summary>
        public static string Shelf { get { Refresh(); return _shelf; } }
    }
}
