/*
 * Reorders and filters the crafting list of InventoryGui in place, inside the list the GUI already
 * holds. It reads the private list of available recipes through reflection and wraps each boxed
 * element with its recipe, craftability and UI row. It asks Rank and Filter what to keep and in
 * what order, then writes the kept entries back into the same list and moves their rows to match.
 * Rows that are filtered out are destroyed, pinned recipes go to the top, and the list root is
 * resized to fit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SortByQoL
{
    internal static class RecipeList
    {
        /// <summary>
        /// Private InventoryGui fields reached through reflection; either may be null, and Apply
        /// checks before using them.
        /// </summary>
        private static readonly FieldInfo Available =
            AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly FieldInfo BaseSize =
            AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");

        private static PropertyInfo pRecipe;
        private static PropertyInfo pCan;
        private static PropertyInfo pElement;

        /// <summary>
        /// The list's element type is never named here, so its properties are looked up from the
        /// first element and cached. An empty list leaves binding to a later call.
        /// </summary>
        private static void Bind(IList list)
        {
            if (pRecipe != null || list.Count == 0)
                return;
            var type = list[0].GetType();
            pRecipe = type.GetProperty("Recipe",
                BindingFlags.Public | BindingFlags.Instance);
            pCan = type.GetProperty("CanCraft",
                BindingFlags.Public | BindingFlags.Instance);
            pElement = type.GetProperty("InterfaceElement",
                BindingFlags.Public | BindingFlags.Instance);
        }

        internal static void Apply(InventoryGui gui)
        {
            // The drawer is ensured before the list is checked, so it exists even when sorting
            // cannot run.
            Drawer.Ensure(gui);

            var available = Available != null ? Available.GetValue(gui) as IList : null;
            if (available == null)
                return;

            Bind(available);
            if (pRecipe == null || pCan == null || pElement == null)
            {
                if (available.Count > 0)
                    SortByQoLPlugin.Log.LogWarning("The recipe list of this game version looks different, sorting is off.");
                return;
            }

            var entries = new List<Entry>();
            foreach (var boxed in available)
                entries.Add(new Entry
                {
                    Boxed = boxed,
                    Recipe = (Recipe)pRecipe.GetValue(boxed, null),
                    Can = (bool)pCan.GetValue(boxed, null),
                    Element = (GameObject)pElement.GetValue(boxed, null)
                });

            bool food = Rank.IsFoodList(entries.Select(e => e.Recipe));
            var model = Rank.Build(entries.Select(e => e.Recipe));
            // Food lists get a progress ceiling of 0 instead of the player's unlocked tier.
            var view = Filter.Begin(food, model, food ? 0 : Rank.HighestUnlocked(Player.m_localPlayer));
            Drawer.Sync(view, model);
            bool pinned = Pins.Any && entries.Any(e => Pins.Has(e.Recipe));

            // With nothing to filter, sort or pin, the game's order stays, but pin markers are
            // still refreshed.
            if (!view.Filtering && !view.Sorting && !pinned)
            {
                foreach (var e in entries)
                    Pins.Decorate(e);
                return;
            }

            if (view.Filtering)
            {
                var kept = new List<Entry>();
                foreach (var e in entries)
                    if (Filter.Pass(view, e.Recipe))
                    {
                        kept.Add(e);
                    }
                    else if (e.Element != null)
                    {
                        // The list is rebuilt below from kept entries only, so a dropped row would
                        // otherwise stay on screen with no list entry behind it.
                        Object.Destroy(e.Element);
                    }
                entries = kept;
            }
            if (view.Sorting)
            {
                foreach (var e in entries)
                {
                    e.Key = food
                        ? Rank.FoodKey(e.Recipe, e.Can, view.FoodMode)
                        : view.Group == Rank.Group.None
                            ? Rank.ItemKey(e.Recipe, e.Can)
                            : Rank.GroupKey(e.Recipe, e.Can, view.Group);
                    e.Name = Rank.DisplayName(e.Recipe);
                }
                // OrderBy is stable, so entries with equal keys and names keep the game's order.
                entries = entries.OrderBy(e => e, new Rank.EntryComparer()).ToList();
            }

            // Where preserves order, so pinned recipes keep their sorted order above the rest.
            if (pinned)
                entries = entries.Where(e => Pins.Has(e.Recipe)).Concat(entries.Where(e => !Pins.Has(e.Recipe))).ToList();

            available.Clear();
            float space = gui.m_recipeListSpace;
            // Rows are laid out top-down at multiples of the row spacing; for example, with
            // spacing 32 the third row sits at y = -64.
            for (int i = 0; i < entries.Count; i++)
            {
                available.Add(entries[i].Boxed);
                var rt = entries[i].Element != null
                    ? entries[i].Element.transform as RectTransform : null;
                if (rt != null)
                    rt.anchoredPosition = new Vector2(0f, i * -space);
            }
            // The root never shrinks below the base size: 12 rows at spacing 32 need 384 units,
            // and if that is less than the base, the base is used.
            float basis = BaseSize != null ? (float)BaseSize.GetValue(gui) : 0f;
            gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(basis, entries.Count * space));
            foreach (var e in entries)
                Pins.Decorate(e);
        }
    }
}
