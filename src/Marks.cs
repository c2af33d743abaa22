/*
 * Keeps four per-character sets of item names (favourite, keep, do-not-use, trash) and reads a
 * fifth, loot, mark from Loot.LootData by prefab name, then applies them through Harmony patches
 * on the game's inventory, drop and crafting code. Every lookup first calls Load, which reads the
 * sets again from the local player's custom data when that player differs from the last one read,
 * and every toggle writes its set straight back. Each grid update lays the grid's items out by
 * cell and shows or hides corner triangles and a trash frame per slot, both made only when first
 * needed. Mouse and gamepad clicks while marking go to Click, which opens the mark menu and keeps
 * the click from the game. Two counters, byHand and paying, are raised by prefixes and lowered by
 * finalizers around the game's click and crafting calls, and while they are above zero the drop,
 * count and remove patches act on favourites and do-not-use items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL
{
    // The item marks: what they are, how they are saved, how they are drawn and how they are set.
    internal static partial class Marks
    {
        /// <summary>
        /// The order matters: the value indexes Colours and the triangle arrays, and odd values are
        /// drawn pointing down.
        /// </summary>
        internal enum Kind { Favourite, Keep, NoUse, Loot }
        /// <summary>
        /// Must equal the number of Kind values, since Corner makes one triangle per index from 0
        /// to Kinds - 1 and Draw sets indexes 0 to 3.
        /// </summary>
        internal const int Kinds = 4;
        /// <summary>
        /// Keys in the player's custom data; each value holds the set's names joined by commas,
        /// with the favourites under the item key.
        /// </summary>
        private const string ItemKey = "SortByQoL.favItems";
        private const string KeepKey = "SortByQoL.keepItems";
        private const string NoUseKey = "SortByQoL.noUseItems";
        private const string TrashKey = "SortByQoL.trash";
        // The colour of each kind, the first one is also the star's.
        private static readonly Color[] Colours = { new Color32(255, 216, 0, 255), new Color32(255, 138, 30, 255), new Color32(63, 203, 74, 255), new Color32(0, 128, 255, 255) };
        /// <summary>
        /// Tint Draw gives the trash frame that Edge makes.
        /// </summary>
        private static readonly Color TrashItem = new Color32(128, 0, 0, 255);
        /// <summary>
        /// Names marked favourite, keep, do-not-use and trash, in that order; they hold the state
        /// of the player Load last read and change only through Load, Toggle and ToggleTrash.
        /// </summary>
        private static readonly HashSet<string> items = new HashSet<string>();
        private static readonly HashSet<string> keep = new HashSet<string>();
        private static readonly HashSet<string> noUse = new HashSet<string>();
        private static readonly HashSet<string> trash = new HashSet<string>();
        /// <summary>
        /// Compared by reference, so a new local player object makes Load read the sets again.
        /// </summary>
        private static Player loadedFor;
        /// <summary>
        /// When true, marking stays on without holding Alt, and Pad swallows the X button.
        /// </summary>
        internal static bool Toggled;
        // Size and spacing of the corner triangles.
        internal const float Side = 14f;
        internal const float High = 12f;
        /// <summary>
        /// Distance between triangle centres; with the offset of 7 used in Corner the centres fall
        /// at 7, 16, 25 and 34.
        /// </summary>
        internal const float Step = 9f;
        private const float Left = 3f;
        private const float Top = 3f;
        /// <summary>
        /// Loaded on first need; it stays null and loading is tried again next time if it fails.
        /// </summary>
        private static Sprite border;
        private static Sprite full;
        private static Sprite hollow;
        /// <summary>
        /// Triangle images per slot, indexed by Kind; entries whose slot was destroyed are pruned
        /// in Corner.
        /// </summary>
        private static readonly Dictionary<InventoryElement, Image[]> corners = new Dictionary<InventoryElement, Image[]>();
        // The items of the drawn grid by cell index, reused between frames.
        private static ItemDrop.ItemData[] cells = new ItemDrop.ItemData[0];
        // Set while the game handles a click on an item.
        private static int byHand;

        internal static Color StarColor => Colours[(int)Kind.Favourite];
        internal static Color Colour(Kind kind) => Colours[(int)kind];
        // Marking is on while toggled or while an Alt key is held.
        internal static bool Marking => Toggled || ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true);

        // The lists belong to a player, so they are read again whenever the local player changes.
        private static void Load()
        {
            Player player = Player.m_localPlayer;
            // Without a local player the sets keep their old contents; for the same player the
            // call returns at once, which keeps the frequent checks cheap.
            if (player == null || player == loadedFor)
            {
                return;
            }
            loadedFor = player;
            // Each Read clears its set first, so names of the previous character never carry over.
            Read(player, ItemKey, items);
            Read(player, KeepKey, keep);
            Read(player, NoUseKey, noUse);
            Read(player, TrashKey, trash);
            Read(player, SlotKey, slots);
            // A character saved before the keep list existed keeps its favourites.
            if (player.m_customData != null && !player.m_customData.ContainsKey(KeepKey))
            {
                // Copies every favourite into keep and writes the keep key, so this check is false
                // on later loads of the same character.
                foreach (string name in items)
                {
                    keep.Add(name);
                }
                Save(KeepKey, keep);
            }
        }

        private static void Read(Player player, string key, HashSet<string> into)
        {
            // Cleared even when the key is missing, so a character without that key gets an empty
            // set.
            into.Clear();
            if (player.m_customData != null && player.m_customData.TryGetValue(key, out string data))
            {
                // Empty pieces are dropped, so the text a,,b, reads as the two names a and b.
                foreach (string name in data.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    into.Add(name);
                }
            }
        }

        private static void Save(string key, HashSet<string> set)
        {
            // Writes to whoever is the local player now; without one, or without custom data, the
            // change stays in memory only.
            Player player = Player.m_localPlayer;
            if (player != null && player.m_customData != null)
            {
                // Sorted so the stored text depends only on the set's contents and not on hash
                // order; for names b and a the value is a,b.
                player.m_customData[key] = string.Join(",", set.OrderBy(s => s).ToArray());
            }
        }

        // The name is how the game itself tells one kind of item from another, everywhere it checks.
        internal static bool IsFavourite(ItemDrop.ItemData item)
        {
            // Each check reloads if the player changed, then looks the item up by its shared name.
            Load();
            return items.Contains(item.m_shared.m_name);
        }

        internal static bool IsKept(ItemDrop.ItemData item)
        {
            Load();
            return keep.Contains(item.m_shared.m_name);
        }

        internal static bool IsNoUse(string name)
        {
            Load();
            // Takes a bare name because CountItems and RemoveItem only hand over a name, which may
            // be null.
            return name != null && noUse.Contains(name);
        }

        internal static bool IsTrash(ItemDrop.ItemData item)
        {
            Load();
            return trash.Contains(item.m_shared.m_name);
        }

        // The prefab the item comes from, null when it has none.
        private static string Prefab(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab == null ? null : item.m_dropPrefab.name;
        }

        // The loot mark is offered only while the loot feature is on and the item has a prefab.
        internal static bool LootOffered(ItemDrop.ItemData item)
        {
            return SortByQoLPlugin.LootOn.Value && Prefab(item) != null;
        }

        internal static bool Has(Kind kind, ItemDrop.ItemData item)
        {
            // A null item or one without shared data carries no mark of any kind.
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            switch (kind)
            {
                case Kind.Favourite:
                    return IsFavourite(item);
                case Kind.Keep:
                    return IsKept(item);
                case Kind.NoUse:
                    return IsNoUse(item.m_shared.m_name);
                // The default branch serves Kind.Loot: the mark needs the loot feature on and a
                // prefab, and is then looked up by prefab name rather than item name.
                default:
                    return LootOffered(item) && Loot.LootData.Blocks(Prefab(item));
            }
        }

        // Quest items and items whose prefab is excluded from the catalog get no marks.
        internal static bool Markable(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_questItem)
            {
                return false;
            }
            string prefab = Prefab(item);
            // An item without a prefab can still be marked; it just never gets the loot mark.
            return prefab == null || !Loot.Catalog.Excluded(prefab);
        }

        internal static void Toggle(Kind kind, ItemDrop.ItemData item)
        {
            // Each branch flips membership: Remove returns false when the name was absent, and
            // only then is the name added.
            Load();
            string name = item.m_shared.m_name;
            switch (kind)
            {
                // Removing is always allowed, a trashed item cannot become a favourite.
                case Kind.Favourite:
                    if (!items.Remove(name))
                    {
                        if (trash.Contains(name))
                        {
                            Texts.Say(Texts.CantFavouriteTrash);
                            return;
                        }
                        items.Add(name);
                    }
                    Save(ItemKey, items);
                    break;
                case Kind.Keep:
                    if (!keep.Remove(name))
                    {
                        keep.Add(name);
                    }
                    Save(KeepKey, keep);
                    break;
                case Kind.NoUse:
                    if (!noUse.Remove(name))
                    {
                        noUse.Add(name);
                    }
                    Save(NoUseKey, noUse);
                    // Storage.Forget is called and the crafting panel is updated so requirement
                    // counts shown on screen follow the new do-not-use set at once.
                    Storage.Forget();
                    if (InventoryGui.instance != null)
                    {
                        InventoryGui.instance.UpdateCraftingPanel(false);
                    }
                    break;
                default:
                    // Loot marks are kept by prefab name; an item without a prefab is left as it
                    // is.
                    string prefab = Prefab(item);
                    if (prefab == null)
                    {
                        return;
                    }
                    if (Loot.LootData.Blocks(prefab))
                    {
                        Loot.LootData.Remove(prefab);
                    }
                    else if (Loot.LootData.Active < 0)
                    {
                        Texts.Say(Texts.LootOff);
                    }
                    else
                    {
                        Loot.LootData.Add(prefab);
                    }
                    break;
            }
        }

        internal static void ToggleTrash(ItemDrop.ItemData item)
        {
            Load();
            string name = item.m_shared.m_name;
            // Mirror of the favourite rule: unmarking trash always works, and neither toggle adds
            // a name that is already in the other set.
            if (!trash.Remove(name))
            {
                if (items.Contains(name))
                {
                    Texts.Say(Texts.CantFlagFavourite);
                    return;
                }
                trash.Add(name);
            }
            Save(TrashKey, trash);
        }

        // Triangles with soft edges, filled or hollow, made once and shared.
        internal static Sprite Triangle(bool filled)
        {
            // Returns the cached sprite when this variant was built before, otherwise builds it
            // below.
            if (filled ? full != null : hollow != null)
            {
                return filled ? full : hollow;
            }
            const int w = 56;
            const int h = 48;
            // Mip maps are on so the 56 by 48 texture stays smooth when shrunk to the 14 by 12
            // triangle size; HideAndDontSave keeps it out of scene saves and asset unloading.
            Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, true);
            texture.filterMode = FilterMode.Trilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            // Length of each slanted side, from a base corner to the apex at the top middle: the
            // square root of 48 * 48 + 28 * 28, about 55.6; dividing the cross products below by
            // it gives true pixel distances.
            float ramp = Mathf.Sqrt((h * h) + ((w / 2f) * (w / 2f)));
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    // The distance in pixels to the nearest side.
                    float side = Mathf.Min(py, Mathf.Min(((px * h) - (py * w / 2f)) / ramp, (((w - px) * h) - (py * w / 2f)) / ramp));
                    // A pixel centre half a pixel outside gets 0 and half a pixel inside gets 1,
                    // giving a one-pixel soft edge; a centre 0.2 px inside gets 0.7.
                    float alpha = Mathf.Clamp01(side + 0.5f);
                    // Band example: a pixel 3 px inside keeps full alpha, one 8 px inside gets 0.5
                    // and one 9 px inside gets 0.
                    if (!filled)
                    {
                        // The hollow one keeps only a band along the sides.
                        alpha *= Mathf.Clamp01(8.5f - side);
                    }
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // Apply(true) uploads the pixels and rebuilds the mip levels.
            texture.Apply(true);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            if (filled)
            {
                full = sprite;
            }
            else
            {
                hollow = sprite;
            }
            return sprite;
        }

        // The middle is measured from the bottom left of the parent.
        internal static Image MakeTriangle(Transform parent, Kind kind, Vector2 middle, float scale)
        {
            GameObject part = new GameObject("tri" + (int)kind, typeof(RectTransform)) { layer = parent.gameObject.layer };
            RectTransform rect = (RectTransform)part.transform;
            rect.SetParent(parent, false);
            // Anchored at the bottom left corner so anchoredPosition is the centre's offset from
            // it; in Corner's 12 px tall group, middle (7, 6) centres the first triangle 7 px in
            // and halfway up.
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // At scale 1 the triangle is 14 by 12, and the sprite is stretched to that size.
            rect.sizeDelta = new Vector2(Side, High) * scale;
            rect.anchoredPosition = middle;
            // Every second kind points down.
            rect.localScale = new Vector3(1f, (int)kind % 2 == 0 ? 1f : -1f, 1f);
            Image image = part.AddComponent<Image>();
            image.sprite = Triangle(true);
            image.color = Colour(kind);
            // Not a raycast target, so clicks still reach the slot underneath.
            image.raycastTarget = false;
            return image;
        }

        // A triangle per kind, made the first time a marked item is drawn in the slot; dead slots are dropped once more than 600 are held.
        private static Image[] Corner(InventoryElement element, bool make)
        {
            // A stored set is reused while its first image is alive; Unity's null check turns true
            // once that object is destroyed, and a new set is then made. A stored set is returned
            // even when make is false, so Draw can hide marks after an item leaves.
            if (corners.TryGetValue(element, out Image[] made) && made[0] != null)
            {
                return made;
            }
            // With no mark to show or no icon, nothing is made and null tells Draw there is
            // nothing to set.
            if (!make || element.m_icon == null)
            {
                return null;
            }
            // Destroyed slots compare equal to null in Unity; their keys are first copied to a
            // list, because the dictionary cannot change while its keys are enumerated.
            if (corners.Count > 600)
            {
                foreach (InventoryElement key in corners.Keys.Where(key => key == null).ToList())
                {
                    corners.Remove(key);
                }
            }
            RectTransform group = (RectTransform)new GameObject("SBQ_Marks", typeof(RectTransform)) { layer = element.gameObject.layer }.transform;
            group.SetParent(element.transform, false);
            // Anchored and pivoted at the top left, so the group starts Left px in and Top px down
            // from the slot's corner.
            group.anchorMin = group.anchorMax = new Vector2(0f, 1f);
            group.pivot = new Vector2(0f, 1f);
            group.anchoredPosition = new Vector2(Left, -Top);
            // 41 px wide: the last centre at 34 plus half of the 14 px side.
            group.sizeDelta = new Vector2(41f, High);
            // Right above the icon.
            if (element.m_icon.transform.parent == element.transform)
            {
                // Sibling order sets drawing order, so the icon's index + 1 draws the triangles
                // over the icon.
                group.SetSiblingIndex(element.m_icon.transform.GetSiblingIndex() + 1);
            }
            Image[] images = new Image[Kinds];
            for (int i = 0; i < Kinds; i++)
            {
                // Centres at x 7, 16, 25 and 34 for kinds 0 to 3, at y 6; kinds 1 and 3 are
                // flipped, so neighbours point up and down in turn and overlap by 5 px.
                images[i] = MakeTriangle(group, (Kind)i, new Vector2(i * Step + 7f, 6f), 1f);
            }
            corners[element] = images;
            return images;
        }

        // The items are first laid out by cell, then every slot of the grid is drawn once.
        private static void Draw(InventoryGrid grid)
        {
            InventoryGui gui = InventoryGui.instance;
            Inventory inventory = grid.m_inventory;
            // Only the player's grid and the container grid are drawn; other grids keep the game's
            // look.
            if (gui == null || inventory == null || Player.m_localPlayer == null || (grid != gui.m_playerGrid && grid != gui.m_containerGrid))
            {
                return;
            }
            // Compared by reference; only this inventory gets the trash frame.
            bool playersOwn = inventory == Player.m_localPlayer.GetInventory();
            int width = inventory.GetWidth();
            int count = grid.m_elements.Count;
            // Without a positive width no cell index can be computed.
            if (width <= 0)
            {
                return;
            }
            // The buffer only grows; after a large grid, smaller ones reuse it, and only the first
            // count entries are cleared and read.
            if (cells.Length < count)
            {
                cells = new ItemDrop.ItemData[count];
            }
            for (int i = 0; i < count; i++)
            {
                cells[i] = null;
            }
            foreach (ItemDrop.ItemData onBoard in inventory.GetAllItems())
            {
                // Row by row: at width 8, an item at x 3, y 2 lands in cell 2 * 8 + 3 = 19.
                // Positions outside the grid are skipped, and if two items share a cell the later
                // one from GetAllItems wins.
                int cell = (onBoard.m_gridPos.y * width) + onBoard.m_gridPos.x;
                if (onBoard.m_gridPos.x >= 0 && onBoard.m_gridPos.x < width && onBoard.m_gridPos.y >= 0 && cell < count)
                {
                    cells[cell] = onBoard;
                }
            }
            for (int index = 0; index < count; index++)
            {
                // Element and cell are paired by the same index.
                InventoryElement element = grid.m_elements[index];
                if (element == null)
                {
                    continue;
                }
                ItemDrop.ItemData item = cells[index];
                bool favourite = false;
                bool kept = false;
                bool leftOut = false;
                bool loot = false;
                // An empty cell leaves every flag false, which hides any triangles the slot
                // already has.
                if (item != null && item.m_shared != null)
                {
                    favourite = IsFavourite(item);
                    kept = IsKept(item);
                    leftOut = IsNoUse(item.m_shared.m_name);
                    loot = Has(Kind.Loot, item);
                }
                // make is true only when some mark is set, so slots that never showed a mark get
                // no triangle objects.
                Image[] made = Corner(element, favourite || kept || leftOut || loot);
                if (made != null)
                {
                    made[0].enabled = favourite;
                    made[1].enabled = kept;
                    made[2].enabled = leftOut;
                    made[3].enabled = loot;
                }
                // The trash frame only on the player's own inventory.
                if (playersOwn)
                {
                    bool trashed = item != null && item.m_shared != null && IsTrash(item);
                    // As with Corner, the frame is made only when needed but is found and hidden
                    // again later.
                    Image frame = Edge(element, trashed);
                    if (frame != null)
                    {
                        frame.color = TrashItem;
                        frame.enabled = trashed;
                    }
                }
            }
        }

        // The trash frame is a copy of the slot's queued image with our border sprite.
        private static Image Edge(InventoryElement element, bool make)
        {
            if (element.m_queued == null)
            {
                return null;
            }
            // The frame is a child named SBQ_Border of the queued image, so Find locates one made
            // on an earlier frame.
            Transform made = element.m_queued.transform.Find("SBQ_Border");
            if (made != null)
            {
                return made.GetComponent<Image>();
            }
            if (!make)
            {
                return null;
            }
            if (border == null)
            {
                border = Pictures.Load("border");
            }
            if (border == null)
            {
                return null;
            }
            // The copy takes the queued image's settings; its copied children are destroyed, and
            // since Destroy takes effect at the end of the frame the loop still visits every
            // child.
            Image image = UnityEngine.Object.Instantiate(element.m_queued, element.m_queued.transform.parent);
            foreach (Transform leftover in image.transform)
            {
                UnityEngine.Object.Destroy(leftover.gameObject);
            }
            image.name = "SBQ_Border";
            // Moved under the queued image with its world position kept, so it overlays that image
            // and Find locates it by name next time.
            image.transform.SetParent(element.m_queued.transform);
            image.sprite = border;
            image.raycastTarget = false;
            return image;
        }

        // A click while marking opens our menu. False when the click is left to the game.
        private static bool Click(InventoryGrid grid, Vector2i pos)
        {
            InventoryGui gui = InventoryGui.instance;
            // The click is left to the game when there is no UI, the grid is not one of the two
            // drawn grids, an item is being dragged, the player is missing or teleporting, or
            // marking is off.
            if (gui == null || (grid != gui.m_playerGrid && grid != gui.m_containerGrid) || gui.m_dragGo != null || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting() || !Marking)
            {
                return false;
            }
            Inventory inventory = grid.m_inventory;
            // Positions outside the inventory and empty cells also go to the game.
            if (inventory == null || pos.x < 0 || pos.y < 0 || pos.x >= inventory.GetWidth() || pos.y >= inventory.GetHeight())
            {
                return false;
            }
            ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);
            if (item == null)
            {
                return false;
            }
            // An item that cannot be marked still takes the click away from the game.
            if (!Markable(item))
            {
                return true;
            }
            // Returning true makes the patches below skip the game's handler.
            MarkMenu.Open(gui, grid, pos, item);
            return true;
        }

        // A counter and not a bool, because these calls run inside one another.
        internal static void Paying(bool on)
        {
            // Each true call must be matched by a false one; extra false calls stop at zero
            // instead of going negative.
            paying += on ? 1 : -1;
            if (paying < 0)
            {
                paying = 0;
            }
        }

        // Above zero while a recipe or a piece is checked or paid for, then do-not-use items are not counted or taken.
        private static int paying;

        /// <summary>
        /// True only inside a paying scope, for a named item marked do-not-use and asked of the
        /// local player's own inventory; containers and other inventories count as usual.
        /// </summary>
        private static bool Spared(Inventory inventory, string name)
        {
            if (paying <= 0 || name == null)
            {
                return false;
            }
            Player player = Player.m_localPlayer;
            return player != null && inventory == player.GetInventory() && IsNoUse(name);
        }

        /// <summary>
        /// Shared prefix body: raises paying and records in __state, which Harmony hands to the
        /// matching finalizer, that it did so.
        /// </summary>
        private static void Enter(out bool __state)
        {
            paying++;
            __state = true;
        }

        /// <summary>
        /// Harmony finalizers run even when the patched method throws, so the counter is lowered on
        /// that exit too; a false __state means no raise happened, so nothing is lowered.
        /// </summary>
        private static void Leave(bool __state)
        {
            if (__state && paying > 0)
            {
                paying--;
            }
        }

        /// <summary>
        /// Runs after the game updates a grid's GUI, so the marks follow the same frame's layout.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        internal static class DrawPatch
        {
            /// <summary>
            /// A failure that repeats every frame is logged only the first time, while drawing is
            /// still tried each frame.
            /// </summary>
            private static bool told;

            private static void Postfix(InventoryGrid __instance)
            {
                try
                {
                    Draw(__instance);
                }
                catch (Exception error)
                {
                    if (!told)
                    {
                        told = true;
                        SortByQoLPlugin.Log.LogError("Drawing the item marks failed: " + error);
                    }
                }
            }
        }

        // A click of either button, the slot is read where the game reads it.
        [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
        internal static class LeftPatch
        {
            /// <summary>
            /// Returning false skips the game's handler when Click took the click.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
            {
                return !Click(__instance, __instance.GetButtonPos(clickHandler.gameObject));
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "OnRightDown")]
        internal static class RightPatch
        {
            /// <summary>
            /// The parameter keeps the game method's own name, since Harmony matches arguments by
            /// name: element here, clickHandler in OnLeftDown.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, UIInputHandler element)
            {
                return !Click(__instance, __instance.GetButtonPos(element.gameObject));
            }
        }

        // The gamepad: every button read in this method is passed through Pad, which can swallow it.
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
        internal static class PadPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Every call to ZInput.GetButtonDown(string) in UpdateGamepad is rewritten; if
                // that method is not found, the code passes through unchanged.
                MethodInfo down = AccessTools.DeclaredMethod(typeof(ZInput), "GetButtonDown", new[] { typeof(string) });
                MethodInfo ours = AccessTools.DeclaredMethod(typeof(PadPatch), nameof(Pad));
                foreach (CodeInstruction code in instructions)
                {
                    if (down == null || !code.Calls(down))
                    {
                        yield return code;
                        continue;
                    }
                    // The button name is kept, the getter's result is passed with it and the grid to ours.
                    CodeInstruction keep = new CodeInstruction(OpCodes.Dup);
                    // The labels move to the Dup, so a branch that jumped to the call now lands on
                    // the Dup, and the stack holds name and result at the call on every path.
                    keep.labels.AddRange(code.labels);
                    code.labels.Clear();
                    yield return keep;
                    yield return code;
                    // After the call the stack holds the button name and its result; ldarg_0 adds
                    // the grid UpdateGamepad runs on, and Pad's bool takes the original result's
                    // place.
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, ours);
                }
            }

            private static bool Pad(string button, bool pressed, InventoryGrid grid)
            {
                InventoryGui gui = InventoryGui.instance;
                // Presses that did not happen, and presses on another grid or one whose UI group
                // is not active, pass through unchanged.
                if (!pressed || gui == null || (grid != gui.m_playerGrid && grid != gui.m_containerGrid) || grid.m_uiGroup == null || !grid.m_uiGroup.IsActive)
                {
                    return pressed;
                }
                // The d-pad is ignored on the player's own grid.
                if (grid == gui.m_playerGrid && button.StartsWith("JoyDPad", StringComparison.Ordinal))
                {
                    return false;
                }
                // A acts as a click on the selected slot and is swallowed when Click handled it.
                if (button == "JoyButtonA")
                {
                    return !Click(grid, grid.m_selected);
                }
                // While marking is toggled on, X is swallowed; every other button passes through.
                return !(button == "JoyButtonX" && Toggled);
            }
        }

        // The menu is updated along with the inventory and closed when it fails.
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        internal static class TickPatch
        {
            private static bool told;

            private static void Postfix(InventoryGui __instance)
            {
                try
                {
                    MarkMenu.Tick(__instance);
                }
                catch (Exception error)
                {
                    // Closed before logging, so a broken menu does not fail again on every frame.
                    MarkMenu.Close();
                    if (!told)
                    {
                        told = true;
                        SortByQoLPlugin.Log.LogError("The menu of the item marks failed: " + error);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        internal static class HidePatch
        {
            private static void Postfix()
            {
                // The menu is closed whenever the inventory is hidden.
                MarkMenu.Close();
            }
        }

        // A favourite is not dropped by hand, neither by clicking nor by dragging it out.
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        internal static class HandClickPatch
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(out bool __state)
            {
                // Counts entries into the click handler, nested ones included; DropPatch blocks
                // favourites only while this is above zero.
                byHand++;
                __state = true;
            }

            private static void Finalizer(bool __state)
            {
                // The finalizer runs even if the handler throws, so the count always drops again
                // after the click.
                if (__state && byHand > 0)
                {
                    byHand--;
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
        internal static class HandDragPatch
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(InventoryGui __instance, ref bool __runOriginal)
            {
                // Does nothing if an earlier prefix already skipped the original, or unless a
                // favourite is being dragged.
                if (!__runOriginal || __instance.m_dragGo == null || __instance.m_dragItem == null || __instance.m_dragItem.m_shared == null || !IsFavourite(__instance.m_dragItem))
                {
                    return;
                }
                Texts.Say(Texts.CantDropFavourite);
                // Setting __runOriginal to false skips the game's drop outside.
                __runOriginal = false;
            }
        }

        // Only drops made by the local player's click are stopped, the game's own drops go on.
        [HarmonyPatch(typeof(Humanoid), "DropItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) })]
        internal static class DropPatch
        {
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // The drop goes ahead outside a click, for other characters and for items that are
                // not favourites.
                if (byHand <= 0 || __instance != Player.m_localPlayer || item == null || item.m_shared == null || !IsFavourite(item))
                {
                    return true;
                }
                Texts.Say(Texts.CantDropFavourite);
                // Callers receive false as DropItem's result, and returning false skips the game's
                // drop.
                __result = false;
                return false;
            }
        }

        // The calls during which a recipe or a piece is checked, shown or paid for.
        [HarmonyPatch(typeof(Player), "HaveRequirementItems", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        internal static class ScopeRecipe
        {
            // High priority places this prefix ahead of other prefixes, so the scope is already
            // open while those run.
            [HarmonyPriority(Priority.High)]
            private static void Prefix(out bool __state)
            {
                Enter(out __state);
            }

            private static void Finalizer(bool __state)
            {
                Leave(__state);
            }
        }

        /// <summary>
        /// The same scope, around the search for the first required item.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
        internal static class ScopeFirst
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(out bool __state)
            {
                Enter(out __state);
            }

            private static void Finalizer(bool __state)
            {
                Leave(__state);
            }
        }

        /// <summary>
        /// The same scope, around checking a building piece's requirements.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        internal static class ScopePiece
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(out bool __state)
            {
                Enter(out __state);
            }

            private static void Finalizer(bool __state)
            {
                Leave(__state);
            }
        }

        /// <summary>
        /// The same scope, around taking resources from the inventory.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        internal static class ScopeConsume
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(out bool __state)
            {
                Enter(out __state);
            }

            private static void Finalizer(bool __state)
            {
                Leave(__state);
            }
        }

        /// <summary>
        /// The same scope around showing a requirement, so the amount on screen leaves do-not-use
        /// items out as well.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        internal static class ScopeShown
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(out bool __state)
            {
                Enter(out __state);
            }

            private static void Finalizer(bool __state)
            {
                Leave(__state);
            }
        }

        /// <summary>
        /// The same scope, around the crafting action itself.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        internal static class ScopeCraft
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(out bool __state)
            {
                Enter(out __state);
            }

            private static void Finalizer(bool __state)
            {
                Leave(__state);
            }
        }

        // Within those calls a do-not-use item counts as none and is not removed.
        [HarmonyPatch(typeof(Inventory), "CountItems", new[] { typeof(string), typeof(int), typeof(bool) })]
        internal static class CountPatch
        {
            private static bool Prefix(Inventory __instance, string name, ref int __result)
            {
                if (!Spared(__instance, name))
                {
                    return true;
                }
                // A result of 0 makes the game see none of that item in the player's inventory, so
                // a requirement it alone could meet is not met.
                __result = 0;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        internal static class RemovePatch
        {
            private static bool Prefix(Inventory __instance, string name)
            {
                // Returning false skips the removal, so paying takes no do-not-use items from the
                // player's inventory.
                return !Spared(__instance, name);
            }
        }
    }
}
