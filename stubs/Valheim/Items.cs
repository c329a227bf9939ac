// Stand-in for the game's items and inventories (ItemDrop, ItemDrop.ItemData, Inventory,
// Vector2i, Skills). An inventory really stacks: no slot holds more than the stack size, and what
// does not fit is left on the item that was added.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, Crossbows,
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Puts a copy of the item, with the given amount, on the ground.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = item.m_dropPrefab ? Instantiate(item.m_dropPrefab, position, rotation) : new GameObject(item.m_shared.m_name);
        go.transform.position = position;
        var drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Ammo, Trinket,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_food, m_foodStamina, m_foodEitr;
            public Skills.SkillType m_skillType;
            public string m_ammoType = "";
            public bool m_questItem;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>The shared data stays shared; the custom data is copied.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool useMaxQuality = false)
        {
            var sh = item.m_shared;
            var lines = new List<string> { Localization.instance.Localize(sh.m_name) };
            if (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f)
                lines.Add($"Health: {sh.m_food}  Stamina: {sh.m_foodStamina}  Eitr: {sh.m_foodEitr}");
            if (sh.m_maxStackSize > 1) lines.Add($"Stack: {(stackOverride >= 0 ? stackOverride : item.m_stack)}/{sh.m_maxStackSize}");
            else lines.Add($"Quality: {qualityLevel}");
            lines.Add($"Weight: {sh.m_weight * item.m_stack:0.#}");
            if (sh.m_questItem) lines.Add("Quest item");
            return string.Join("\n", lines);
        }
    }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public float m_totalWeight;

    /// <summary>
    /// This stub ignores bkg, while the game's inventory keeps it as its background sprite.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    /// <summary>The first free slot from the top row down, or from the bottom row up; (-1, -1) when full.</summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    private IEnumerable<ItemDrop.ItemData> FreeStacks(ItemDrop.ItemData item) => item.m_shared.m_maxStackSize > 1
        ? m_inventory.Where(i => i != item && SameKind(i, item) && i.m_stack < i.m_shared.m_maxStackSize)
        : Enumerable.Empty<ItemDrop.ItemData>();

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max + FreeStacks(item).Sum(i => max - i.m_stack);
        return room >= stack;
    }

    /// <summary>Fills stacks of the same kind, then empty slots. When not all fits it returns
    /// false and leaves the part not placed in item.m_stack.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (var s in FreeStacks(item).ToList())
        {
            int n = Math.Min(left, max - s.m_stack);
            s.m_stack += n;
            left -= n;
            if (left == 0) break;
        }
        bool whole = left == item.m_stack && left <= max;
        while (left > 0)
        {
            var at = FindEmptySlot(true);
            if (at.x < 0) break;
            var piece = whole ? item : item.Clone();
            piece.m_stack = Math.Min(left, max);
            piece.m_gridPos = at;
            m_inventory.Add(piece);
            left -= piece.m_stack;
        }
        if (left < item.m_stack) Changed();
        if (left == 0) return true;
        item.m_stack = left;
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Moves the whole item here, as far as it fits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (item == null || fromInventory == this || !fromInventory.ContainsItem(item)) return;
        if (AddItem(item)) fromInventory.RemoveItem(item);
        else fromInventory.Changed();
    }

    /// <summary>Moves an amount into slot x, y: onto a stack of the same kind there, or into it when free.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0 || !fromInventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        var at = GetItemAt(x, y);
        if (at == item) return true;
        if (at != null)
        {
            int n = SameKind(at, item) ? Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack) : 0;
            if (n <= 0) return false;
            at.m_stack += n;
            fromInventory.RemoveItem(item, n);
        }
        else
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
            var piece = item;
            if (amount < item.m_stack)
            {
                piece = item.Clone();
                piece.m_stack = amount;
                item.m_stack -= amount;
            }
            else fromInventory.m_inventory.Remove(item);
            piece.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(piece);
            if (fromInventory != this) fromInventory.Changed();
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.m_inventory.ToList())
            if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        Changed();
    }

    public void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);
}
