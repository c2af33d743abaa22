/*
 * Shows a small menu over the inventory grid that marks or unmarks an item or sends it to the
 * trash can, answered by clicking a row or by gamepad buttons read in Tick. Open builds the menu
 * once per InventoryGui, keeps the item and its inventory in static fields, lays out the rows with
 * Refresh and puts the panel beside the item's slot with Place. Choose and Close both clear the
 * kept item, and Tick closes the menu once the item leaves its inventory, a drag starts or the
 * screen hides. A full-screen clear cover under the panel closes it on any click that misses a
 * row.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Skin = SortByQoL.Loot.Skin;
using UI = SortByQoL.Loot.UI;

namespace SortByQoL
{
    // Asks what an item is marked as, or whether it goes.
    // Sign left, words right.
    internal static class MarkMenu
    {
        /// <summary>
        /// Width is each row's width; the panel adds Edge on both sides, so it is 228 wide.
        /// </summary>
        private const float Width = 220f;
        private const float Row = 32f;
        private const float Edge = 4f;
        /// <summary>
        /// Centre x of the sign from the row's left, used by both triangles and the can; WordsAt
        /// keeps the words clear of it.
        /// </summary>
        private const float SignAt = 19f;
        private const float SignScale = 1.25f;
        private const float WordsAt = 36f;
        /// <summary>
        /// Row index of the trash choice; rows 0 to 3 are cast straight to Marks.Kind, so their
        /// order follows that enum.
        /// </summary>
        private const int Destroy = 4;
        private const int Count = 5;
        private const float CanSide = 18f;

        /// <summary>
        /// The InventoryGui the menu was last built under; Open rebuilds when a different one
        /// comes.
        /// </summary>
        private static InventoryGui builtFor;
        private static RectTransform root;
        private static RectTransform panel;
        private static Inventory inventory;
        private static ItemDrop.ItemData item;
        private static readonly Button[] rows = new Button[Count];
        private static readonly Image[] signs = new Image[Count];
        private static readonly Image[] rims = new Image[Count];
        private static readonly TMP_Text[] words = new TMP_Text[Count];
        /// <summary>
        /// Each row's text colour as the copied button had it, put back when the mark is off.
        /// </summary>
        private static readonly Color[] plain = new Color[Count];
        internal static bool IsOpen { get { return root != null && root.gameObject.activeSelf; } }
        /// <summary>
        /// Scratch for GetWorldCorners, refilled three times in Place, so each value must be read
        /// before the next fill.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Row the pad's orange rim is on; reset to the top row on each Open.
        /// </summary>
        private static int chosen;
        private static int openedAt;
        /// <summary>
        /// True only while Tick reads pad buttons; PadTaken reads false for that time.
        /// </summary>
        internal static bool Reading;
        // ZInput is asked once a frame. This menu and the grid under it both ask.
        private static int padFrame = -1;
        private static bool padOn;

        // The grid reads this before its own turn: while a menu is up, Valheim's
        // buttons are the menu's, not the player's to move.
        internal static bool PadTaken { get { return IsOpen && !Reading && PadNow(); } }

        // Also while it is being read, lest it call the input system again inside.
        private static bool padAsking;

        /// <summary>
        /// Asks the input system at most once per frame and returns the cached answer on later
        /// calls that frame; a call made while the ask is under way gets false rather than asking
        /// again.
        /// </summary>
        private static bool PadNow()
        {
            if (padAsking) return false;
            if (padFrame == Time.frameCount) return padOn;
            padAsking = true;
            try
            {
                padOn = ZInput.IsGamepadActive();
                padFrame = Time.frameCount;
            }
            finally
            {
                padAsking = false;
            }
            return padOn;
        }

        /// <summary>
        /// Label for a mark row; any kind not named here, Loot included, gets the loot text.
        /// </summary>
        private static string Words(Marks.Kind kind)
        {
            switch (kind)
            {
                case Marks.Kind.Favourite: return Texts.MarkFavourite;
                case Marks.Kind.Keep: return Texts.MarkKeep;
                case Marks.Kind.NoUse: return Texts.MarkNoUse;
                default: return Texts.MarkLoot;
            }
        }

        /// <summary>
        /// Creates the menu under the gui's inventory root, dropping any earlier copy first. The
        /// centred 20000 square root covers the whole screen with a clear Image so clicks outside
        /// the panel land on MenuCatcher; the panel's top-left pivot is what Place lines up with
        /// the slot. Ends hidden.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            builtFor = gui;
            Transform screen = gui.m_inventoryRoot != null ? gui.m_inventoryRoot : gui.transform;
            GameObject catcher = new GameObject("SBQ_MarkMenu", typeof(RectTransform));
            catcher.layer = screen.gameObject.layer;
            root = (RectTransform)catcher.transform;
            root.SetParent(screen, false);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(20000f, 20000f);

            Image cover = catcher.AddComponent<Image>();
            cover.color = Color.clear;
            catcher.AddComponent<MenuCatcher>();

            panel = UI.Rect("panel", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            panel.pivot = new Vector2(0f, 1f);
            UI.Picture(panel, Skin.Box(6), new Color(0f, 0f, 0f, 0.88f), true);

            for (int k = 0; k < Count; k++)
            {
                // A copy per pass: a for loop's k is one variable for all passes, so a delegate
                // capturing k would see 5 by the time a row is clicked.
                int at = k;
                Marks.Kind what = (Marks.Kind)k;
                Button row = Buttons.Copy(gui, panel, "row" + k,
                    k == Destroy ? Texts.MarkDestroy : Words(what), delegate { Choose(at); });
                RectTransform rowRect = (RectTransform)row.transform;
                rowRect.pivot = new Vector2(0f, 1f);
                rowRect.anchorMin = rowRect.anchorMax = new Vector2(0f, 1f);
                rowRect.sizeDelta = new Vector2(Width, Row);
                rowRect.localScale = Vector3.one;

                // What Valheim drew on it has to go; its buttons are dialogue ones and the
                // height it puts the word at is nowhere near this.
                TMP_Text text = row.GetComponentInChildren<TMP_Text>(true);
                // With no text on the copied button, words[k] stays null; Refresh checks for that.
                if (text != null)
                {
                    RectTransform t = text.rectTransform;
                    t.anchorMin = Vector2.zero;
                    t.anchorMax = Vector2.one;
                    t.offsetMin = new Vector2(WordsAt, 0f);
                    t.offsetMax = new Vector2(-6f, 0f);
                    text.alignment = TextAlignmentOptions.MidlineLeft;
                    plain[k] = text.color;
                }
                rows[k] = row;
                words[k] = text;
                // Destroy gets the can, the marks their triangle.
                signs[k] = k == Destroy ? Can(row.transform) : Marks.MakeTriangle(row.transform,
                    what, new Vector2(SignAt, 16f), SignScale);
                // A hard black edge behind the can. Below the rim, so it shows through
                // rather than over.
                if (k == Destroy)
                    UI.Picture(UI.Fill("black", row.transform, 1f, 1f, 1f, 1f),
                        Skin.Rim(6), Black, false);
                // The orange rim marks the pad's choice and starts hidden; Refresh and Tick light
                // it only on chosen while a pad is active.
                rims[k] = UI.Picture(UI.Fill("rim", row.transform, 1f, 1f, 1f, 1f),
                    Skin.Rim(6), Skin.Orange, false);
                rims[k].enabled = false;
                row.gameObject.SetActive(true);
            }
            root.gameObject.SetActive(false);
        }

        private static readonly Color Black = new Color(0f, 0f, 0f, 1f);

        /// <summary>
        /// Trash can picture for the Destroy row, 18 square at the triangles' spot, not taking
        /// clicks so the row's button gets them.
        /// </summary>
        private static Image Can(Transform row)
        {
            GameObject holder = new GameObject("can", typeof(RectTransform));
            holder.layer = row.gameObject.layer;
            RectTransform at = (RectTransform)holder.transform;
            at.SetParent(row, false);
            at.anchorMin = at.anchorMax = Vector2.zero;
            at.pivot = new Vector2(0.5f, 0.5f);
            at.sizeDelta = new Vector2(CanSide, CanSide);
            at.anchoredPosition = new Vector2(SignAt, 16f);
            Image image = holder.AddComponent<Image>();
            image.sprite = TrashCan.Picture;
            image.raycastTarget = false;
            return image;
        }

        // The loot row is only on offer where the item allows it.
        private static bool Shown(int k) { return k == Destroy || k != (int)Marks.Kind.Loot || Marks.LootOffered(item); }

        /// <summary>
        /// Shows only the rows Shown allows and stacks them from the top with no gaps. With the
        /// loot row hidden, the four left sit at y -4, -36, -68 and -100 and the panel is 228 by
        /// 136; with all five it is 228 by 168. A marked row gets the lit triangle and its kind's
        /// colour.
        /// </summary>
        private static void Refresh()
        {
            int rows_ = 0;
            bool pad = ZInput.IsGamepadActive();
            for (int k = 0; k < Count; k++)
            {
                bool shown = Shown(k);
                if (rows[k].gameObject.activeSelf != shown)
                    rows[k].gameObject.SetActive(shown);
                if (!shown) continue;
                ((RectTransform)rows[k].transform).anchoredPosition = new Vector2(Edge, -Edge - rows_ * Row);
                rows_++;
                rims[k].enabled = pad && chosen == k;
                if (k == Destroy)
                {
                    if (words[k] != null) { words[k].text = Texts.MarkDestroy; words[k].color = plain[k]; }
                    continue;
                }
                bool on = Marks.Has((Marks.Kind)k, item);
                signs[k].sprite = Marks.Triangle(on);
                if (words[k] != null)
                {
                    words[k].text = Words((Marks.Kind)k);
                    words[k].color = on ? Marks.Colour((Marks.Kind)k) : plain[k];
                }
            }
            panel.sizeDelta = new Vector2(Width + Edge * 2f, rows_ * Row + Edge * 2f);
        }

        /// <summary>
        /// Order matters: Refresh sizes the panel before Place reads its corners, and
        /// SetAsLastSibling draws the menu above the rest of the screen so its cover gets clicks
        /// first.
        /// </summary>
        internal static void Open(InventoryGui gui, InventoryGrid grid, Vector2i pos, ItemDrop.ItemData of)
        {
            // root == null also holds once Unity has destroyed the object.
            if (builtFor != gui || root == null) Build(gui);
            inventory = grid.m_inventory;
            item = of;
            chosen = 0;
            openedAt = Time.frameCount;
            root.SetAsLastSibling();
            root.gameObject.SetActive(true);
            Refresh();
            Place(grid, pos);
            UITooltip.HideTooltip();
        }

        private static void Place(InventoryGrid grid, Vector2i pos)
        {
            // Slots are stored row by row: with a width of 8, pos (3,2) is element 19. An index
            // off the list or an empty slot centres the panel instead.
            int index = pos.y * grid.m_inventory.GetWidth() + pos.x;
            if (index < 0 || index >= grid.m_elements.Count || grid.m_elements[index] == null)
            {
                panel.position = root.position;
                return;
            }
            // Beside the item that was clicked, its top at the item's top.
            RectTransform element = (RectTransform)grid.m_elements[index].transform;
            element.GetWorldCorners(corners);
            // World corners run bottom-left, top-left, top-right, bottom-right; the panel's
            // top-left goes at the slot's top-right.
            Vector3 topLeft = corners[1];
            Vector3 topRight = corners[2];
            panel.position = topRight;

            // ...and held inside the screen, like every popup here: an item near the
            // bottom or right would otherwise lose its own row to the edge.
            Canvas canvas = root.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            panel.GetWorldCorners(corners);
            float width = corners[2].x - corners[1].x;
            float panelRight = corners[2].x, panelBottom = corners[0].y;
            ((RectTransform)canvas.rootCanvas.transform).GetWorldCorners(corners);
            Vector3 at = panel.position;
            // Past the canvas's right edge, the panel moves to the slot's left side, ending at the
            // slot's left x; past the bottom, it is raised by just the overshoot. Top and left are
            // not checked.
            if (panelRight > corners[2].x) at.x = topLeft.x - width;
            if (panelBottom < corners[0].y) at.y += corners[0].y - panelBottom;
            panel.position = at;
        }

        internal static void Close()
        {
            // Clears the item and inventory even when already hidden, so a later Choose or Tick
            // finds nothing to act on.
            if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
            item = null;
            inventory = null;
        }

        // What the answer was aimed at has to still be there when it comes: an answer
        // that lands a frame late must not change what it lands on.
        private static void Choose(int row)
        {
            // Kept before Close clears them; closing first shuts the menu whatever the outcome,
            // and the checks below run on the kept values.
            ItemDrop.ItemData asked = item;
            Inventory bag = inventory;
            Close();
            // The item must still be in the same inventory and markable, else the answer is
            // dropped.
            if (asked == null || bag == null || !bag.ContainsItem(asked) || !Marks.Markable(asked)) return;
            if (row == Destroy)
            {
                TrashCan.AskFor(InventoryGui.instance, bag, asked);
                return;
            }
            Marks.Toggle((Marks.Kind)row, asked);
        }

        /// <summary>
        /// Does nothing while the menu is shut; otherwise closes it on a lost item, a drag or a
        /// hidden screen, and handles pad input.
        /// </summary>
        internal static void Tick(InventoryGui gui)
        {
            if (!IsOpen) return;
            // Let go of what it was about rather than answer for it: the item gone
            // from its inventory, something being dragged, or the screen shutting.
            if (item == null || inventory == null || !inventory.ContainsItem(item)
                || gui.m_dragGo != null || !InventoryGui.IsVisible())
            {
                Close();
                return;
            }

            // With a pad, the input system is read here, and an answer is the pad's
            // own button. B is ESC's, which Valheim's own dialogues close on too.
            bool pad = ZInput.IsGamepadActive();
            // The frame check skips the frame Open ran in, so a press in that frame is not taken
            // as an answer.
            if (pad && Time.frameCount > openedAt)
            {
                Reading = true;
                bool up, down, ok, cancel;
                try
                {
                    up = ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp");
                    down = ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown");
                    ok = ZInput.GetButtonDown("JoyButtonA");
                    cancel = ZInput.GetButtonDown("JoyButtonB");
                }
                finally { Reading = false; }
                // In one frame, cancel wins over ok and ok over moving; with up and down together,
                // down wins.
                if (cancel) { Close(); return; }
                if (ok) { Choose(chosen); return; }
                if (up || down)
                {
                    for (int step = 1; step <= Count; step++)
                    {
                        // Steps round with wrap, skipping hidden rows: from row 0 going up, (-1 %
                        // 5 + 5) % 5 is 4, the Destroy row. The five steps reach every row, and
                        // Destroy is always shown, so the loop always lands on a shown row.
                        int at = ((chosen + (down ? step : -step)) % Count + Count) % Count;
                        if (Shown(at)) { chosen = at; break; }
                    }
                }
            }
            // Rims follow chosen every tick, and all go off once the pad is no longer active.
            for (int k = 0; k < Count; k++) rims[k].enabled = pad && chosen == k;
        }
    }

    // What is not a row goes back to the grid. A menu that can only be left by answering is a trap.
    public sealed class MenuCatcher : MonoBehaviour, IPointerDownHandler
    {
        /// <summary>
        /// Any press on the screen cover, outside the rows, closes the menu with no answer given.
        /// </summary>
        public void OnPointerDown(PointerEventData data) { MarkMenu.Close(); }
    }
}
