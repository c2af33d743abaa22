/*
 * The rest of Marks: favourite slot positions, kept in the player's custom data beside the sets
 * that Marks reads in Load, and a tooltip postfix that adds a hint line to a marked item.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace SortByQoL;

/// <summary>Marked things, and the borders drawn over the player's own
/// inventory grid.</summary>
internal static partial class Marks
{
    const string SlotKey = "SortByQoL.favSlots";
    /// <summary>
    /// Keyed by the "x:y" strings that Slot builds.
    /// </summary>
    static readonly HashSet<string> slots = new HashSet<string>();

    /// <summary>Whether an item's kind is marked.</summary>
    internal static bool IsFavouriteItem(ItemDrop.ItemData item)
    {
        Load();
        return items.Contains(item.m_shared.m_name);
    }

    internal static bool IsFavouriteSlot(Vector2i pos)
    {
        Load();
        return slots.Contains(Slot(pos));
    }

    private static string Slot(Vector2i pos)
    {
        // Column 2, row 3 becomes "2:3".
        return pos.x + ":" + pos.y;
    }

    internal static void ToggleSlot(Vector2i pos)
    {
        Load();
        // A failed Remove means the slot was unmarked, so it is added; toggling twice restores the
        // slot.
        if (!slots.Remove(Slot(pos))) slots.Add(Slot(pos));
        Save(SlotKey, slots);
    }

    /// <summary>Adds a colored hint line to the tooltip of a marked or
    /// trash-flagged item.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class TooltipPatch
    {
        static void Postfix(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
        {
            // Crafting and appended tooltips are left alone; a favourite hint takes precedence
            // over a trash hint.
            if (crafting || appending || item == null || Player.m_localPlayer == null) return;
            if (IsFavouriteItem(item)) __result += "\n<color=#FFD800>" + Texts.FavouriteHint + "</color>";
            else if (IsTrash(item)) __result += "\n<color=#800000>" + Texts.TrashHint + "</color>";
        }
    }
}
