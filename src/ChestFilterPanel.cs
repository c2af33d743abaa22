/*
 * The panel beside an open chest that shows and edits the chest's accept filter (ChestFilter). Its
 * first button switches the gate on or off; below it stands one row for every item the filter
 * lists, the chest holds or the player drags, and clicking a row adds that item to the list or
 * takes it off. Everything is read from and written to the chest's own data, so the panel only
 * draws it again when that data or the chest's items change.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ObriNia;
using UnityEngine;
using UI = SortByQoL.Loot.UI;

namespace SortByQoL
{
    internal static class ChestFilterPanel
    {
        private const float RowH = 28f;
        private const float Width = 220f;

        private static RectTransform panel;
        private static Container shownFor;
        private static string drawn;

        /// <summary>The item names a row is offered for, in name order.</summary>
        internal static List<string> Names(Container box, ItemDrop.ItemData dragged)
        {
            var names = new HashSet<string>(ChestFilter.List(box));
            foreach (ItemDrop.ItemData item in box.GetInventory().GetAllItems())
                if (item.m_dropPrefab != null) names.Add(Utils.GetPrefabName(item.m_dropPrefab));
            if (dragged != null && dragged.m_dropPrefab != null) names.Add(Utils.GetPrefabName(dragged.m_dropPrefab));
            return names.OrderBy(n => n, System.StringComparer.Ordinal).ToList();
        }

        private static void Show(InventoryGui gui, Container box)
        {
            List<string> names = Names(box, gui.m_dragItem);
            string state = ChestFilter.IsOn(box) + "|" + ChestFilter.Raw(box) + "|" + string.Join(",", names.ToArray());
            if (panel != null && shownFor == box && state == drawn) return;
            Hide();
            shownFor = box;
            drawn = state;
            RectTransform host = gui.m_container;
            panel = UI.Rect("SortByQoL_ChestFilter", host, Vector2.one, Vector2.one,
                new Vector2(4f, -(names.Count + 1) * RowH), new Vector2(4f + Width, 0f));
            bool on = ChestFilter.IsOn(box);
            Row(0, on ? "Filter on" : "Filter off", () => ChestFilter.Change(box, on ? ChestFilter.Off : ChestFilter.On, null));
            HashSet<string> listed = ChestFilter.List(box);
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                bool has = listed.Contains(name);
                Row(i + 1, (has ? "✓ " : "   ") + name, () => ChestFilter.Change(box, has ? ChestFilter.Remove : ChestFilter.Add, name));
            }
        }

        private static void Row(int row, string label, System.Action click)
        {
            UiKit.MakeButton("row" + row, panel, new Vector2(0f, 1f), Vector2.one,
                new Vector2(0f, -(row + 1) * RowH), new Vector2(0f, -row * RowH), label, UiKit.panelColor, click, out _, 16f);
        }

        private static void Hide()
        {
            if (panel != null) Object.Destroy(panel.gameObject);
            panel = null;
            shownFor = null;
        }

        /// <summary>Each frame of the inventory window: the panel stands beside an open chest
        /// that may carry a filter, and nowhere else.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        internal static class TickPatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                Container box = InventoryGui.IsVisible() ? __instance.m_currentContainer : null;
                if (box != null && __instance.m_container != null && ChestFilter.Eligible(box)) Show(__instance, box);
                else if (panel != null) Hide();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        internal static class HidePatch
        {
            private static void Postfix()
            {
                ChestFilterPanel.Hide();
            }
        }
    }
}
