using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChestTerminal;

/// Merged stacks above the game's stack limit: taken out of the terminal in stacks of at most the limit, put in merged.
internal static class Stacks
{
    /// Oversized stacks are only used when merging is enabled in the config
    public static bool Active => Plugin.MergeStacks.Value;

    public static bool Oversized(ItemDrop.ItemData item)
        => item != null && Catalog.Stackable(item) && item.m_stack > item.m_shared.m_maxStackSize;

    /// Takes up to max_stack_size of the item out of the chest; returns the number actually received
    public static int TakeStack(Inventory to, Inventory view, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData clone = item.Clone();                 // the original keeps its big stack
        // At most one stack of the limit; 250 with limit 100 moves 100.
        clone.m_stack = Mathf.Min(item.m_stack, item.m_shared.m_maxStackSize);
        clone.m_equipped = false;

        int moved = clone.m_stack;
        bool ok = to.AddItem(clone);
        // AddItem lowers clone.m_stack by what it placed when it returns false, so the rest is
        // what did not fit.
        int added = ok ? moved : moved - clone.m_stack;         // partial moves
        if (added > 0) view.RemoveItem(item, added);            // the part that did not fit stays
        return added;
    }

    /// Puts `amount` of the item into the view: onto a matching stack, else into the slot x/y if free,
    /// else into any empty slot; true if done.
    public static bool PutIntoView(Inventory view, Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (amount <= 0) return false;

        string key = Catalog.Key(item);
        ItemDrop.ItemData stackOn = Catalog.Stackable(item)
            ? view.m_inventory.FirstOrDefault(i => i != item && Catalog.Stackable(i) && Catalog.Key(i) == key)
            : null;

        if (stackOn != null)                                    // at first - join the ones already there, even over the limit
        {
            // Joins without a limit; this is how stacks exceed the game's maximum.
            stackOn.m_stack += amount;
        }
        else
        {
            Vector2i at = x >= 0 && y >= 0 && x < view.m_width && y < view.m_height
                          && view.GetItemAt(x, y) == null
                ? new Vector2i(x, y)
                : view.FindEmptySlot(false);
            // No free slot: nothing moves and the source keeps the whole amount.
            if (at.x < 0) return false;

            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_equipped = false;
            copy.m_gridPos = at;
            view.m_inventory.Add(copy);
        }

        item.m_stack -= amount;
        // Removal notifies the source itself; otherwise the changed count is announced.
        if (item.m_stack <= 0) from.RemoveItem(item);
        else Catalog.NotifyChanged(from);
        Catalog.NotifyChanged(view);
        return true;
    }
}

/// Moving an oversized stack out of the terminal takes one stack of at most the limit
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData))]
internal static class MoveOutPatch
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
    {
        // Only handled when taking an oversized stack out of the view; all else runs the game's
        // own move.
        if (!Stacks.Active || __instance == fromInventory || !TerminalSession.IsView(fromInventory)
            || !Stacks.Oversized(item)) return true;
        Stacks.TakeStack(__instance, fromInventory, item);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData),
              typeof(int), typeof(int), typeof(int))]
internal static class MoveAtPatch
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item,
                               ref int amount, int x, int y, ref bool __result)
    {
        if (!Stacks.Active || item == null || __instance == fromInventory) return true;

        if (TerminalSession.IsView(fromInventory))
        {
            if (Catalog.Stackable(item))
                amount = Mathf.Min(amount, item.m_shared.m_maxStackSize);
            return true;
        }

        // Moving into the terminal view merges the stack instead of the game's own move
        if (!TerminalSession.IsView(__instance)) return true;
        __result = Stacks.PutIntoView(__instance, fromInventory, item, amount, x, y);
        return false;
    }
}

/// Taking all out of the terminal: stackable items leave in stacks of at most the limit
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
internal static class MoveAllPatch
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Inventory __instance, Inventory fromInventory)
    {
        if (!Stacks.Active || __instance == fromInventory || !TerminalSession.IsView(fromInventory)) return true;

        // Iterates a copy because items are removed from the source inside the loop.
        foreach (var item in fromInventory.GetAllItems().ToList())
        {
            if (Catalog.Stackable(item))
            {
                // Takes stack after stack until the item is gone or nothing more fits, when
                // TakeStack returns 0.
                while (fromInventory.ContainsItem(item) && Stacks.TakeStack(__instance, fromInventory, item) > 0)
                { }
            }
            else if (__instance.AddItem(item))
            {
                fromInventory.RemoveItem(item);
            }
        }
        Catalog.NotifyChanged(__instance);
        Catalog.NotifyChanged(fromInventory);
        return false;
    }
}

/// Dragging from the terminal picks up at most one stack
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupDragItem))]
internal static class DragPatch
{
    private static void Prefix(ItemDrop.ItemData item, Inventory inventory, ref int amount)
    {
        if (Stacks.Active && item != null && Catalog.Stackable(item) && TerminalSession.IsView(inventory))
            amount = Mathf.Min(amount, item.m_shared.m_maxStackSize);
    }
}

/// The split dialog for an oversized stack in the terminal is limited to the stack size limit
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.ShowSplitDialog))]
internal static class SplitPatch
{
    private static void Postfix(InventoryGui __instance, object[] __args)
    {
        if (!Stacks.Active) return;
        if (!(__args[0] is ItemDrop.ItemData item) || !Stacks.Oversized(item)
            || !(__args[1] is Inventory from) || !TerminalSession.IsView(from)) return;

        // Alt flag is passed on so the dialog's whole-stack shortcut still works.
        bool whole = ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true);
        var dialog = AccessTools.Field(typeof(InventoryGui), "m_splitDialog")?.GetValue(__instance);
        var update = dialog == null ? null
            : AccessTools.Method(dialog.GetType(), "UpdateLimits", new[] { typeof(int), typeof(bool) });
        // Without the dialog field or method the dialog keeps the game's limits.
        if (update == null) return;
        update.Invoke(dialog, new object[] { item.m_shared.m_maxStackSize, whole });
    }
}

/// Dropping from the terminal drops at most one stack
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
internal static class DropPatch
{
    private static void Prefix(Inventory inventory, ItemDrop.ItemData item, ref int amount)
    {
        if (Stacks.Active && item != null && Catalog.Stackable(item) && TerminalSession.IsView(inventory))
            amount = Mathf.Min(amount, item.m_shared.m_maxStackSize);
    }
}
