/*
 * Takes over the local player's pickup messages and shows them as a list of rows in the Hud's
 * bottom-right corner, one per item name with a running total. MessagePatch calls Add and skips
 * the game's message; Add builds the view on first use, merges repeats into one row, moves it to
 * the bottom and caps the count. A PickupListFade on the view calls Tick every frame, which fades
 * all rows together from the time of the latest pickup and removes them when it runs out or the
 * list is switched off. Rows are kept oldest first in a shared static list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL
{
    /// <summary>
    /// Shows the local player's pickups as a fading list on the Hud, one row
    /// per item with its running amount.
    /// </summary>
    internal static class PickupList
    {
        private const int MaxLines = 12;
        /// <summary>
        /// Seconds after the latest pickup before rows are removed; the last Fade seconds ramp
        /// alpha down, e.g. at 2.6 s remaining is 0.4 and alpha 0.5.
        /// </summary>
        private const float Shown = 3f;
        private const float Fade = 0.8f;
        private const float Width = 250f;
        private const float LineHeight = 24f;
        private const float Right = 40f;
        private const float Bottom = 110f;
        private const float FontSize = 15f;
        /// <summary>
        /// 2 * 24 + 19 = 67.
        /// </summary>
        private const float AmountWidth = 2 * LineHeight + 19f;
        private static readonly Color AmountColour = new Color(0.95f, 0.9f, 0.75f);

        private sealed class Line
        {
            public string Name;
            public int Amount;
            public GameObject Root;
            public CanvasGroup Group;
            public TMP_Text Count;
        }

        /// <summary>
        /// One timestamp for all rows, so any new pickup keeps the whole list visible.
        /// </summary>
        private static float since;
        private static GameObject view;
        private static TMP_FontAsset font;
        private static readonly List<Line> lines = new List<Line>();

        /// <summary>One row per item name; a repeated pickup adds to its row and moves it to the end.</summary>
        private static void Add(ItemDrop.ItemData item, int amount)
        {
            // Unity's null check is also true once the view has been destroyed, and Build then
            // clears the stale rows.
            if (view == null)
                Build();
            string name = Localization.instance.Localize(item.m_shared.m_name);
            // Rows are matched on the localized name, so items with the same shown name share a
            // row.
            Line line = lines.FirstOrDefault(l => l.Name == name);
            if (line != null)
                lines.Remove(line);
            else
                line = Make(name, item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0 ? item.GetIcon() : null);
            line.Amount += amount;
            line.Count.text = "x" + line.Amount;
            since = Time.unscaledTime;
            lines.Add(line);
            // Index 0 is the oldest row.
            while (lines.Count > MaxLines)
                Drop(0);
            Place();
        }

        private static void Build()
        {
            lines.Clear();
            view = new GameObject("SortByQoL_PickupList", typeof(RectTransform));
            view.layer = Hud.instance.m_rootObject.layer;
            RectTransform rt = (RectTransform)view.transform;
            rt.SetParent(Hud.instance.m_rootObject.transform, false);
            // Anchored and pivoted at the Hud root's bottom-right corner.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(Width, 296f);
            view.AddComponent<PickupListFade>();
            TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                .Where(f => f != null && f.atlasTexture != null && f.material != null)
                .OrderBy(f => f.name.StartsWith("Valheim-", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToArray();
            System.Func<TMP_FontAsset, bool> norse = f => f.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0;
            // Prefers a font whose name contains both "Norse" and "Bold", then any "Norse" one; if
            // none is found font stays null and Text leaves the default font.
            font = fonts.FirstOrDefault(f => norse(f) && f.name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? fonts.FirstOrDefault(norse);
        }

        private static Line Make(string name, Sprite icon)
        {
            Line line = new Line { Name = name };
            line.Root = new GameObject("line", typeof(RectTransform));
            line.Root.layer = view.layer;
            RectTransform rt = (RectTransform)line.Root.transform;
            rt.SetParent(view.transform, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.sizeDelta = new Vector2(Width, LineHeight);
            line.Group = line.Root.AddComponent<CanvasGroup>(); // fading must not stop the game's clicks
            line.Group.blocksRaycasts = false;
            line.Group.interactable = false;
            if (icon != null)
            {
                // Inset 3 on a 24 high row gives an 18 by 18 icon at x 6.
                RectTransform pic = Part("icon", rt, 6f, LineHeight - 6f, 3f);
                Image image = pic.gameObject.AddComponent<Image>();
                image.sprite = icon;
                image.preserveAspect = true;
                image.raycastTarget = false;
            }
            float nameX = 30f;
            // Name starts at 30 and is 250 - 30 - 67 - 6 = 147 wide; the amount starts at 177 and
            // ends 6 short of the right edge.
            Text("name", Part("name", rt, nameX, Width - nameX - AmountWidth - 6f, 0f), TextAlignmentOptions.MidlineLeft, Color.white).text = name;
            line.Count = Text("amount", Part("amount", rt, Width - AmountWidth - 6f, AmountWidth, 0f), TextAlignmentOptions.MidlineRight, AmountColour);
            return line;
        }

        /// <summary>Icon, name and amount are separate elements sized to the line.</summary>
        private static RectTransform Part(string name, Transform parent, float x, float width, float inset)
        {
            RectTransform rt = (RectTransform)new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform;
            rt.SetParent(parent, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = Vector2.zero;
            // inset lifts the part and shrinks its height by twice the inset.
            rt.anchoredPosition = new Vector2(x, inset);
            rt.sizeDelta = new Vector2(width, LineHeight - 2f * inset);
            return rt;
        }

        private static TMP_Text Text(string name, RectTransform rt, TextAlignmentOptions alignment, Color colour)
        {
            TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null)
                t.font = font;
            t.fontSize = FontSize;
            t.color = colour;
            t.alignment = alignment;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            // Long names end in an ellipsis instead of wrapping.
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.outlineWidth = 0.2f;
            t.outlineColor = new Color32(0, 0, 0, 230);
            return t;
        }

        /// <summary>The whole column in multiples of the line.</summary>
        private static void Place()
        {
            if (view != null)
                ((RectTransform)view.transform).anchoredPosition = new Vector2(-Right + SortByQoLPlugin.PickupListX.Value, Bottom + SortByQoLPlugin.PickupListY.Value);
            for (int i = 0; i < lines.Count; i++)
                ((RectTransform)lines[i].Root.transform).anchoredPosition = new Vector2(0f, 4f + (lines.Count - 1 - i) * LineHeight);
        }

        private static void Drop(int index)
        {
            // Root may already be destroyed along with the view.
            if (lines[index].Root != null)
                UnityEngine.Object.Destroy(lines[index].Root);
            lines.RemoveAt(index);
        }

        internal static void Tick()
        {
            if (lines.Count == 0)
                return;
            float remaining = Shown - (Time.unscaledTime - since);
            // Removes the oldest rows; since all rows share one timestamp, expiry or switching the
            // list off clears every row.
            while (remaining <= 0f || !SortByQoLPlugin.PickupListOn.Value)
            {
                Drop(0);
                if (lines.Count == 0)
                    return;
            }
            foreach (Line line in lines)
                line.Group.alpha = Mathf.Clamp01(remaining / Fade);
            Place();
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ShowPickupMessage))]
        internal static class MessagePatch
        {
            private static bool Prefix(Character __instance, ItemDrop.ItemData item, int amount)
            {
                try
                {
                    // Other characters, empty pickups or a missing Hud keep the game's own
                    // message.
                    if (!SortByQoLPlugin.PickupListOn.Value || __instance != Player.m_localPlayer
                        || item == null || item.m_shared == null || amount <= 0 || Hud.instance == null)
                        return true;
                    Add(item, amount);
                    // Returning false skips the game's message.
                    return false;
                }
                catch (System.Exception exception)
                {
                    SortByQoLPlugin.Log.LogWarning("The pickup list failed: " + exception.Message);
                    // On failure the game's message is still shown.
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Added to the list's view so Tick runs each frame while the view exists.
    /// </summary>
    public sealed class PickupListFade : MonoBehaviour
    {
        private void Update()
        {
            PickupList.Tick();
        }
    }
}
