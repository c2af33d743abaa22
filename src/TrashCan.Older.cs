/*
 * Supplies English or Polish interface texts and a trash can in the inventory window. Texts picks
 * each string from the game's selected language at the moment it is read, and shows centre-screen
 * messages to the local player. TrashCan clones the armour display into a clickable can. Use only
 * records a wish; a Harmony postfix on UpdateItemDrag then runs Carry after the game's drag
 * handling, which toggles the trash flag, destroys the item at once, or opens a confirmation
 * copied from the split dialog. The static wish and dialog fields allow one pending request and
 * one open dialog at a time, and hiding the inventory clears both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SortByQoL;

/// <summary>
/// The trash can, placed below the armor display.
/// Dropping a dragged item on it asks before destroying it (items flagged as
/// trash go at once); while marking, it toggles the trash flag instead.
/// Clicking it with nothing in hand offers to remove every flagged item
/// outside the hotkey bar.
/// </summary>
internal static class TrashCan
{
    /// <summary>
    /// Item destroys the dragged item, Flag toggles its trash flag, Flagged removes every flagged
    /// item, None means nothing is pending.
    /// </summary>
    private enum Wish { None, Item, Flag, Flagged }

    /// <summary>
    /// Set by Use and consumed once by Carry; while it is not None, further calls to Use are
    /// ignored.
    /// </summary>
    private static Wish wish;
    /// <summary>
    /// Stays set once built, so Build runs its work only once and Visible is a no-op until then.
    /// </summary>
    private static GameObject can;
    /// <summary>
    /// Non-null while a confirmation is open; it blocks new wishes and new dialogs until Close.
    /// </summary>
    private static GameObject dialog;
    /// <summary>
    /// Loaded once and reused for the can icon and for the confirmation that removes flagged items.
    /// </summary>
    private static Sprite picture;

    internal static bool Asking => dialog != null;

    internal static void Visible(bool on)
    {
        // SetActive is called only when the state actually changes.
        if (can != null && can.activeSelf != on) can.SetActive(on);
    }

    internal static void Build(InventoryGui gui)
    {
        if (can != null) return;

        var armor = gui.m_player.Find("Armor");
        // If the player panel has no "Armor" child, no can is built.
        if (armor == null) return;

        // The clone keeps the armour display's layout and style; placing it right after the armour
        // keeps it next to it in drawing order.
        can = UnityEngine.Object.Instantiate(armor.gameObject, gui.m_player);
        can.name = "SBQ_Trash";
        can.transform.SetSiblingIndex(armor.GetSiblingIndex() + 1);
        ((RectTransform)can.transform).anchoredPosition -= new Vector2(0, 78);

        // If the load returns null, the cloned armour icon is left in place.
        if (picture == null) picture = Pictures.Load("trash");

        var label = can.transform.Find("ac_text");
        if (label != null)
        {
            var text = label.GetComponent<TMP_Text>();
            if (text != null)
            {
                text.text = Texts.Trash;
                text.color = new Color32(255, 216, 0, 255);
            }
            ((RectTransform)label).sizeDelta -= new Vector2(9, 0);
        }

        var icon = can.transform.Find("armor_icon");
        if (icon != null && picture != null) icon.GetComponent<Image>().sprite = picture;

        // an invisible button over the copy makes it clickable
        var button = new GameObject("SBQ_TrashButton", typeof(RectTransform)) { layer = can.layer };
        var rect = button.GetComponent<RectTransform>();
        rect.SetParent(can.transform, false);
        rect.sizeDelta = new Vector2(70, 74);
        button.AddComponent<Image>().color = Color.clear;
        // A click passes fromKey as false, so with an empty hand it can ask to remove all flagged
        // items, which a key press cannot.
        button.AddComponent<Button>().onClick.AddListener(() => Use(false));
    }

    /// <summary>Files a wish that is carried out after the next drag update</summary>
    internal static void Use(bool fromKey)
    {
        var gui = InventoryGui.instance;
        // Nothing happens while the trash can is switched off in the config.
        if (gui == null || !SortByQoLPlugin.TrashOn.Value) return;
        if (dialog != null || wish != Wish.None) return;

        // Nothing is destroyed here; Carry acts after the next drag update, once the game's own
        // drop handling has run.
        if (gui.m_dragGo != null)
        {
            wish = Marks.Marking ? Wish.Flag : Wish.Item;
            return;
        }

        // a click with nothing in hand asks to remove the flagged items
        if (!fromKey && !Marks.Marking) wish = Wish.Flagged;
    }

    internal static void Close()
    {
        // Called on accept, on cancel and when the inventory is hidden, so no stale wish or dialog
        // outlives the window.
        wish = Wish.None;
        if (dialog != null) UnityEngine.Object.Destroy(dialog);
        dialog = null;
    }

    /// <summary>
    /// Runs right after the drag and drop code has had its say, and acts on
    /// the item still in hand.
    /// </summary>
    private static void Carry(InventoryGui gui)
    {
        if (dialog != null || wish == Wish.None) return;

        var asked = wish;
        // The wish is cleared before any check that can return, so each request is acted on at
        // most once.
        wish = Wish.None;

        var player = Player.m_localPlayer;
        if (player == null) return;

        var item = gui.m_dragItem;
        var from = gui.m_dragInventory;
        var amount = gui.m_dragAmount;

        // nothing in hand: offer to remove everything flagged for quick trashing
        if (item == null)
        {
            // Only a Flagged wish reaches this prompt; an Item or Flag wish whose drag ended in
            // the meantime does nothing.
            if (asked == Wish.Flagged && Flagged(player).Any())
                Ask(picture, Texts.QuickTrash, "", RemoveFlagged);
            return;
        }

        // If the drag code already moved the item out of its source inventory, nothing is done.
        if (from == null || !from.ContainsItem(item)) return;

        if (asked == Wish.Flag)
        {
            Marks.ToggleTrash(item);
            return;
        }

        if (asked != Wish.Item) return;

        // items in the hotkey bar and favourites are never trashed
        var worn = from == player.GetInventory();

        // Row 0 of the player's inventory is the hotkey bar, and its items are refused here.
        if (worn && item.m_gridPos.y == 0)
        {
            Texts.Say(Texts.CantTrashHotbar);
            return;
        }

        if ((worn && Marks.IsFavouriteSlot(item.m_gridPos)) || Marks.IsFavouriteItem(item))
        {
            Texts.Say(Texts.CantTrashFavourite);
            return;
        }

        // Items already flagged as trash are destroyed without a confirmation.
        if (Marks.IsTrash(item))
        {
            Destroy(gui, from, item, amount);
            return;
        }

        // The dialog shows the dragged amount against the stack limit, for example "20/50"; the
        // captured Destroy runs only if the player accepts.
        Ask(item.GetIcon(), Localization.instance.Localize(item.m_shared.m_name),
            amount + "/" + item.m_shared.m_maxStackSize, () => Destroy(gui, from, item, amount));
    }

    private static void Destroy(InventoryGui gui, Inventory from, ItemDrop.ItemData item, int amount)
    {
        var player = Player.m_localPlayer;
        // Rechecked because Destroy can run later from the dialog, after the item may have moved.
        if (player == null || !from.ContainsItem(item)) return;

        // items in a chest someone else holds have to go through your own inventory
        if (!Chest.ChestShare.MayDestroy(from))
        {
            Texts.Say(Texts.ThroughInventory);
            return;
        }

        // A whole stack is unequipped before removal; a partial drag takes only that amount, so 20
        // out of a stack of 50 leaves 30.
        if (amount >= item.m_stack)
        {
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);
            from.RemoveItem(item);
        }
        else
        {
            from.RemoveItem(item, amount);
        }

        // Empties the hand and refreshes crafting, since the available materials have changed.
        gui.SetupDragItem(null, null, 0);
        gui.UpdateCraftingPanel();
    }

    /// <summary>
    /// Keeps rows 1 up to the grid height and columns within the width, which skips the hotkey bar
    /// and anything outside the grid, then drops favourites and unflagged items.
    /// </summary>
    private static IEnumerable<ItemDrop.ItemData> Flagged(Player player)
        => player.GetInventory().GetAllItems()
            .Where(i => i.m_gridPos.y >= 1 &&
                        i.m_gridPos.y < player.GetInventory().GetHeight() &&
                        i.m_gridPos.x < player.GetInventory().GetWidth())
            .Where(i => !Marks.IsFavourite(i) && Marks.IsTrash(i));

    private static void RemoveFlagged()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;

        // ToList takes a snapshot first, so items are not removed from the inventory while it is
        // being enumerated.
        foreach (var item in Flagged(player).ToList())
        {
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);
            player.GetInventory().RemoveItem(item);
        }

        InventoryGui.instance.SetupDragItem(null, null, 0);
        InventoryGui.instance.UpdateCraftingPanel();
    }

    /// <summary>
    /// Borrows a copy of the game's own split window, with its slider hidden,
    /// as the confirmation dialog.
    /// </summary>
    private static void Ask(Sprite icon, string name, string amount, Action yes)
    {
        var gui = InventoryGui.instance;
        // Returns without a dialog if the split window is missing or a confirmation is already
        // open.
        if (gui == null || gui.m_splitDialog == null || dialog != null) return;

        // The copy sits beside the game's split window, so it looks the same while the original
        // stays untouched.
        var copy = UnityEngine.Object.Instantiate(gui.m_splitDialog.gameObject, gui.m_splitDialog.transform.parent);
        var split = copy.GetComponent<SplitDialog>();
        dialog = copy;

        // Close runs before yes, so the dialog state is cleared even if the action throws.
        split.SplitAccepted += () => { Close(); yes(); };
        split.SplitCanceled += Close;

        if (icon != null) split.UpdateIcon(icon, name);
        // The slider is hidden, so the amount shown is only the text set below, empty for flagged
        // removal.
        split.m_splitSlider.gameObject.SetActive(false);

        copy.SetActive(true);
        // Last sibling draws on top of the rest of the inventory window.
        copy.transform.SetAsLastSibling();

        split.m_splitAmount.text = amount;
        split.m_splitIconName.text = name;

        // the OK button becomes the trash button
        var yesText = split.m_splitOkButton.GetComponentInChildren<TMP_Text>(true);
        if (yesText != null)
        {
            yesText.text = Texts.Trash;
            yesText.color = new Color(1f, 0.2f, 0.1f);
        }

        // the heading is the topmost text that is neither a field nor on a button
        TMP_Text heading = null;
        // Searches inactive texts too and keeps the one highest on screen.
        foreach (var text in copy.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == split.m_splitAmount || text == split.m_splitIconName) continue;
            if (text.GetComponentInParent<Button>(true) != null) continue;

            if (heading == null || text.transform.position.y > heading.transform.position.y)
                heading = text;
        }

        if (heading != null)
        {
            // Keeps an all-caps heading in capitals; an empty heading counts as not capitalised.
            var caps = heading.text.Length > 0 && heading.text == heading.text.ToUpperInvariant();
            heading.text = caps ? Texts.DestroyItem.ToUpperInvariant() : Texts.DestroyItem;
        }
        else
        {
            SortByQoLPlugin.Log.LogWarning("Trash can: the heading of the split window was not found; it still reads as the game's.");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateItemDrag))]
    internal static class DragPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // A failure clears the wish, so it is not retried on every drag update, and the
            // exception does not reach the game's update.
            try { Carry(__instance); }
            catch (Exception e) { wish = Wish.None; SortByQoLPlugin.Log.LogError("Trashing failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class HidePatch
    {
        /// <summary>
        /// Closing the inventory dismisses the confirmation and drops any pending wish.
        /// </summary>
        private static void Postfix() => Close();
    }
}
