/*
 * Registers the plugin's settings with the shared configuration hub through callbacks. Categories
 * supplies titled groups of config entries, Locked says which entry cannot be edited, and Note
 * gives the text shown beside a locked one. Each category is packed as an object array holding a
 * title and a list of entries in display order.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace SortByQoL;

/// <summary>The settings drawn into the configurator hub.</summary>
internal static class HubPart
{
    internal static void Register()
    {
        ObriNia.HubSettings.Register(
            SortByQoLPlugin.PluginGUID,
            "SortByQoL",
            Categories,
            Locked,
            Note);
    }

    /// <summary>
    /// Builds a new list on every call, holding six groups in display order.
    /// </summary>
    static List<object[]> Categories()
    {
        var categories = new List<object[]>();
        categories.Add(Category("Crafting and building",
            SortByQoLPlugin.FilterDrawer, SortByQoLPlugin.SearchBox, SortByQoLPlugin.HighestFirst,
            SortByQoLPlugin.CraftableFirst, SortByQoLPlugin.RecipePins, SortByQoLPlugin.MultiOn,
            SortByQoLPlugin.AutoRepair, SortByQoLPlugin.CraftFromChests, SortByQoLPlugin.BuildFromChests,
            SortByQoLPlugin.CraftRange));
        categories.Add(Category("Inventory",
            SortByQoLPlugin.ButtonsOn, SortByQoLPlugin.TrashOn, SortByQoLPlugin.Range));
        categories.Add(Category("Chests",
            SortByQoLPlugin.ChestFilterOn, SortByQoLPlugin.SharedOn,
            SortByQoLPlugin.AutofillOn, SortByQoLPlugin.AutofillRange, SortByQoLPlugin.AutofillSeconds));
        categories.Add(Category("Stacks and stations",
            SortByQoLPlugin.StackTimes, SortByQoLPlugin.ShiftFill, SortByQoLPlugin.FuelBarOn));
        categories.Add(Category("Loot filter", SortByQoLPlugin.LootOn));
        categories.Add(Category("Keys",
            SortByQoLPlugin.QuickStackKey, SortByQoLPlugin.RestockKey, SortByQoLPlugin.SortKey, SortByQoLPlugin.TrashKey,
            SortByQoLPlugin.LootFilterKey, SortByQoLPlugin.LootPageKey, SortByQoLPlugin.LootToggleKey));
        return categories;
    }

    /// <summary>
    /// Entries are stored as plain objects in a List, giving the pair [title, entries] that
    /// Register passes on.
    /// </summary>
    static object[] Category(string title, params ConfigEntryBase[] entries)
    {
        var list = new List<object>();
        foreach (var entry in entries) list.Add(entry);
        return new object[] { title, list };
    }

    /// <summary>
    /// Only the stack setting can be locked, and only while Stacks.ServerSet is true; every other
    /// entry stays editable.
    /// </summary>
    static bool Locked(ConfigEntryBase entry)
    {
        return entry == SortByQoLPlugin.StackTimes && Stacks.ServerSet;
    }

    static string Note(ConfigEntryBase entry)
    {
        // Null means no note is shown.
        return Locked(entry) ? "(Set by the server.)" : null;
    }
}
