/*
 * The start-up report and the console command that prints it again. Compat.Report looks for the
 * plug-ins that the mod knows to overlap with, logs what it found, writes the hub's console block
 * (every mod in the hub with its counts) and records it in the AppDomain under
 * "ObriNia.Hub.Console.v1", which the exceptions block waits for before it prints.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace ObriNia
{
    internal static class Compat
    {
        private const string ConsoleKey = "ObriNia.Hub.Console.v1";

        internal static void Report(ManualLogSource log, string name)
        {
            SortByQoL.Conflicts.Look();
            SortByQoL.Eqqs.Look();
            log.LogInfo(name + " compatibility: " + (SortByQoL.Conflicts.Installed
                ? SortByQoL.Conflicts.Exceptions().Count + " overlap(s) with " + SortByQoL.Conflicts.PlusName + "."
                : "no conflicting plug-in found."));
            string block = string.Join("\n", ModReport.Lines(null).ToArray());
            log.LogInfo(block);
            var console = AppDomain.CurrentDomain.GetData(ConsoleKey) as Dictionary<string, object>;
            if (console == null) AppDomain.CurrentDomain.SetData(ConsoleKey, console = new Dictionary<string, object>());
            console["printed"] = block;
            SortByQoL.ExceptionsBlock.Tick();
        }
    }

    internal static class ModReport
    {
        internal const string Command = "modreport";

        /// <summary>The hub's mods with their counts, then their settings pages; with a name,
        /// that mod's lines alone, none when no mod has that name.</summary>
        internal static List<string> Lines(string only)
        {
            var lines = new List<string>();
            foreach (var mod in HubMod.Mods)
            {
                if (only != null && !mod.Item1.Equals(only, StringComparison.OrdinalIgnoreCase)) continue;
                var table = new HubMod.Table();
                mod.Item2(table);
                lines.Add(mod.Item1 + ": " + string.Join(", ", table.Rows.ToArray()));
            }
            lines.AddRange(HubSettings.Lines(only));
            return lines;
        }

        internal static void RegisterCommand()
        {
            new Terminal.ConsoleCommand(Command, "[mod] prints the report of the mods in the hub", args =>
            {
                string only = args.Args.Length > 1 ? args.Args[1] : null;
                var lines = Lines(only);
                if (lines.Count == 0) lines.Add("No mod named " + only + " in the hub. Use: " + Command + " [mod]");
                foreach (string line in lines) args.Context.AddString(line);
            });
        }
    }
}
