/*
 * Gathers and describes the chests a terminal draws from, and wraps game calls whose signatures
 * may vary. FindContainers scans every loaded Container and keeps those within the radius that the
 * local player may open. It excludes terminals, tombstones and, unless configured otherwise, carts
 * and ships. Key, Stackable, SearchText and CategoryOf describe single items for grouping,
 * filtering and display, and MaxFit sizes a transfer. NotifyChanged and ShowMessage find their
 * target methods by reflection on first use and cache them in the static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ChestTerminal
{
    internal static class Catalog
    {
        /// <summary>
        /// Set on the first NotifyChanged call so the reflection lookup runs once, even when it
        /// finds nothing.
        /// </summary>
        private static bool _changedResolved;
        private static MethodInfo _changed;
        private static MethodInfo _updateWeight;
        private static FieldInfo _onChanged;
        private static MethodInfo _showMessage;

        /// <summary>
        /// Compares squared distances to avoid a square root per chest; for radius 20 the limit is
        /// 400. Returns an empty list when there is no game instance or player profile.
        /// </summary>
        public static List<Container> FindContainers(Vector3 center, float radius)
        {
            var result = new List<Container>();
            var profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
            if (profile == null) return result;
            var playerId = profile.GetPlayerID();
            var r2 = radius * radius;
            var all = UnityEngine.Object.FindObjectsOfType<Container>();
            foreach (var c in all)
            {
                // Terminals are skipped so a terminal never lists itself or another terminal as a
                // source.
                if (!c || Terminal.Is(c)) continue;
                if ((c.transform.position - center).sqrMagnitude > r2) continue;
                if (c.m_nview == null || !c.m_nview.IsValid()) continue;
                if (c.GetInventory() == null) continue;
                if (c.GetComponent<TombStone>()) continue;
                // Wagon-flagged containers and those under a cart or ship parent are dropped
                // unless the IncludeCartsAndShips setting is on.
                if (!Plugin.IncludeCartsAndShips.Value && (c.m_wagon || c.GetComponentInParent<Vagon>() || c.GetComponentInParent<Ship>()))
                    continue;
                if (!c.CheckAccess(playerId)) continue;
                // Chests that honour ward stones are also checked for private-area access at their
                // own position.
                if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;
                result.Add(c);
            }
            return result;
        }

        public static bool Stackable(ItemDrop.ItemData item)
        {
            return item.m_shared.m_maxStackSize > 1;
        }

        /// <summary>
        /// Items equal in name, quality, variant and world level get the same key, such as
        /// "name|2|variant|level" for a quality-2 item, so stacks of the same kind can be grouped.
        /// </summary>
        public static string Key(ItemDrop.ItemData item)
        {
            return item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_variant + "|" + item.m_worldLevel;
        }

        /// <summary>
        /// Lowercased so callers can match case-insensitively against the localized name, the
        /// prefab name or the category label.
        /// </summary>
        public static string SearchText(ItemDrop.ItemData item)
        {
            var s = Localization.instance.Localize(item.m_shared.m_name) + " " +
                    (item.m_dropPrefab ? item.m_dropPrefab.name : "") + " " + Loc.Category(CategoryOf(item));
            return s.ToLowerInvariant();
        }

        public static Category CategoryOf(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material: return Category.Materials;
                // Consumables with any food value count as food, and the rest fall into the
                // potions category.
                case ItemDrop.ItemData.ItemType.Consumable: return item.m_shared.m_food > 0f ? Category.Food : Category.Potions;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return Category.Weapons;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Trinket: return Category.Armor;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return Category.Ammo;
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch: return Category.Tools;
                case ItemDrop.ItemData.ItemType.Trophy: return Category.Trophies;
                case ItemDrop.ItemData.ItemType.Fish: return Category.Fish;
                default: return Category.Misc;
            }
        }

        /// <summary>
        /// Returns how many of amount fit, assuming every count below a fitting one also fits. It
        /// is a binary search: with amount 50 and room for 37, lo climbs 25, 31, 34, 36, 37 while
        /// hi drops to 37. The +1 in mid rounds up so lo always moves on success, avoiding an
        /// endless loop when hi equals lo + 1.
        /// </summary>
        public static int MaxFit(Inventory target, ItemDrop.ItemData item, int amount)
        {
            if (amount <= 0) return 0;
            if (target.CanAddItem(item, amount)) return amount;
            int lo = 0, hi = amount;
            while (lo < hi)
            {
                var mid = (lo + hi + 1) / 2;
                if (target.CanAddItem(item, mid)) lo = mid;
                else hi = mid - 1;
            }
            return lo;
        }

        /// <summary>
        /// Prefers a Changed method whose parameters are all optional, calling it with their
        /// default values. Otherwise it recomputes total weight and raises the m_onChanged delegate
        /// directly, for whichever of the two exists. Does nothing for a null inventory.
        /// </summary>
        public static void NotifyChanged(Inventory inv)
        {
            if (inv == null) return;
            if (!_changedResolved)
            {
                _changedResolved = true;
                var methods = typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _changed = methods.FirstOrDefault(m => m.Name == "Changed" &&
                    m.GetParameters().All(p => p.IsOptional));
                _updateWeight = methods.FirstOrDefault(m => m.Name == "UpdateTotalWeight" && m.GetParameters().Length == 0);
                _onChanged = typeof(Inventory).GetField("m_onChanged", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Plugin.Log.LogInfo(_changed != null ? "Inventory change notification: " + _changed : "Inventory.Changed not found, using fallback (weight: " + (_updateWeight != null) + ", event: " + (_onChanged != null) + ")");
            }
            if (_changed != null)
            {
                var ps = _changed.GetParameters();
                _changed.Invoke(inv, ps.Select(p => p.DefaultValue).ToArray());
                return;
            }
            _updateWeight?.Invoke(inv, null);
            (_onChanged?.GetValue(inv) as Action)?.Invoke();
        }

        /// <summary>
        /// Picks the ShowMessage overload with the most parameters whose first two are the message
        /// type and text and whose remaining parameters are optional, then fills those with their
        /// defaults. If none matches, the message is dropped and the lookup is repeated on the next
        /// call.
        /// </summary>
        public static void ShowMessage(MessageHud.MessageType type, string text)
        {
            if (!MessageHud.instance) return;
            if (_showMessage == null)
            {
                _showMessage = typeof(MessageHud).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(m => m.Name == "ShowMessage")
                    .OrderByDescending(m => m.GetParameters().Length)
                    .FirstOrDefault(m =>
                    {
                        var ps = m.GetParameters();
                        return ps.Length >= 2 && ps[0].ParameterType == typeof(MessageHud.MessageType) &&
                               ps[1].ParameterType == typeof(string) && ps.Skip(2).All(p => p.IsOptional);
                    });
            }
            if (_showMessage == null) return;
            var args = _showMessage.GetParameters().Select(p => p.DefaultValue).ToArray();
            args[0] = type;
            args[1] = text;
            _showMessage.Invoke(MessageHud.instance, args);
        }

        /// <summary>
        /// Claims network ownership when this client lacks it and reports whether it holds
        /// ownership afterwards; a missing or invalid view yields false.
        /// </summary>
        public static bool EnsureOwner(Container c)
        {
            var nv = c.m_nview;
            if (nv == null || !nv.IsValid()) return false;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            return nv.IsOwner();
        }
    }
}
