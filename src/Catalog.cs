/*
 * Finds the containers near a point that the local player may use, and describes items for listing
 * and searching: a merge key, a lowercase search string, a category and a subcategory index into
 * Subs. FindContainers passes every scene container through a chain of filters: exclusion list,
 * range, network view, graves, creatures, carts and ships, access, wards and in-use state. The
 * search text includes the item's source mod, which SourceMod looks up once per prefab and keeps
 * in Mods. The remaining helpers reach game members through reflection and cache what they find in
 * static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Utils;
using UnityEngine;

namespace ChestTerminal
{
    static class Catalog
    {
        /// <summary>
        /// Trimmed, lowercased, non-empty parts of the exclusion setting. Excluded rebuilds this
        /// only when the raw setting text differs from _excludeRaw, so the split runs once per
        /// change rather than once per container.
        /// </summary>
        static string[] _exclude = Array.Empty<string>();
        static string _excludeRaw;

        /// <summary>
        /// Keeps containers whose squared distance to center is at most radius squared, which
        /// avoids a square root. Example: radius 10 gives r2 100, so a chest 9 m away (81) passes
        /// and one 11 m away (121) is skipped. Without a player profile the list is empty, because
        /// the access checks need the player id.
        /// </summary>
        public static List<Container> FindContainers(Vector3 center, float radius)
        {
            var res = new List<Container>();
            var profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
            if (profile == null) return res;
            long pid = profile.GetPlayerID();
            float r2 = radius * radius;

            foreach (var c in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                // `!c` uses Unity's object test, so destroyed containers are skipped. Terminals
                // themselves and excluded names never count.
                if (!c || Terminal.Is(c) || Excluded(c)) continue;
                if ((c.transform.position - center).sqrMagnitude > r2) continue;
                if (c.m_nview == null || !c.m_nview.IsValid()) continue;
                if (c.GetInventory() == null) continue;
                // Player graves are containers too
                if (c.GetComponent<TombStone>()) continue;
                // A container that sits on or under a Character is skipped.
                if (c.GetComponentInParent<Character>()) continue;
                // Carts and ships are left out unless the setting is on. A container counts as one
                // when m_wagon is set or a Vagon or Ship is among its parents.
                if (!Plugin.IncludeCartsAndShips.Value &&
                    (c.m_wagon || c.GetComponentInParent<Vagon>() || c.GetComponentInParent<Ship>()))
                {
                    continue;
                }
                if (!c.CheckAccess(pid)) continue;
                // Containers that respect wards must also pass the ward check at their own
                // position.
                if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                    continue;
                // A container this client does not own and whose s_inUse value is 1 is skipped.
                // Containers this client owns are kept even when that value is set.
                if (!c.m_nview.IsOwner() && c.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) continue;
                res.Add(c);
            }
            return res;
        }

        /// <summary>
        /// Matches when any exclusion part is a substring of the lowercased object name, raw m_name
        /// or localized name. Example: the setting "Cart, ,Barrel" becomes ["cart", "barrel"], and
        /// an object named "Cart(Clone)" gives text that contains "cart".
        /// </summary>
        static bool Excluded(Container c)
        {
            // A null setting is treated as empty, which gives no parts and so excludes nothing.
            string raw = Plugin.ExcludeContainers.Value ?? "";
            if (raw != _excludeRaw)
            {
                _excludeRaw = raw;
                _exclude = raw.Split(',').Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0).ToArray();
            }
            if (_exclude.Length == 0) return false;
            string hay = (c.gameObject.name + " " + c.m_name + " " + Localization.instance.Localize(c.m_name))
                .ToLowerInvariant();
            return _exclude.Any(hay.Contains);
        }

        /// <summary>
        /// True when "chest" appears in the object name or m_name, ignoring case. A null m_name
        /// counts as empty.
        /// </summary>
        public static bool ChestLike(Container c)
        {
            return c.gameObject.name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (c.m_name ?? "").IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool Stackable(ItemDrop.ItemData item) => item.m_shared.m_maxStackSize > 1;

        /// <summary>
        /// Items merge only when shared name, quality, variant and world level all match. Example:
        /// name N, quality 2, variant 0, world level 1 gives "N|2|0|1". Durability and other
        /// per-item fields play no part in the key.
        /// </summary>
        public static string Key(ItemDrop.ItemData item)
        {
            return item.m_shared.m_name + "|" +
                   item.m_quality + "|" + item.m_variant + "|" + item.m_worldLevel;
        }

        /// <summary>
        /// The subcategory label is added only when SubOf returns an index inside the category's
        /// Subs array. Categories without an entry, and a result of -1, add an empty string. The
        /// whole text is lowercased so that lowercase queries can match it.
        /// </summary>
        public static string SearchText(ItemDrop.ItemData item)
        {
            string name = Localization.instance.Localize(item.m_shared.m_name);
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            Category cat = CategoryOf(item);
            int sub = SubOf(item, cat);
            string subName = sub >= 0 && Subs.TryGetValue(cat, out var names) && sub < names.Length
                ? Loc.Sub(names[sub]) : "";
            return (name + " " + prefab + " " + Loc.Category(cat) + " " + subName + " " +
                    Rarity.Label(Rarity.Of(item)) + " " + ModOf(prefab)).ToLowerInvariant();
        }

        /// <summary>
        /// For a known mod, returns its name, the name with spaces removed, and its GUID, so a
        /// query typed in any of these forms matches. With no mod found, an item with a prefab
        /// reads as "Valheim" while mod search is on; otherwise the result is empty.
        /// </summary>
        public static string ModOf(string prefab)
        {
            var m = SourceMod(prefab);
            if (m == null)
                return Plugin.SearchByMod.Value && !string.IsNullOrEmpty(prefab) ? "Valheim" : "";
            return m.Name + " " + m.Name.Replace(" ", "") + " " + m.GUID;
        }

        public static string ModNameOf(string prefab) => SourceMod(prefab)?.Name;

        /// <summary>
        /// Null results are cached too, so a lookup that failed or found nothing is not repeated.
        /// An exception is logged as a warning and stored as null.
        /// </summary>
        static BepInPlugin SourceMod(string prefab)
        {
            if (!Plugin.SearchByMod.Value || string.IsNullOrEmpty(prefab))
                return null;
            if (Mods.TryGetValue(prefab, out var m))
                return m;
            BepInPlugin found = null;
            try { found = ModQuery.GetPrefab(prefab)?.SourceMod; }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not look up the mod of " + prefab + ": " + ex.Message); }
            Mods[prefab] = found;
            return found;
        }

        /// <summary>
        /// Per-prefab cache that SourceMod fills. Values may be null, and entries are never
        /// removed.
        /// </summary>
        static readonly Dictionary<string, BepInPlugin> Mods = new Dictionary<string, BepInPlugin>();

        /// <summary>
        /// Consumables that restore health food count as Food, and all other consumables as
        /// Potions. Types not listed here fall to Misc. This method never returns Category.Magic.
        /// </summary>
        public static Category CategoryOf(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                    return Category.Materials;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return item.m_shared.m_food > 0f ? Category.Food : Category.Potions;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return Category.Weapons;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return Category.Armor;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Category.Ammo;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return Category.Tools;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return Category.Trophies;
                case ItemDrop.ItemData.ItemType.Fish:
                    return Category.Fish;
                default:
                    return Category.Misc;
            }
        }

        // Subcategory: the first matching part of the prefab name or the item
        // type decides the group; SubOf and Subs stay in the same order.
        public static readonly Dictionary<Category, string[]> Subs = new Dictionary<Category, string[]>
        {
            { Category.Materials, new[]{ "metals", "wood", "stone", "creature", "plants", "other" } },
            { Category.Food, new[]{ "food_hp", "food_stamina", "food_eitr", "food_mix" } },
            { Category.Potions, new[]{ "mead_hp", "mead_stamina", "mead_eitr", "mead_resist", "other" } },
            { Category.Weapons, new[]{ "swords", "axes", "clubs", "spears", "polearms", "knives", "fists", "bows", "crossbows", "magic", "pickaxes", "other" } },
            { Category.Armor, new[]{ "helmets", "chests", "legs", "capes", "shields", "gloves", "utility", "trinkets" } },
            { Category.Ammo, new[]{ "arrows", "bolts", "other" } },
            { Category.Tools, new[]{ "building", "torches", "fishing", "other" } },
            { Category.Magic, Rarity.Keys.Select(k => "rar_" + k).ToArray() }
        };

        /// <summary>
        /// Returns an index into Subs[category], so each branch's numbers must stay in step with
        /// that array's order. Materials, Potions and Tools test substrings of the lowercase
        /// prefab-plus-name text in turn, and the first hit wins; for example, "bronze" returns 0
        /// before the wood test runs. Weapons use the skill type, Armor the item type, and Ammo the
        /// ammo type. Categories without a branch return -1.
        /// </summary>
        public static int SubOf(ItemDrop.ItemData item, Category category)
        {
            var sh = item.m_shared;
            string type = sh.m_itemType.ToString();
            string t = ((item.m_dropPrefab ? item.m_dropPrefab.name : "") + " " + sh.m_name).ToLowerInvariant();
            switch (category)
            {
                case Category.Magic:
                    return Rarity.Of(item);
                case Category.Materials:
                    // Text containing "chitin" would otherwise match "tin". It and "leather" are
                    // kept out of metals and reach the creature-parts test further down.
                    if (!Has(t, "chitin", "leather") && Has(t, "ore", "scrap", "copper", "tin", "bronze", "iron", "silver", "blackmetal", "flametal", "metal")) return 0;
                    if (Has(t, "wood", "log", "bark")) return 1;
                    if (Has(t, "stone", "flint", "obsidian", "crystal", "coal", "marble", "grausten", "amber", "ruby")) return 2;
                    if (Has(t, "hide", "leather", "pelt", "scale", "chitin", "feather", "bone", "claw", "fang", "tooth",
                            "horn", "ooze", "entrails", "carapace", "mandible", "bile", "trophy", "wisp", "eye")) return 3;
                    if (Has(t, "seed", "carrot", "turnip", "onion", "barley", "flax", "mushroom", "berr", "thistle",
                            "dandelion", "root", "sap", "puff", "magecap", "fiddle", "flower", "meat", "egg", "honey",
                            "fish", "cone", "acorn", "sprout")) return 4;
                    return 5;
                case Category.Food:
                {
                    // `rest` is the middle of the three values. Example: h 50, s 45, e 0 gives max
                    // 50 and rest 45, which is at least 40 (80% of 50), so the item is balanced
                    // (3). Example: h 20, s 60 gives rest 20, which is below 48, so the eitr test
                    // fails and stamina returns 1.
                    float h = sh.m_food, s = sh.m_foodStamina, e = sh.m_foodEitr;
                    float max = Mathf.Max(h, Mathf.Max(s, e));
                    float rest = h + s + e - max - Mathf.Min(h, Mathf.Min(s, e));
                    if (max > 0f && rest >= max * 0.8f) return 3;
                    // When it is positive, eitr wins ties with the largest value.
                    if (e >= max && e > 0f) return 2;
                    // Stamina must be strictly greater than health; a tie goes to health (0).
                    if (s >= max && s > h) return 1;
                    return 0;
                }
                case Category.Potions:
                    if (Has(t, "health", "_hp")) return 0;
                    if (Has(t, "stamina")) return 1;
                    if (Has(t, "eitr")) return 2;
                    if (Has(t, "resist", "barleywine")) return 3;
                    return 4;
                case Category.Weapons:
                    // Skill types are compared by their names, and both magic skills share index
                    // 9.
                    switch (sh.m_skillType.ToString())
                    {
                        case "Swords": return 0;
                        case "Axes": return 1;
                        case "Clubs": return 2;
                        case "Spears": return 3;
                        case "Polearms": return 4;
                        case "Knives": return 5;
                        case "Unarmed": return 6;
                        case "Bows": return 7;
                        case "Crossbows": return 8;
                        case "ElementalMagic":
                        case "BloodMagic": return 9;
                        case "Pickaxes": return 10;
                        default: return 11;
                    }
                case Category.Armor:
                    switch (type)
                    {
                        case "Helmet": return 0;
                        case "Chest": return 1;
                        case "Legs": return 2;
                        case "Shoulder": return 3;
                        case "Shield": return 4;
                        case "Hands": return 5;
                        case "Utility": return 6;
                        // Any other type, including Trinket, gets the last index.
                        default: return 7; // trinkets
                    }
                case Category.Ammo:
                {
                    // A null ammo type counts as empty and falls to "other" (2).
                    string ammo = (sh.m_ammoType ?? "").ToLowerInvariant();
                    if (ammo.Contains("arrow")) return 0;
                    if (ammo.Contains("bolt")) return 1;
                    return 2;
                }
                case Category.Tools:
                    if (Has(t, "hammer", "hoe", "cultivator", "scythe")) return 0;
                    if (type == "Torch" || Has(t, "torch")) return 1;
                    if (Has(t, "fishingrod", "fishing")) return 2;
                    return 3;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Case-sensitive substring test, so callers pass text that is already lowercase.
        /// </summary>
        static bool Has(string text, params string[] parts)
        {
            foreach (var p in parts)
                if (text.Contains(p)) return true;
            return false;
        }

        // How many of the item fit into the container grid, taking stacking into account
        public static int MaxFit(Inventory target, ItemDrop.ItemData item, int amount)
        {
            // If the full amount fits, it is returned at once. Otherwise a binary search finds the
            // largest count CanAddItem accepts. Rounding mid up ensures the loop ends. Example:
            // amount 10 with room for 7 tries mid 5 (fits, lo 5), 8 (no, hi 7), 6 (fits, lo 6), 7
            // (fits, lo 7), and returns 7.
            if (amount <= 0) return 0;
            if (target.CanAddItem(item, amount)) return amount;
            int lo = 0, hi = amount;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (target.CanAddItem(item, mid)) lo = mid;
                else hi = mid - 1;
            }
            return lo;
        }

        // Tell the inventory that its contents changed
        public static void NotifyChanged(Inventory inv)
        {
            if (inv == null) return;
            // Lookups run only once and the result is logged, even if nothing is found.
            if (!_changedResolved)
            {
                _changedResolved = true;
                _changed = typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "Changed" && m.GetParameters().All(p => p.IsOptional));
                _updateWeight = typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "UpdateTotalWeight" && m.GetParameters().Length == 0);
                _onChanged = typeof(Inventory).GetField("m_onChanged", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Plugin.Log.LogInfo(_changed != null
                    ? "Inventory change notification: " + _changed
                    : "Inventory.Changed not found, using fallback (weight: " + (_updateWeight != null) +
                      ", event: " + (_onChanged != null) + ")");
            }
            // Prefers a Changed method whose parameters are all optional and calls it with their
            // default values. Failing that, it recalculates the weight and raises m_onChanged
            // directly, but only if that field holds an Action.
            if (_changed != null)
            {
                var pars = _changed.GetParameters();
                _changed.Invoke(inv, pars.Select(p => p.DefaultValue).ToArray());
                return;
            }
            _updateWeight?.Invoke(inv, null);
            (_onChanged?.GetValue(inv) as Action)?.Invoke();
        }

        /// <summary>
        /// Set after the first lookup so that missing members are not searched for again.
        /// </summary>
        static bool _changedResolved;
        static MethodInfo _changed, _updateWeight;
        static FieldInfo _onChanged;

        // The parameter list of ShowMessage differs between game versions; call the
        // overload with the most parameters that starts with type and text, with
        // defaults for whatever it adds
        public static void ShowMessage(MessageHud.MessageType type, string text)
        {
            if (!MessageHud.instance) return;
            // A failed lookup is not cached, because null triggers the search again on the next
            // call.
            if (_showMessage == null)
            {
                _showMessage = typeof(MessageHud).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name == "ShowMessage")
                    .OrderByDescending(m => m.GetParameters().Length)
                    .FirstOrDefault(m =>
                    {
                        var pars = m.GetParameters();
                        return pars.Length >= 2 && pars[0].ParameterType == typeof(MessageHud.MessageType) &&
                               pars[1].ParameterType == typeof(string) && pars.Skip(2).All(p => p.IsOptional);
                    });
            }
            if (_showMessage == null) return;
            // Arguments start as the parameter defaults; only the first two are then replaced with
            // the message type and text.
            var args = _showMessage.GetParameters().Select(p => p.DefaultValue).ToArray();
            args[0] = type;
            args[1] = text;
            _showMessage.Invoke(MessageHud.instance, args);
        }

        static MethodInfo _showMessage;

        // Claim ownership of the container's network view so it can be changed locally
        public static bool EnsureOwner(Container c)
        {
            // Returns true only if this client owns the view after any claim. An invalid or
            // missing view returns false without claiming.
            var nview = c.m_nview;
            if (nview == null || !nview.IsValid()) return false;
            if (!nview.IsOwner()) nview.ClaimOwnership();
            return nview.IsOwner();
        }
    }
}
