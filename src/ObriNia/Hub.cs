/*
 * The hub: mods register here with their part counts (HubMod) and their settings pages
 * (HubSettings). The lists are plain statics of this assembly, so only the mods built into it share
 * them. Lines gives what the hub shows: each page's counts, then each category with its entries,
 * locked entries with their note.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObriNia
{
    internal static class HubMod
    {
        /// <summary>Rows of counts, shown as succeeded out of tried.</summary>
        internal sealed class Table
        {
            internal readonly List<string> Rows = new List<string>();
            internal void Count(string name, int done, int tried) { Rows.Add(name + ": " + done + "/" + tried); }
        }

        internal static readonly List<Tuple<string, Action<Table>>> Mods = new List<Tuple<string, Action<Table>>>();

        internal static void Register(BaseUnityPlugin plugin, string name, ManualLogSource log, Action<Table> counts)
        {
            Mods.RemoveAll(m => m.Item1 == name);
            Mods.Add(Tuple.Create(name, counts));
            log.LogInfo(name + " joined the hub.");
        }
    }

    internal static class HubSettings
    {
        private sealed class Page
        {
            internal string Id, Name;
            internal Func<List<object[]>> Categories;
            internal Func<ConfigEntryBase, bool> Locked;
            internal Func<ConfigEntryBase, string> Note;
        }

        private static readonly List<Page> pages = new List<Page>();

        internal static void Register(string id, string name, Func<List<object[]>> categories, Func<ConfigEntryBase, bool> locked, Func<ConfigEntryBase, string> note)
        {
            pages.RemoveAll(p => p.Id == id);
            pages.Add(new Page { Id = id, Name = name, Categories = categories, Locked = locked, Note = note });
        }

        /// <summary>The hub's contents as text, one line each: a page, its counts, its categories
        /// and their entries with their values; with a name, that page alone.</summary>
        internal static List<string> Lines(string only)
        {
            var lines = new List<string>();
            foreach (Page page in pages)
            {
                if (only != null && !page.Name.Equals(only, StringComparison.OrdinalIgnoreCase)) continue;
                lines.Add(page.Name);
                foreach (var mod in HubMod.Mods)
                {
                    if (mod.Item1 != page.Name) continue;
                    var table = new HubMod.Table();
                    mod.Item2(table);
                    foreach (string row in table.Rows) lines.Add("  " + row);
                }
                foreach (object[] category in page.Categories())
                {
                    lines.Add("  [" + category[0] + "]");
                    foreach (ConfigEntryBase entry in (List<object>)category[1])
                    {
                        string line = "    " + entry.Definition.Key + " = " + entry.BoxedValue;
                        if (page.Locked(entry)) line += " (locked: " + page.Note(entry) + ")";
                        lines.Add(line);
                    }
                }
            }
            return lines;
        }
    }
}
