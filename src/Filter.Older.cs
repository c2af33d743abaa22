/*
 * Holds the crafting list's filter choices in static fields. Begin copies them into a View each
 * time the list is built, and Pass and InScope then test each recipe against that View. Begin
 * drops a group, kind or biome that is out of range or would show nothing, without changing the
 * stored choice.
 */
using System;
using System.Linq;

namespace SortByQoL
{
    // The crafting list's search words, group, kind and biome filters, and the food mode.
    // Reset() clears them all.
    internal static class Filter
    {
        internal static Rank.Group Group = Rank.Group.None;
        internal static int Kind = -1;
        internal static int Biome = -1;
        internal static string Search = "";
        internal static string Expanded = "";
        internal static int FoodMode;
        internal static bool BiomeExpanded;

        internal sealed class View
        {
            public bool Food;
            public Rank.Group Group;
            public int TopBiome;
            public int Kind = -1;
            public int Biome = -1;
            public int FoodMode;
            public string[] Words = new string[0];
            public bool Filtering;
            public bool Sorting;
        }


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


        internal static View Begin(bool food, Model model, int topBiome)
        {
            var view = new View { Food = food, TopBiome = topBiome };
            // Splits on spaces, drops empty pieces and lower-cases the rest: "  Bronze  axe" gives
            // bronze and axe.
            view.Words = (Search ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.ToLowerInvariant()).ToArray();
            if (food)
            {
                view.FoodMode = FoodMode;
                // In food mode only the words and mode 3 filter, and any non-zero mode sorts.
                view.Filtering = view.Words.Length != 0 || food && view.FoodMode == 3;
                view.Sorting = food && view.FoodMode != 0;
            }
            else
            {
                // The group is kept only if the model counts recipes in it, and the kind only
                // within 0 to 15 and with recipes of that kind in the group.
                if (Group != Rank.Group.None && model.Total[(int)Group] > 0)
                {
                    view.Group = Group;
                    if (Kind >= 0 && Kind < 16 && model.Kinds[(int)Group][Kind] > 0) view.Kind = Kind;
                }
                if (Biome >= 0 && Biome <= topBiome) view.Biome = Biome;
                view.Filtering = view.Words.Length != 0 || view.Group != Rank.Group.None || view.Biome >= 0;
                view.Sorting = view.Group != Rank.Group.None || view.Biome >= 0;
            }
            return view;
        }


        // Whether the recipe's placed item belongs to the chosen group and kind.
        internal static bool InScope(View v, Recipe r)
        {
            // Group and kind are tested on what Rank.Placed returns, not on the Rank.Shared value
            // that Pass uses.
            if (v.Food || v.Group == Rank.Group.None) return true;
            var shared = Rank.Placed(r);
            if (shared == null) return false;
            if (!Rank.InGroup(shared, v.Group)) return false;
            return v.Kind < 0 || Rank.KindOf(shared, v.Group) == v.Kind;
        }


        internal static bool Pass(View v, Recipe r)
        {
            var shared = Rank.Shared(r);
            if (shared == null) return false;
            if (v.Words.Length != 0)
            {
                var name = Rank.DisplayName(r).ToLowerInvariant();
                // Every word must appear in the name: bronze axe matches "Bronze Axe" but not
                // "Bronze Nails".
                foreach (var word in v.Words) if (!name.Contains(word)) return false;
            }
            // Food mode 3 keeps only items with eitr above zero; other modes keep every food whose
            // name matches.
            if (v.Food) return v.FoodMode != 3 || shared.m_foodEitr > 0f;
            return InScope(v, r) && (v.Biome < 0 || Rank.BiomeTier(r) == v.Biome);
        }
    }
}
