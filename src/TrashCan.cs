/*
 * Adds a trash slot beside the armour readout in the inventory screen and destroys items through a
 * copy of the game's split dialog. A click or key press only records a pending request in wish.
 * The postfix on UpdateItemDrag reads the current drag state and carries that request out. Only
 * one confirmation dialog exists at a time, held in dialog. Close clears both the dialog and any
 * pending request, and hiding the inventory calls Close. Hotbar-row and favourite items are
 * refused before anything is removed.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SortByQoL.Chest;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL;

internal static class TrashCan
{
    /// <summary>
    /// Kinds of pending request: destroy the dragged item, toggle its trash mark, or offer to
    /// remove every marked item.
    /// </summary>
    private enum Wish { None, Item, Flag, Flagged }

    /// <summary>
    /// Set by Use and read and reset by Carry, so a request waits until the next drag update.
    /// </summary>
    private static Wish wish;

    private static GameObject can;

    private static GameObject dialog;

    private static Sprite picture;

    internal static Sprite Picture
    {
        get
        {
            if (picture == null) picture = Pictures.Load("trash");
            return picture;
        }
    }

    /// <summary>
    /// Asks to destroy the whole stack (item.m_stack). Does nothing while a dialog is already open
    /// or when the item is no longer in the given inventory.
    /// </summary>
    internal static void AskFor(InventoryGui gui, Inventory from, ItemDrop.ItemData item)
    {
        if (gui == null || Player.m_localPlayer == null || dialog != null
            || from is null || item is null || !from.ContainsItem(item)) return;
        if (Protected(from, item)) return;
        Question(gui, from, item, item.m_stack);
    }

    private static bool Protected(Inventory from, ItemDrop.ItemData item)
    {
        // Row 0 of the player's own inventory is the hotbar; row 0 of any other inventory is not
        // protected here.
        if (from == Player.m_localPlayer.GetInventory() && item.m_gridPos.y == 0)
        {
            Texts.Say(Texts.CantTrashHotbar);
            return true;
        }
        if (Marks.IsFavourite(item))
        {
            Texts.Say(Texts.CantTrashFavourite);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The amount line reads, for example, "5/20" for 5 items with a maximum stack of 20.
    /// </summary>
    private static void Question(InventoryGui gui, Inventory from, ItemDrop.ItemData item, int amount) =>
        Ask(item.GetIcon(), Localization.instance.Localize(item.m_shared.m_name),
            $"{amount}/{item.m_shared.m_maxStackSize}", () =>
                Destroy(gui, from, item, amount));

    internal static bool Asking => dialog != null;

    internal static void Visible(bool on)
    {
        if (can != null && can.activeSelf != on) can.SetActive(on);
    }

    /// <summary>
    /// Runs once. It copies the Armor element, places the copy right after it and moves it 78 units
    /// lower. With no Armor child, can stays null and Visible does nothing.
    /// </summary>
    internal static void Build(InventoryGui gui)
    {
        if (can != null) return;
        var armor = gui.m_player.Find("Armor");
        if (armor == null) return;

        can = Object.Instantiate(armor.gameObject, gui.m_player);
        can.name = "SBQ_Trash";
        can.transform.SetSiblingIndex(armor.GetSiblingIndex() + 1);
        ((RectTransform)can.transform).anchoredPosition -= new Vector2(0f, 78f);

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
            ((RectTransform)label).sizeDelta -= new Vector2(9f, 0f);
        }

        var icon = can.transform.Find("armor_icon");
        if (icon != null && picture != null) icon.GetComponent<Image>().sprite = picture;

        // A transparent image of 70 by 74 over the copy gives the Button its click area while
        // showing nothing.
        var button = new GameObject("SBQ_TrashButton", typeof(RectTransform)) { layer = can.layer };
        var rect = button.GetComponent<RectTransform>();
        rect.SetParent(can.transform, false);
        rect.sizeDelta = new Vector2(70f, 74f);
        button.AddComponent<Image>().color = Color.clear;
        button.AddComponent<Button>().onClick.AddListener(() => Use(false));
    }

    /// <summary>
    /// Only records a request. While an item is dragged, marking mode toggles its trash mark;
    /// otherwise the item is destroyed. With nothing dragged, a click (not the key) outside marking
    /// mode asks to clear marked items. A request already pending blocks any new one.
    /// </summary>
    internal static void Use(bool fromKey)
    {
        var gui = InventoryGui.instance;
        if (gui == null || !SortByQoLPlugin.TrashOn.Value || dialog != null || wish != Wish.None) return;
        if (gui.m_dragGo != null)
        {
            wish = Marks.Marking ? Wish.Flag : Wish.Item;
        }
        else if (!fromKey && !Marks.Marking)
            wish = Wish.Flagged;
    }

    internal static void Close()
    {
        wish = Wish.None;
        if (dialog != null) Object.Destroy(dialog);
        dialog = null;
    }

    /// <summary>
    /// Resets wish before acting, so an early return or a failure does not repeat the request on
    /// the next update.
    /// </summary>
    private static void Carry(InventoryGui gui)
    {
        if (dialog != null || wish == Wish.None) return;
        var request = wish;
        wish = Wish.None;
        var player = Player.m_localPlayer;
        if (player == null) return;

        var item = gui.m_dragItem;
        var from = gui.m_dragInventory;
        var amount = gui.m_dragAmount;

        if (item is null)
        {
            if (request == Wish.Flagged && Flagged(player).Any())
                Ask(picture, Texts.QuickTrash, "", RemoveFlagged);
            return;
        }

        // The drag may still point at an item that has since been moved or removed.
        if (from is null || !from.ContainsItem(item)) return;

        if (request == Wish.Flag)
        {
            Marks.ToggleTrash(item);
            return;
        }

        if (request != Wish.Item) return;
        if (Protected(from, item)) return;
        // Items marked as trash skip the prompt and lose the dragged amount at once.
        if (Marks.IsTrash(item)) Destroy(gui, from, item, amount);
        else Question(gui, from, item, amount);
    }

    /// <summary>
    /// Re-checks that from still holds the item, because the prompt may be accepted after the item
    /// has moved. An amount at or above the stack unequips and removes the whole item. A smaller
    /// amount removes only that count, so dragging 3 of 10 leaves 7. The drag is then cleared.
    /// </summary>
    private static void Destroy(InventoryGui gui, Inventory from, ItemDrop.ItemData item, int amount)
    {
        if (Player.m_localPlayer == null || !from.ContainsItem(item)) return;
        if (!ChestShare.MayDestroy(from))
        {
            Texts.Say(Texts.ThroughInventory);
            return;
        }
        if (amount >= item.m_stack)
        {
            Player.m_localPlayer.RemoveEquipAction(item);
            Player.m_localPlayer.UnequipItem(item, false);
            from.RemoveItem(item);
        }
        else
        {
            from.RemoveItem(item, amount);
        }
        gui.SetupDragItem(null, null, 0);
        gui.UpdateCraftingPanel(false);
    }

    /// <summary>
    /// Takes marked items from row 1 down within the grid bounds, leaving out Eqqs slots and
    /// favourites. The query is lazy, so RemoveFlagged copies it with ToList before removing
    /// anything.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<ItemDrop.ItemData> Flagged(Player player)
    {
        var inventory = player.GetInventory();
        return inventory.GetAllItems().Where(i =>
            i.m_gridPos.y >= 1 && i.m_gridPos.y < inventory.GetHeight()
            && i.m_gridPos.x < inventory.GetWidth()
            && !Eqqs.IsSlot(inventory, i.m_gridPos)
            && !Marks.IsFavourite(i)
            && Marks.IsTrash(i));
    }

    private static void RemoveFlagged()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var item in Flagged(player).ToList())
        {
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);
            player.GetInventory().RemoveItem(item);
        }
        InventoryGui.instance.SetupDragItem(null, null, 0);
        InventoryGui.instance.UpdateCraftingPanel(false);
    }

    /// <summary>
    /// Clones the split dialog and hides its slider. Accepting closes the clone first and then runs
    /// yes; cancelling only closes. dialog is set right after cloning, so Asking reports true at
    /// once.
    /// </summary>
    private static void Ask(Sprite icon, string name, string amount, System.Action yes)
    {
        var gui = InventoryGui.instance;
        if (gui == null || gui.m_splitDialog == null || dialog != null) return;

        var clone = Object.Instantiate(gui.m_splitDialog.gameObject, gui.m_splitDialog.transform.parent);
        var split = clone.GetComponent<SplitDialog>();
        dialog = clone;
        split.SplitAccepted += () => { Close(); yes(); };
        split.SplitCanceled += Close;

        if (icon != null) split.UpdateIcon(icon, name);
        split.m_splitSlider.gameObject.SetActive(false);

        clone.SetActive(true);
        clone.transform.SetAsLastSibling();
        split.m_splitAmount.text = amount;
        split.m_splitIconName.text = name;

        var ok = split.m_splitOkButton.GetComponentInChildren<TMP_Text>(true);
        if (ok != null)
        {
            ok.text = Texts.Trash;
            ok.color = new Color(1f, 0.2f, 0.1f);
        }

        // The heading is the highest text that is neither the amount, the name, nor inside a
        // button. It stays in capitals if the game's heading was all capitals.
        TMP_Text heading = null;
        foreach (var text in clone.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == split.m_splitAmount || text == split.m_splitIconName) continue;
            if (text.GetComponentInParent<Button>(true) != null) continue;
            if (heading == null || text.transform.position.y > heading.transform.position.y) heading = text;
        }
        if (heading != null)
        {
            var upper = heading.text.Length > 0 && heading.text == heading.text.ToUpperInvariant();
            heading.text = upper ? Texts.DestroyItem.ToUpperInvariant() : Texts.DestroyItem;
        }
        else
        {
            SortByQoLPlugin.Log.LogWarning("Trash can: the heading of the split window was not found; it still reads as the game's.");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    internal static class DragPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // A thrown error resets wish, so a failed request is not retried on every update.
            try { Carry(__instance); }
            catch (System.Exception error)
            {
                wish = Wish.None;
                SortByQoLPlugin.Log.LogError("Trashing failed: " + error);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class HidePatch
    {
        private static void Postfix() => Close();
    }
}
