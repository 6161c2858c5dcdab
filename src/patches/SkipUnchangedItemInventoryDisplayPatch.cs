/*
 * Skips rebuilding an item inventory display when its visible item set has not changed since the
 * last rebuild. Before each UpdateDisplay call, the prefix clears the pending-update flag. It then
 * compares the display's private order, stack, rental and disabled-item data with a snapshot kept
 * for that display; on a match it returns false, so Harmony skips the original method. After the
 * call, the postfix rewrites the snapshot from the same data. Matches and Remember apply the same
 * visibility and stack filters, so the snapshot and the comparison cover the same item sequence.
 */
using System;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ROR_O.patches;

[HarmonyPatch(typeof(ItemInventoryDisplay), nameof(ItemInventoryDisplay.UpdateDisplay))]
public static class SkipUnchangedItemInventoryDisplayPatch
{
    /// <summary>
    /// These field references read and write the display's private fields by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<ItemInventoryDisplay, bool> UpdateRequestPendingRef =
        AccessTools.FieldRefAccess<ItemInventoryDisplay, bool>("updateRequestPending");

    private static readonly AccessTools.FieldRef<ItemInventoryDisplay, ItemIndex[]> ItemOrderRef =
        AccessTools.FieldRefAccess<ItemInventoryDisplay, ItemIndex[]>("itemOrder");

    private static readonly AccessTools.FieldRef<ItemInventoryDisplay, int> ItemOrderCountRef =
        AccessTools.FieldRefAccess<ItemInventoryDisplay, int>("itemOrderCount");

    private static readonly AccessTools.FieldRef<ItemInventoryDisplay, int[]> ItemStacksRef =
        AccessTools.FieldRefAccess<ItemInventoryDisplay, int[]>("itemStacks");

    private static readonly AccessTools.FieldRef<ItemInventoryDisplay, int[]> ItemRentalStacksRef =
        AccessTools.FieldRefAccess<ItemInventoryDisplay, int[]>("itemRentalStacks");

    private static readonly AccessTools.FieldRef<ItemInventoryDisplay, ItemMask> DisabledItemsRef =
        AccessTools.FieldRefAccess<ItemInventoryDisplay, ItemMask>("disabledItems");

    /// <summary>
    /// Holds one snapshot per display instance, created empty on first lookup.
    /// </summary>
    private static readonly FixedConditionalWeakTable<ItemInventoryDisplay, ShownItems> ShownByDisplay = new();

    // Cached values from the last refresh of the display.
    private sealed class ShownItems
    {
        public bool InventoryHidden;
        public int Count;
        public int[] Items = Array.Empty<int>();
        public int[] Stacks = Array.Empty<int>();
        public byte[] Flags = Array.Empty<byte>();
    }

    /// <summary>
    /// Bits packed into one byte per entry, so rental and disabled state are compared with a single
    /// equality test.
    /// </summary>
    private const byte RentalFlag = 1;
    private const byte DisabledFlag = 2;

    /// <summary>
    /// Returning true runs the original UpdateDisplay; a destroyed or inactive display always falls
    /// through to it untouched.
    /// </summary>
    private static bool Prefix(ItemInventoryDisplay __instance)
    {
        if (!__instance || !__instance.isActiveAndEnabled) return true;

        // Do not rebuild a display just because some other UI in the same panel had reason to
        // request an update. This keeps text/background/layout work for unchanged inventory state.
        UpdateRequestPendingRef(__instance) = false;

        // A fresh snapshot has Count 0 and InventoryHidden false, so it matches only an inventory
        // with no visible entries.
        var shown = ShownByDisplay.GetOrCreateValue(__instance);
        return !Matches(__instance, shown);
    }

    /// <summary>
    /// Harmony runs this after UpdateDisplay even when the prefix skipped it, so the snapshot is
    /// rewritten from the data it was just compared against.
    /// </summary>
    private static void Postfix(ItemInventoryDisplay __instance)
    {
        if (!__instance || !__instance.isActiveAndEnabled) return;

        Remember(__instance, ShownByDisplay.GetOrCreateValue(__instance));
    }

    // Compares the display's private item arrays with what was shown at the last refresh,
    // so only actual visible-set changes pay the rebuild cost.
    private static bool Matches(ItemInventoryDisplay display, ShownItems shown)
    {
        var inventory = display.inventory;
        // Unity's bool conversion treats a missing or destroyed inventory as not hidden.
        var inventoryHidden = inventory && inventory.inventoryDisabled;
        if (shown.InventoryHidden != inventoryHidden) return false;
        // A disabled inventory shows nothing, so it only matches an empty remembered set.
        if (inventoryHidden) return shown.Count == 0;
        var order = ItemOrderRef(display);
        var orderCount = ItemOrderCountRef(display);
        var itemStacks = ItemStacksRef(display);
        var rentals = ItemRentalStacksRef(display);
        var disabled = DisabledItemsRef(display);
        int index = 0;
        for (int i = 0; i < orderCount; i++)
        {
            var itemIndex = order[i];
            if (!IsVisible(itemIndex))
                continue;

            int itemId = (int) itemIndex;
            bool itemDisabled = disabled != null && disabled.Contains(itemIndex);
            // With an inventory, an enabled item needs a positive stack to be listed; with no
            // inventory every visible catalog item is kept, and disabled items are kept in both
            // cases.
            if (inventory && !itemDisabled && (itemStacks == null || itemStacks[itemId] <= 0))
                continue;

            // Example: the snapshot is [A:3] and B now has 1 stack after A; at B, index is 1 and
            // shown.Count is 1, so the first test fails and a rebuild is forced.
            if (index >= shown.Count ||
                shown.Items[index] != itemId ||
                shown.Stacks[index] != StackAt(itemStacks, itemId) ||
                shown.Flags[index] != FlagsAt(rentals, itemId, itemDisabled))
                return false;

            index++;
        }

        // Ending with fewer entries than remembered, as when an item drops to zero stacks, also
        // fails the match.
        return index == shown.Count;
    }

    private static void Remember(ItemInventoryDisplay display, ShownItems shown)
    {
        var inventory = display.inventory;
        shown.InventoryHidden = inventory && inventory.inventoryDisabled;
        if (shown.InventoryHidden)
        {
            shown.Count = 0;
            return;
        }
        var order = ItemOrderRef(display);
        var orderCount = ItemOrderCountRef(display);
        var itemStacks = ItemStacksRef(display);
        var rentals = ItemRentalStacksRef(display);
        var disabled = DisabledItemsRef(display);

        // The full order count is the upper bound on visible entries, so the writes below stay in
        // range.
        EnsureCapacity(shown, orderCount);

        int index = 0;
        for (int i = 0; i < orderCount; i++)
        {
            var itemIndex = order[i];
            if (!IsVisible(itemIndex))
                continue;

            int itemId = (int) itemIndex;
            bool itemDisabled = disabled != null && disabled.Contains(itemIndex);
            if (inventory && !itemDisabled && (itemStacks == null || itemStacks[itemId] <= 0))
                continue;

            shown.Items[index] = itemId;
            shown.Stacks[index] = StackAt(itemStacks, itemId);
            shown.Flags[index] = FlagsAt(rentals, itemId, itemDisabled);
            index++;
        }

        shown.Count = index;
    }

    private static void EnsureCapacity(ShownItems shown, int count)
    {
        if (shown.Items.Length >= count) return;

        // Keep power-of-2 growth so inventories with many stacks do not reallocate repeatedly.
        int capacity = Mathf.NextPowerOfTwo(Math.Max(count, 8));
        shown.Items = new int[capacity];
        shown.Stacks = new int[capacity];
        shown.Flags = new byte[capacity];
    }

    /// <summary>
    /// Items with no definition, or marked hidden, never enter the compared set.
    /// </summary>
    private static bool IsVisible(ItemIndex itemIndex)
    {
        var itemDef = ItemCatalog.GetItemDef(itemIndex);
        return itemDef != null && !itemDef.hidden;
    }

    /// <summary>
    /// The unsigned cast rejects negative and too-large ids in one comparison, reading them as zero
    /// stacks.
    /// </summary>
    private static int StackAt(int[] stacks, int itemId) =>
        stacks != null && (uint) itemId < (uint) stacks.Length ? stacks[itemId] : 0;

    private static byte FlagsAt(int[] rentals, int itemId, bool itemDisabled)
    {
        byte flags = 0;
        if (rentals != null && (uint) itemId < (uint) rentals.Length && rentals[itemId] > 0)
            flags |= RentalFlag;

        if (itemDisabled)
            flags |= DisabledFlag;

        return flags;
    }
}
