/*
 * Reads another plugin's live config entries through the BepInEx chainloader and caches them by
 * "Section/Key", so its settings can be checked without referencing it at compile time. Look fills
 * that cache and logs which overlapping sections are on. The Stacks, CraftChests, AutoStack and
 * Autofill properties then read bools and floats from the cache, and Exceptions pairs each overlap
 * with this mod's own switches that are on. Look must run first, because every check gives false
 * or an empty list while the cache is null.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace SortByQoL
{
    // Looks at Valheim Plus without referencing it, so no copy of it has to be on the build
    // machine.
    //
    // A renamed key is not an error - it reads as false and the mod backs off.
    internal static class Conflicts
    {
        internal const string PlusId = "org.bepinex.plugins.valheim_plus";
        internal const string PlusName = "Valheim Plus";
        /// <summary>
        /// Null means the plugin is not found, has no instance or could not be read, and every
        /// reader checks this before looking anything up.
        /// </summary>
        private static Dictionary<string, ConfigEntryBase> plus;

        internal static bool Installed
        {
            get { return plus != null; }
        }

        // Found from the loaded plugins' own config entries rather than the file on disk.
        internal static void Look()
        {
            // Cleared first so that a later call that finds nothing, or fails, does not leave
            // settings from an earlier call behind.
            plus = null;
            PluginInfo info;
            // A missing id and a registered plugin with no Instance both count as not installed.
            if (!Chainloader.PluginInfos.TryGetValue(PlusId, out info) || info.Instance == null) return;
            try
            {
                Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
                ConfigFile config = info.Instance.Config;
                // Section and key are joined with a slash, so section Items and key enabled become
                // "Items/enabled". If two definitions join to the same string, the indexer keeps
                // the last one.
                foreach (ConfigDefinition key in config.Keys) entries[key.Section + "/" + key.Key] = config[key];
                // Set before the checks below because Flag and Number read plus. If anything after
                // this throws, the catch resets it.
                plus = entries;

                List<string> those = new List<string>();
                if (Stacks) those.Add("Items");
                if (CraftChests) those.Add("CraftFromChest");
                if (AutoStack) those.Add("AutoStack");
                foreach (string section in StationSections)
                    if (FeedsStation(section)) those.Add(section);
                SortByQoLPlugin.Log.LogInfo("Valheim Plus found: " + (those.Count == 0
                    ? "no section that does what this mod does is switched on."
                    : "sections that do what this mod does and are switched on: " + string.Join(", ", those.ToArray()) + "."));
            }
            catch (Exception ex)
            {
                // A failure partway through drops the whole cache, so no partly read settings are
                // used.
                plus = null;
                SortByQoLPlugin.Log.LogWarning("Valheim Plus is installed but its settings could not be read, so nothing gives way to it: " + ex.Message);
            }
        }

        // Missing or not bool counts as off, so a renamed key leaves the mod running on its
        // own rather than standing down.
        private static bool Flag(string section, string key)
        {
            ConfigEntryBase entry;
            return plus != null && plus.TryGetValue(section + "/" + key, out entry)
                && entry.BoxedValue is bool && (bool)entry.BoxedValue;
        }

        private static float Number(string section, string key)
        {
            ConfigEntryBase entry;
            // Only a boxed float counts. An int or double value reads as 0, which makes Stacks
            // false. For example, 2.5f reads as 2.5 and a missing key reads as 0.
            return plus != null && plus.TryGetValue(section + "/" + key, out entry) && entry.BoxedValue is float
                ? (float)entry.BoxedValue : 0f;
        }

        // The stations Valheim Plus can be switched onto feeding in this game.
        private static readonly string[] StationSections =
        {
            "Furnace", "Kiln", "Smelter", "Windmill", "SpinningWheel", "Oven", "ShieldGenerator", "FireSource"
        };

        private static bool FeedsStation(string section)
        {
            // A station counts only when its section is enabled and at least one of autoFuel or
            // autoDeposit is on. An enabled section with both of those off does not count.
            return Flag(section, "enabled") && (Flag(section, "autoFuel") || Flag(section, "autoDeposit"));
        }

        // Stack sizes. Counts only when Valheim Plus's section is switched on and its
        // multiplier is 1 or more.
        internal static bool Stacks
        {
            get { return Flag("Items", "enabled") && Number("Items", "itemStackMultiplier") >= 1f; }
        }

        // Craft and build from nearby chests. Valheim Plus has one switch covering both.
        internal static bool CraftChests
        {
            get { return Flag("CraftFromChest", "enabled"); }
        }

        internal static bool AutoStack
        {
            get { return Flag("AutoStack", "enabled"); }
        }

        internal static bool Autofill
        {
            get
            {
                if (plus == null) return false;
                foreach (string section in StationSections)
                    if (FeedsStation(section)) return true;
                return false;
            }
        }

        // Switched-on Valheim Plus settings that do the same thing as one of this mod's switches
        // that is on, as {this mod, what to switch off, their section, what both do}.
        internal static List<string[]> Exceptions()
        {
            List<string[]> notes = new List<string[]>();
            if (plus == null) return notes;
            // Added only when this mod's own multiplier would change stack sizes. A StackTimes of
            // 1 gives no entry, and a StackTimes of 2 does.
            if (Stacks && SortByQoLPlugin.StacksOn.Value && SortByQoLPlugin.StackTimes.Value > 1)
                notes.Add(new string[]
                {
                    "SortByQoL", "StackMultiplier off",
                    PlusName + " [Items]", "both multiply stacks"
                });
            if (CraftChests)
            {
                // Gathers whichever of the two switches are on, so one entry can name both, as in
                // "CraftFromChests, BuildFromChests off".
                List<string> halves = new List<string>();
                if (SortByQoLPlugin.CraftFromChests.Value) halves.Add("CraftFromChests");
                if (SortByQoLPlugin.BuildFromChests.Value) halves.Add("BuildFromChests");
                if (halves.Count > 0)
                    notes.Add(new string[]
                    {
                        "SortByQoL", string.Join(", ", halves.ToArray()) + " off",
                        PlusName + " [CraftFromChest]", "both take materials from chests"
                    });
            }
            // Unlike the other entries, this one is not gated on any switch of this mod.
            if (AutoStack)
                notes.Add(new string[]
                {
                    "SortByQoL", "hold E on a chest off",
                    PlusName + " [AutoStack]", "both handle hold E on a chest"
                });
            if (SortByQoLPlugin.AutofillOn.Value)
            {
                List<string> those = new List<string>();
                // Uses the same station scan as Look. The names are joined into the section
                // column, giving "Valheim Plus [Kiln, Oven]" for those two stations.
                foreach (string section in StationSections)
                    if (FeedsStation(section)) those.Add(section);
                if (those.Count > 0)
                    notes.Add(new string[]
                    {
                        "SortByQoL", "Autofill off",
                        PlusName + " [" + string.Join(", ", those.ToArray()) + "]", "both feed stations from chests"
                    });
            }
            // Empty when nothing overlaps, or when Look left the cache null.
            return notes;
        }
    }
}
