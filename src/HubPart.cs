/*
 * Registers the mod's settings with the shared hub under an id and a display name. It passes three
 * callbacks: one builds the category list, one says whether an entry is locked, and one gives an
 * entry's note.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;


namespace SortByQoL
{
    internal static class HubPart
    {
        internal static void Register()
        {
            ObriNia.HubSettings.Register(SortByQoLPlugin.Id, "SortByQoL",
                Categories, Locked, Note);
        }


        private static List<object[]> Categories()
        {
            var result = new List<object[]>();
            result.Add(Category("Crafting and building",
                SortByQoLPlugin.FilterDrawer, SortByQoLPlugin.SearchBox, SortByQoLPlugin.HighestFirst,
                SortByQoLPlugin.CraftableFirst, SortByQoLPlugin.RecipePins, SortByQoLPlugin.MultiOn,
                SortByQoLPlugin.AutoRepair, SortByQoLPlugin.CraftFromChests, SortByQoLPlugin.BuildFromChests,
                SortByQoLPlugin.CraftRange));
            result.Add(Category("Inventory", SortByQoLPlugin.ButtonsOn, SortByQoLPlugin.TrashOn, SortByQoLPlugin.NearbyRange));
            result.Add(Category("Chests", SortByQoLPlugin.ChestFilterOn, SortByQoLPlugin.SharedOn,
                SortByQoLPlugin.AutofillOn, SortByQoLPlugin.AutofillRange, SortByQoLPlugin.AutofillSeconds));
            result.Add(Category("Stacks and stations", SortByQoLPlugin.StacksOn, SortByQoLPlugin.StackTimes,
                SortByQoLPlugin.ShiftFill, SortByQoLPlugin.FuelBarOn));
            result.Add(Category("Loot filter", SortByQoLPlugin.LootOn));
            result.Add(Category("Pickup list", SortByQoLPlugin.PickupListOn,
                SortByQoLPlugin.PickupListX, SortByQoLPlugin.PickupListY));
            result.Add(Category("Keys", SortByQoLPlugin.QuickStackKey, SortByQoLPlugin.RestockKey,
                SortByQoLPlugin.SortKey, SortByQoLPlugin.TrashKey, SortByQoLPlugin.LootFilterKey,
                SortByQoLPlugin.LootPageKey, SortByQoLPlugin.LootToggleKey));
            return result;
        }


        /// <summary>
        /// Each category is a two-element array: the title at index 0, and at index 1 a
        /// List&lt;object&gt; of the given entries in the order passed.
        /// </summary>
        private static object[] Category(string title, params ConfigEntryBase[] entries)
        {
            var list = new List<object>();
            foreach (var entry in entries) list.Add(entry);
            return new object[] { title, list };
        }


        // The stack settings are locked while the server sets them.
        private static bool Locked(ConfigEntryBase entry)
        {
            // Only the two stack entries can be locked, and only while Stacks.ServerSet is true;
            // every other entry returns false.
            return (entry == SortByQoLPlugin.StacksOn || entry == SortByQoLPlugin.StackTimes) && Stacks.ServerSet;
        }


        private static string Note(ConfigEntryBase entry)
        {
            // Null means no note; locked entries get the server text.
            return Locked(entry) ? "Set by the server." : null;
        }
    }
}
