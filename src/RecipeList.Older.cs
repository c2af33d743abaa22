/*
 * Reads the inventory screen's private list of available recipes through reflection and wraps each
 * boxed item with its recipe, craftable flag and UI element. Rank provides tallies and keys, and
 * Filter provides the current view. Items the view rejects have their element destroyed. The rest
 * are sorted by a key chosen from the list type and group, with pinned recipes moved to the front.
 * They are then written back into the same list, positioned top to bottom, and the list root is
 * resized. Property lookups are taken once from the first item's runtime type and reused.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SortByQoL;

// Filters and reorders the recipe list the game has just built, moving the
// elements it made for each recipe.
internal static class RecipeList
{
    // Private fields of the inventory screen, reached by reflection.
    static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    /// <summary>
    /// If this field is not found, the minimum list height is 0.
    /// </summary>
    static readonly FieldInfo BaseSize = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");

    /// <summary>
    /// Bound once from the runtime type of the first list item, then used for every later list.
    /// </summary>
    private static PropertyInfo pRecipe, pCan, pElement;

    private static void Bind(IList list)
    {
        // An empty list leaves these unbound. While pRecipe is still null, each call tries again.
        if (pRecipe != null || list.Count == 0) return;
        var t = list[0].GetType();
        pRecipe = t.GetProperty("Recipe", BindingFlags.Instance | BindingFlags.Public);
        pCan = t.GetProperty("CanCraft", BindingFlags.Instance | BindingFlags.Public);
        pElement = t.GetProperty("InterfaceElement", BindingFlags.Instance | BindingFlags.Public);
    }

    // Runs after the game builds the list: filters and sorts it, puts pinned
    // recipes first, and lays the elements out again.
    internal static void Apply(InventoryGui gui)
    {
        Drawer.Ensure(gui);

        if (!(Available?.GetValue(gui) is IList list)) return;
        Bind(list);

        // If any property is missing, the list stays as the game built it, and a warning is logged
        // on every call with a non-empty list.
        if (pRecipe == null || pCan == null || pElement == null)
        {
            if (list.Count > 0) SortByQoLPlugin.Log.LogWarning("The recipe list of this game version looks different, sorting is off.");
            return;
        }

        var entries = new List<Entry>();
        foreach (var boxed in list)
            entries.Add(new Entry { Boxed = boxed, Recipe = (Recipe)pRecipe.GetValue(boxed, null), Can = (bool)pCan.GetValue(boxed, null), Element = (GameObject)pElement.GetValue(boxed, null) });

        bool foodList = Rank.IsFoodList(entries.Select(e => e.Recipe));

        var model = Rank.Build(entries.Select(e => e.Recipe));

        // Food lists pass 0 in place of the highest unlocked tier.
        var view = Filter.Begin(foodList, model, foodList ? 0 : Rank.HighestUnlocked(Player.m_localPlayer));
        Drawer.Sync(view, model);

        // Pinning works in any tab.
        bool pins = Pins.Any && entries.Any(e => Pins.Has(e.Recipe));

        // With nothing to filter, sort or pin, only the pin decorations are applied; order and
        // layout stay untouched.
        if (!view.Filtering && !view.Sorting && !pins)
        {
            foreach (var e in entries) Pins.Decorate(e);
            return;
        }

        if (view.Filtering)
        {
            var keep = new List<Entry>();
            foreach (var e in entries)
            {
                if (Filter.Pass(view, e.Recipe)) keep.Add(e);
                else if (e.Element != null) UnityEngine.Object.Destroy(e.Element);
            }
            entries = keep;
        }

        if (view.Sorting)
        {
            foreach (var e in entries)
            {
                e.Key = foodList ? Rank.FoodKey(e.Recipe, e.Can, view.FoodMode)
                    : view.Group != Rank.Group.None ? Rank.GroupKey(e.Recipe, e.Can, view.Group)
                    : Rank.ItemKey(e.Recipe, e.Can);
                e.Name = Rank.DisplayName(e.Recipe);
            }
            // OrderBy is stable, so items with identical keys and names keep the game's order.
            entries = entries.OrderBy(e => e, new Rank.EntryComparer()).ToList();
        }

        if (pins)
            entries = entries.Where(e => Pins.Has(e.Recipe)).Concat(entries.Where(e => !Pins.Has(e.Recipe))).ToList();

        // Refilled with the same boxed objects, so the game still holds the same items, only
        // reordered.
        list.Clear();

        var spacing = gui.m_recipeListSpace;
        for (int i = 0; i < entries.Count; i++)
        {
            list.Add(entries[i].Boxed);
            var rt = entries[i].Element ? entries[i].Element.transform as RectTransform : null;
            // With spacing 32, the third item (i = 2) is placed at y = -64.
            if (rt) rt.anchoredPosition = new Vector2(0f, i * -spacing);
        }

        float min = BaseSize != null ? (float)BaseSize.GetValue(gui) : 0f;
        // The height is at least the base size: for example, 10 items at spacing 32 give 320.
        gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(min, entries.Count * spacing));

        foreach (var e in entries) Pins.Decorate(e);
    }
}
