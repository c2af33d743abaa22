/*
 * Holds the recipe filter as static state that the drawer edits, and turns it into a View once for
 * each pass over the recipes. Begin reads Search, Group, Kind, Biome and FoodMode, splits the
 * search into lowercase words and drops any group, kind or biome the model has nothing to show.
 * InScope and Pass then test each recipe against that view only, so changing the statics mid-pass
 * cannot mix two settings. Food tabs use only FoodMode and the words.
 */
using System.Linq;

namespace SortByQoL;

/// <summary>The drawer's filter, and the one test every surface uses.</summary>
internal static class Filter
{
    internal static Rank.Group Group = Rank.Group.None;
    /// <summary>-1 for all kinds.</summary>
    internal static int Kind = -1;
    /// <summary>-1 for all biomes.</summary>
    internal static int Biome = -1;
    /// <summary>
    /// Begin and Pass read 0 as no sorting for food, and 3 as keeping only food whose eitr is above
    /// zero.
    /// </summary>
    internal static int FoodMode;
    internal static string Search = "";
    internal static string Expanded = "";
    internal static bool BiomeExpanded;

    /// <summary>
    /// With every field back at its declared value, the next Begin neither filters nor sorts.
    /// </summary>
    internal static void Reset()
    {
        Group = Rank.Group.None;
        Kind = -1;
        Biome = -1;
        FoodMode = 0;
        Search = "";
        Expanded = "";
        BiomeExpanded = false;
    }

    /// <summary>The settings a hand takes, settled once rather than once for each
    /// recipe.</summary>
    internal sealed class View
    {
        public int TopBiome;
        public int FoodMode;
        public bool Food;
        public bool Filtering;
        public bool Sorting;
        public Rank.Group Group;
        public int Kind = -1;
        public int Biome = -1;
        public string[] Words = System.Array.Empty<string>();
    }

    /// <summary>Settles the filter once for a run over the recipes, and stops
    /// Group, Kind or Biome from leaving the list behind when the tab had no
    /// recipes to show them over.</summary>
    internal static View Begin(bool food, Model model, int topBiome)
    {
        var view = new View { Food = food, TopBiome = topBiome };
        // Splitting on spaces with empty entries removed turns a null or blank search into no
        // words, and "Iron  Sword" into iron and sword.
        view.Words = (Search ?? "").Split(new[] { ' ' },
            System.StringSplitOptions.RemoveEmptyEntries).Select(w => w.ToLowerInvariant()).ToArray();
        if (food)
        {
            view.FoodMode = FoodMode;
            view.Filtering = view.Words.Length > 0 || view.FoodMode == 3;
            view.Sorting = view.FoodMode != 0;
            return view;
        }
        // Group survives only while the model counts recipes in it, and Kind only inside it: Kind
        // must lie in 0 to 15 and have recipes in that group, or the view keeps -1 and shows the
        // whole group.
        if (Group != Rank.Group.None && model.Total[(int)Group] > 0)
        {
            view.Group = Group;
            if (Kind >= 0 && Kind < 16 && model.Kinds[(int)Group][Kind] > 0) view.Kind = Kind;
        }
        // With topBiome 3, a stored Biome of 5 leaves the view at -1, meaning all biomes.
        if (Biome >= 0 && Biome <= topBiome) view.Biome = Biome;
        view.Filtering = view.Words.Length > 0 || view.Group != Rank.Group.None || view.Biome >= 0;
        // Words narrow the list but never reorder it.
        view.Sorting = view.Group != Rank.Group.None || view.Biome >= 0;
        return view;
    }

    /// <summary>In the scope the chosen group and kind alone draw, before the
    /// search and the biome.</summary>
    internal static bool InScope(View v, Recipe r)
    {
        if (v.Food || v.Group == Rank.Group.None) return true;
        var s = Rank.Placed(r);
        if (s == null || !Rank.InGroup(s, v.Group)) return false;
        return v.Kind < 0 || Rank.KindOf(s, v.Group) == v.Kind;
    }

    internal static bool Pass(View v, Recipe r)
    {
        // A recipe without shared item data never passes on any tab.
        var make = Rank.Shared(r);
        if (make == null) return false;
        if (v.Words.Length > 0)
        {
            // The displayed name.
            var name = Rank.DisplayName(r).ToLowerInvariant();
            // Every word must appear somewhere in the name, in any order.
            foreach (var w in v.Words)
                if (!name.Contains(w)) return false;
        }
        if (v.Food)
            return v.FoodMode != 3 || make.m_foodEitr > 0f;
        return InScope(v, r) && (v.Biome < 0 || Rank.BiomeTier(r) == v.Biome);
    }
}
