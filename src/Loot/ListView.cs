/*
 * Builds a scroll rect on the given area: a masked viewport, a top-anchored content rectangle and
 * an auto-hiding scrollbar on the right. Set turns row heights into top offsets and sizes the
 * content. Every scroll change calls Refresh, which keeps rows only for indices near the viewport.
 * Rows come from the create callback per kind and return to per-kind stacks when they leave the
 * view. bind fills a row for its index whenever the row is placed, and again on Rebind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL.Loot
{
    // A scrolling list with its own scrollbar. Only the rows in view exist; rows that leave the view
    // are kept per kind and reused.
    internal sealed class ListView
    {
        /// <summary>
        /// The viewport is narrowed by this width plus a 4-unit gap, which leaves room for the bar.
        /// </summary>
        private const float BarW = 8f;

        private readonly RectTransform viewport;
        private readonly RectTransform content;
        private readonly ScrollRect scroll;
        /// <summary>
        /// Called with a kind and the content rectangle only when no pooled row of that kind is
        /// free.
        /// </summary>
        private readonly Func<int, RectTransform, RectTransform> create;
        private readonly Action<RectTransform, int> bind;
        /// <summary>
        /// Viewport height, used both for the visible window and for clamping the kept scroll
        /// position.
        /// </summary>
        private readonly float height;

        /// <summary>
        /// Top offset of each row from the top of the content, as a running sum of the heights.
        /// </summary>
        private readonly List<float> tops = new List<float>();
        private readonly List<float> heights = new List<float>();
        private readonly List<int> kinds = new List<int>();
        private readonly Dictionary<int, RectTransform> shown = new Dictionary<int, RectTransform>();
        private readonly Dictionary<int, Stack<RectTransform>> pools = new Dictionary<int, Stack<RectTransform>>();
        /// <summary>
        /// Records each row's kind when it is created, so Release knows which stack it belongs to.
        /// </summary>
        private readonly Dictionary<RectTransform, int> kindOf = new Dictionary<RectTransform, int>();

        internal ListView(RectTransform area, float width, float height, float sensitivity,
            Func<int, RectTransform, RectTransform> create, Action<RectTransform, int> bind)
        {
            this.create = create;
            this.bind = bind;
            this.height = height;
            scroll = area.gameObject.AddComponent<ScrollRect>();

            viewport = UI.Top("view", area, 0, 0, width - BarW - 4, height);
            // A transparent image gives the empty parts of the viewport a raycast target, so wheel
            // and drag events reach the scroll rect.
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            viewport.gameObject.AddComponent<RectMask2D>();
            content = UI.Rect("content", viewport, new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, Vector2.zero);
            // With a top pivot and top anchors, anchoredPosition.y is the distance scrolled down
            // from the top, which Refresh and Set depend on.
            content.pivot = new Vector2(0.5f, 1);

            var bar = UI.Top("bar", area, width - BarW, 0, BarW, height);
            var track = bar.gameObject.AddComponent<Image>();
            track.sprite = Skin.Box(4);
            track.type = Image.Type.Sliced;
            track.color = new Color(0, 0, 0, 0.45f);
            var slide = UI.Rect("slide", bar, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var handle = UI.Rect("handle", slide, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var grip = handle.gameObject.AddComponent<Image>();
            grip.sprite = Skin.Box(4);
            grip.type = Image.Type.Sliced;
            grip.color = new Color(1f, 0.63f, 0.235f, 0.75f);
            var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = grip;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;

            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = sensitivity;
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // A tooltip would stay where it was while the rows move under the pointer.
            scroll.onValueChanged.AddListener(_ => { UITooltip.HideTooltip(); Refresh(); });
        }

        // Sets the rows by height and kind. Unless top is set, the scroll position is kept as far as
        // the new list allows.
        internal void Set(List<float> rowHeights, List<int> rowKinds, bool top)
        {
            // Rows are released before the lists change, because every index is about to take a
            // new meaning.
            Clear();
            heights.Clear(); heights.AddRange(rowHeights);
            kinds.Clear(); kinds.AddRange(rowKinds);
            tops.Clear();
            var sum = 0f;
            // For example, heights 30, 20 and 40 give tops 0, 30 and 50, and a content height of
            // 90.
            foreach (var h in heights) { tops.Add(sum); sum += h; }
            var keep = content.anchoredPosition.y;
            content.sizeDelta = new Vector2(0, sum);
            // For example, with a viewport height of 100 and a total of 500, a kept offset of 450
            // is clamped to 400. A total of 90 clamps any offset to 0.
            content.anchoredPosition = new Vector2(0, top ? 0 : Mathf.Clamp(keep, 0, Mathf.Max(0, sum - height)));
            Refresh();
        }

        // The rows keep their place, so after the list is changed under them they are filled again.
        internal void Rebind()
        {
            // Row objects, kinds and positions are left alone, so this fits only when the count,
            // heights and kinds are unchanged. Otherwise Set is needed.
            foreach (var kv in shown) bind(kv.Value, kv.Key);
        }

        private void Clear()
        {
            foreach (var kv in shown) Release(kv.Value);
            shown.Clear();
        }

        private void Release(RectTransform row)
        {
            row.gameObject.SetActive(false);
            var kind = kindOf[row];
            if (!pools.TryGetValue(kind, out var pool)) pools[kind] = pool = new Stack<RectTransform>();
            pool.Push(row);
        }

        private void Refresh()
        {
            // The window reaches 4 units above and 4 below the viewport. For example, at offset
            // 100 with height 300, rows touching 96 to 404 are kept.
            var top = content.anchoredPosition.y - 4;
            var bottom = top + height + 8;
            var drop = new List<int>();
            foreach (var kv in shown)
                if (tops[kv.Key] + heights[kv.Key] < top || tops[kv.Key] > bottom) drop.Add(kv.Key);
            foreach (var i in drop) { Release(shown[i]); shown.Remove(i); }
            for (var i = 0; i < tops.Count; i++)
            {
                // Rows above the window are skipped, shown rows are kept, and the loop stops at
                // the first row below the window because tops only grow.
                if (tops[i] + heights[i] < top) continue;
                if (shown.ContainsKey(i)) continue;
                if (tops[i] > bottom) break;
                RectTransform row;
                if (pools.TryGetValue(kinds[i], out var pool) && pool.Count > 0) row = pool.Pop();
                else { row = create(kinds[i], content); kindOf[row] = kinds[i]; }
                // A pooled row may have served another index with another height, so its anchors,
                // size and position are reset each time it is placed.
                row.anchorMin = new Vector2(0, 1); row.anchorMax = new Vector2(1, 1);
                row.pivot = new Vector2(0.5f, 1);
                row.sizeDelta = new Vector2(0, heights[i]);
                row.anchoredPosition = new Vector2(0, -tops[i]);
                row.gameObject.SetActive(true);
                shown[i] = row;
                bind(row, i);
            }
        }
    }
}
