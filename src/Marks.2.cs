/*
 * Keeps three sets of marks for the local player: favourite item names, favourite slot positions
 * and trash item names. They are stored in the player's custom data as sorted, comma-joined
 * strings. Every query first calls Load, which reads all three sets again only when the local
 * player object changes. Harmony patches on the inventory grid let mouse clicks and gamepad A and
 * X toggle marks while marking. After each grid update, Draw colours a border on each slot of the
 * player's own inventory, and a tooltip postfix adds a hint line. An item name can be favourite or
 * trash, never both.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL;

/// <summary>Marked things, and the borders drawn over the player's own
/// inventory grid.</summary>
internal static class Marks
{
    const string ItemKey = "SortByQoL.favItems";
    const string SlotKey = "SortByQoL.favSlots";
    const string TrashKey = "SortByQoL.trash";
    /// <summary>
    /// Keyed by the shared item name, so every item of that kind carries the mark.
    /// </summary>
    static readonly HashSet<string> items = new HashSet<string>();
    /// <summary>
    /// Keyed by the "x:y" strings that Slot builds.
    /// </summary>
    static readonly HashSet<string> slots = new HashSet<string>();
    static readonly HashSet<string> trash = new HashSet<string>();
    /// <summary>
    /// Compared by reference, so a new local player object triggers a fresh read.
    /// </summary>
    static Player loadedFor;
    /// <summary>
    /// Loaded on first draw and tried again while it stays null.
    /// </summary>
    static Sprite border;

    /// <summary>The color of a marked item.</summary>
    internal static Color StarColor { get { return FavItem; } }

    /// <summary>Whether a click marks instead of acting: the toggle is on or
    /// Alt is held.</summary>
    internal static bool Marking { get { return Toggled || ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt); } }
    internal static bool Toggled;

    private static readonly Color FavItem = new Color32(0xFF, 0xD8, 0x00, 0xFF);
    private static readonly Color FavItemOnSlot = new Color32(0x80, 0xAC, 0x80, 0xFF);
    private static readonly Color FavSlot = new Color32(0x00, 0x80, 0xFF, 0xFF);
    private static readonly Color TrashItem = new Color32(0x80, 0x00, 0x00, 0xFF);
    private static readonly Color TrashOnSlot = new Color32(0x00, 0x00, 0x00, 0xFF);

    /// <summary>Gets the stored lists for the current player, and reads every
    /// list again when the player changes.</summary>
    private static void Load()
    {
        Player player = Player.m_localPlayer;
        // The casts to object force plain reference comparison instead of Unity's overloaded
        // equality.
        if (player == null || (object)player == (object)loadedFor) return;
        loadedFor = player;
        Read(player, ItemKey, items);
        Read(player, SlotKey, slots);
        Read(player, TrashKey, trash);
    }

    /// <summary>Fills a set from the comma separated string stored under a key.</summary>
    private static void Read(Player player, string key, HashSet<string> into)
    {
        // Clearing first stops one character's marks carrying over to the next; a missing key
        // leaves the set empty.
        into.Clear();
        string text;
        if (!player.m_customData.TryGetValue(key, out text)) return;
        // Empty entries are dropped, so "a,,b" reads as two names.
        foreach (string name in text.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            into.Add(name);
        }
    }

    /// <summary>Stores a set under a key for the character's file.</summary>
    private static void Save(string key, HashSet<string> set)
    {
        Player player = Player.m_localPlayer;
        // Sorting makes the same set always give the same string. With no local player the change
        // stays in memory and is not stored.
        if (player != null) player.m_customData[key] = string.Join(",", set.OrderBy(s => s).ToArray());
    }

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

    /// <summary>Whether an item counts as marked, either as one of its kind or
    /// as one parked on a marked slot.</summary>
    internal static bool IsFavourite(ItemDrop.ItemData item)
    {
        return IsFavouriteItem(item) || IsFavouriteSlot(item.m_gridPos);
    }

    internal static bool IsTrash(ItemDrop.ItemData item)
    {
        Load();
        return trash.Contains(item.m_shared.m_name);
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

    /// <summary>Marks an item by name, or unmarks it if it was already marked.</summary>
    internal static void ToggleFavouriteItem(ItemDrop.ItemData item)
    {
        Load();
        string name = item.m_shared.m_name;
        // Unmarking always works. A trash-flagged name is refused with a message, and nothing is
        // saved.
        if (items.Remove(name)) { }
        else if (trash.Contains(name)) { Texts.Say(Texts.CantFavouriteTrash); return; }
        else items.Add(name);
        Save(ItemKey, items);
    }

    internal static void ToggleTrash(ItemDrop.ItemData item)
    {
        Load();
        string name = item.m_shared.m_name;
        // Mirrors ToggleFavouriteItem: a favourite name cannot be flagged as trash.
        if (trash.Remove(name)) { }
        else if (items.Contains(name)) { Texts.Say(Texts.CantFlagFavourite); return; }
        else trash.Add(name);
        Save(TrashKey, trash);
    }

    /// <summary>Draws after UpdateGui has settled the elements.</summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class DrawPatch
    {
        static void Postfix(InventoryGrid __instance, Player player) => Draw(__instance, player);
    }

    [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
    internal static class LeftPatch
    {
        /// <summary>
        /// Returning false from a prefix skips the game's handler, so a click that Click takes
        /// never reaches the grid.
        /// </summary>
        static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
            => !Click(__instance, __instance.GetButtonPos(clickHandler.gameObject), true);
    }

    [HarmonyPatch(typeof(InventoryGrid), "OnRightDown")]
    internal static class RightPatch
    {
        static bool Prefix(InventoryGrid __instance, UIInputHandler element)
            => !Click(__instance, __instance.GetButtonPos(element.gameObject), false);
    }

    /// <summary>Every GetButtonDown read in the grid's gamepad update goes through
    /// Pad, which gets the button name, the press and the grid.</summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
    internal static class PadPatch
    {
        /// <summary>
        /// Each call to GetButtonDown(string) is wrapped. Dup copies the button name before the
        /// call, the call leaves its bool above that copy, Ldarg_0 pushes the grid, and Pad turns
        /// the three into the bool the original code then uses. Labels move onto the Dup so jumps
        /// still land before the copy. If the method is not found, the code passes through
        /// unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var down = AccessTools.DeclaredMethod(typeof(ZInput), nameof(ZInput.GetButtonDown), new System.Type[] { typeof(string) });
            var ours = AccessTools.DeclaredMethod(typeof(PadPatch), nameof(Pad));
            foreach (var code in instructions)
            {
                if (down == null || !code.Calls(down)) { yield return code; continue; }
                var mine = new CodeInstruction(OpCodes.Dup);
                mine.labels.AddRange(code.labels);
                code.labels.Clear();
                yield return mine;
                yield return code;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, ours);
            }
        }

        /// <summary>The press as the grid sees it. On the focused player grid,
        /// D-pad presses are held back, and A or X is held back when a mark took
        /// it; everything else passes.</summary>
        static bool Pad(string button, bool pressed, InventoryGrid grid)
        {
            var gui = InventoryGui.instance;
            // Releases, other grids and an inactive or missing UI group pass through untouched.
            if (!pressed || gui == null || grid != gui.m_playerGrid || grid.m_uiGroup == null || !grid.m_uiGroup.IsActive)
                return pressed;
            if (button.StartsWith("JoyDPad", System.StringComparison.Ordinal)) return false;
            // A acts as a left click and X as a right click on the selected slot.
            if (button == "JoyButtonA") return !Click(grid, grid.m_selected, true);
            return button != "JoyButtonX" || !Click(grid, grid.m_selected, false);
        }
    }

    /// <summary>While marking, a left click marks the item's kind and a right
    /// click marks the slot; true when the click was taken.</summary>
    private static bool Click(InventoryGrid grid, Vector2i pos, bool left)
    {
        InventoryGui gui = InventoryGui.instance;
        // Only the player's own grid, and never while an item is being dragged.
        if (gui == null || grid != gui.m_playerGrid || gui.m_dragGo != null) return false;
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()) return false;
        if (!Marking) return false;
        var inventory = grid.m_inventory;
        // Guards gamepad selections and click positions that fall outside the grid.
        if (pos.x < 0 || pos.y < 0 || pos.x >= inventory.GetWidth() || pos.y >= inventory.GetHeight()) return false;
        if (!left)
        {
            ToggleSlot(pos);
            return true;
        }
        var hit = inventory.GetItemAt(pos.x, pos.y);
        // A left click on an empty slot is not taken, so the game handles it as usual.
        if (hit == null) return false;
        ToggleFavouriteItem(hit);
        return true;
    }

    /// <summary>Colors each slot's border by its marks, on the local player's own
    /// inventory only.</summary>
    private static void Draw(InventoryGrid grid, Player player)
    {
        Inventory inventory = grid.m_inventory;
        // Reference checks limit borders to the local player's own inventory, not chests or other
        // players.
        if (player == null || (object)player != (object)Player.m_localPlayer || (object)inventory != (object)player.GetInventory()) return;
        if (border == null) border = Pictures.Load("border");
        if (border == null) return;
        int width = inventory.GetWidth();
        int height = inventory.GetHeight();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                InventoryElement element = Element(grid, x, y, width);
                if (element == null) continue;
                var item = inventory.GetItemAt(x, y);
                bool onSlot = IsFavouriteSlot(new Vector2i(x, y));
                // A favourite item beats trash. A slot mark alone uses FavSlot, and a favourite or
                // trash item on a marked slot gets its own on-slot colour.
                var marking = FavSlot;
                bool show = onSlot;
                if (item != null && IsFavouriteItem(item))
                {
                    marking = onSlot ? FavItemOnSlot : FavItem;
                    show = true;
                }
                else if (item != null && IsTrash(item))
                {
                    marking = onSlot ? TrashOnSlot : TrashItem;
                    show = true;
                }
                // With show false, Edge returns only an existing border to switch off and builds
                // nothing.
                Image edge = Edge(element, show);
                if (edge == null) continue;
                edge.color = marking;
                edge.enabled = show;
            }
        }
    }

    private static InventoryElement Element(InventoryGrid grid, int x, int y, int width)
    {
        // Elements are stored row by row: with width 8, x 2 and y 1 give index 10. Anything out of
        // range gives null.
        int i = y * width + x;
        return i >= 0 && i < grid.m_elements.Count ? grid.m_elements[i] : null;
    }

    /// <summary>Borders go on a copy of the element's queued image, under it, so
    /// they sit over its icon and scale with its panel. Built only once a mark
    /// needs to show, so a player with no marks gets nothing.</summary>
    private static Image Edge(InventoryElement element, bool make)
    {
        if (element.m_queued == null) return null;
        Transform done = element.m_queued.transform.Find("SBQ_Border");
        if (done != null) return done.GetComponent<Image>();
        if (!make) return null;
        // The copy starts beside the queued image and is then reparented under it, so it is drawn
        // after it. Its children are destroyed so only the image is left, and it is found again by
        // name on later calls.
        Image link = Object.Instantiate(element.m_queued, element.m_queued.transform.parent);
        foreach (Transform child in link.transform) Object.Destroy(child.gameObject);
        link.name = "SBQ_Border";
        link.transform.SetParent(element.m_queued.transform);
        link.sprite = border;
        // Clicks pass through the border to the slot beneath.
        link.raycastTarget = false;
        return link;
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
