/*
 * Reorders the crafting screen's recipe list in place and repairs worn gear at a station.
 * RecipeList reads the GUI's private recipe list by reflection and wraps each boxed entry with its
 * recipe, craftability and row object. It then filters, sorts and pins those wrappers before
 * writing them back and repositioning the rows. Repairs.Run checks the local player's current
 * station and restores each worn item that the GUI's own repair check accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL
{
    internal static class RecipeList
    {
        /// <summary>
        /// Private fields read by reflection; either may be null when the game lacks them, and both
        /// uses check for that.
        /// </summary>
        private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly FieldInfo BaseSize = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");
        /// <summary>
        /// Property handles for the list's element type, which is not known at compile time; Bind
        /// sets them once from the first element.
        /// </summary>
        private static PropertyInfo pRecipe;
        private static PropertyInfo pCan;
        private static PropertyInfo pElement;

        private static void Bind(System.Collections.IList list)
        {
            // Binding happens only once, and it needs a non-empty list because the element type is
            // taken from an actual item.
            if (pRecipe != null || list.Count == 0) return;
            var type = list[0].GetType();
            pRecipe  = type.GetProperty("Recipe", BindingFlags.Public | BindingFlags.Instance);
            pCan     = type.GetProperty("CanCraft", BindingFlags.Public | BindingFlags.Instance);
            pElement = type.GetProperty("InterfaceElement", BindingFlags.Public | BindingFlags.Instance);
        }

        internal static void Apply(InventoryGui gui)
        {
            Drawer.Ensure(gui);

            var list = Available != null ? Available.GetValue(gui) as System.Collections.IList : null;
            if (list == null) return;
            Bind(list);

            // Any missing property leaves sorting off; the warning is logged only when there were
            // entries to inspect.
            if (pRecipe == null || pCan == null || pElement == null)
            {
                if (list.Count > 0)
                    SortByQoLPlugin.Log.LogWarning("The recipe list of this game version looks different, sorting is off.");
                return;
            }

            var entries = new List<Entry>();
            foreach (var item in list)
            {
                entries.Add(new Entry
                {
                    Boxed = item,
                    Recipe = (Recipe)pRecipe.GetValue(item, null),
                    Can = (bool)pCan.GetValue(item, null),
                    Element = (GameObject)pElement.GetValue(item, null)
                });
            }

            var food = Rank.IsFoodList(entries.Select(e => e.Recipe));
            var model = Rank.Build(entries.Select(e => e.Recipe));
            var view = Filter.Begin(food, model, food ? 0 : Rank.HighestUnlocked(Player.m_localPlayer));
            Drawer.Sync(view, model);

            var pinned = Pins.Any && entries.Any(e => Pins.Has(e.Recipe));

            // With nothing to filter, sort or pin, the game's order and row positions are kept and
            // only the pin markers are applied.
            if (!view.Filtering && !view.Sorting && !pinned)
            {
                foreach (var entry in entries) Pins.Decorate(entry);
                return;
            }

            if (view.Filtering)
            {
                var kept = new List<Entry>();
                foreach (var entry in entries)
                {
                    // Rejected rows have their GameObject destroyed, since only kept entries are
                    // repositioned below.
                    if (Filter.Pass(view, entry.Recipe)) kept.Add(entry);
                    else if (entry.Element != null) UnityEngine.Object.Destroy(entry.Element);
                }
                entries = kept;
            }

            if (view.Sorting)
            {
                foreach (var entry in entries)
                {
                    // The key follows the list kind: food lists use the food mode, others the
                    // chosen group, or the plain item key when the group is All.
                    entry.Key = food
                        ? Rank.FoodKey(entry.Recipe, entry.Can, view.FoodMode)
                        : view.Group != Rank.Group.All ? Rank.GroupKey(entry.Recipe, entry.Can, view.Group) : Rank.ItemKey(entry.Recipe, entry.Can);
                    entry.Name = Rank.DisplayName(entry.Recipe);
                }

                // OrderBy is stable, so entries that the comparer ranks equal keep their previous
                // order.
                entries = entries.OrderBy(e => e, new Rank.EntryComparer()).ToList();
            }

            if (pinned)
                entries = entries.Where(e => Pins.Has(e.Recipe)).Concat(entries.Where(e => !Pins.Has(e.Recipe))).ToList();

            // The GUI's own list is rewritten in the new order, so it matches the order of the
            // rows on screen.
            list.Clear();
            var row = gui.m_recipeListSpace;
            for (var i = 0; i < entries.Count; i++)
            {
                list.Add(entries[i].Boxed);
                // Each row sits one row height below the previous one: with a spacing of 32, index
                // 3 is placed at y = -96.
                if (entries[i].Element != null && entries[i].Element.transform is RectTransform rect)
                    rect.anchoredPosition = new Vector2(0, -i * row);
            }

            var baseSize = BaseSize != null ? (float)BaseSize.GetValue(gui) : 0f;
            // The content height grows to fit every row but never drops below the base size; 10
            // rows of 32 give 320.
            gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, entries.Count * row));
            foreach (var entry in entries) Pins.Decorate(entry);
        }
    }

    internal static class Repairs
    {
        private static readonly MethodInfo CanRepair = AccessTools.Method(typeof(InventoryGui), "CanRepair");

        internal static void Run(InventoryGui gui)
        {
            if (!SortByQoLPlugin.AutoRepair.Value || CanRepair == null) return;

            var player = Player.m_localPlayer;
            if (player == null) return;
            var station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_canRepair || !station.CheckUsable(player, false)) return;

            var worn = new List<ItemDrop.ItemData>();
            player.GetInventory().GetWornItems(worn);

            var repaired = 0;
            foreach (var item in worn)
            {
                // Items without durability (max of 0 or less) and items already at full durability
                // are skipped.
                var max = item.GetMaxDurability();
                if (max <= 0f || item.m_durability >= max) continue;
                // The GUI's private CanRepair decides for each item whether this station may
                // repair it.
                if (!(bool)CanRepair.Invoke(gui, new object[] { item })) continue;

                // Crafting skill rises by the fraction restored: durability 25 of 100 gives 0.75.
                player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / max);
                item.m_durability = max;
                repaired++;
            }

            // The effect and message appear only when at least one item was repaired.
            if (repaired == 0) return;

            station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center, repaired == 1 ? "Repaired 1 item" : "Repaired " + repaired + " items");
        }
    }
}
