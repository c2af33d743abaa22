/*
 * Tests of the hub's report, which the console command modreport prints into the chat buffer, and
 * of the compatibility report written to the BepInEx log at start. A listener catches every log
 * line, and a helper returns only the console lines one command adds. OverlappingPlugin carries
 * the id and name that Conflicts looks for and binds config sections that overlap this plug-in, so
 * loading it through the chainloader gives the start check something to report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Host;
using UnityEngine;
using Xunit;

namespace SortByQoL.Tests
{
    /// <summary>A plug-in that Conflicts knows, with the sections that overlap this one switched on.</summary>
    [BepInPlugin(Conflicts.PlusId, Conflicts.PlusName, "0.9.9")]
    public class OverlappingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs when the chainloader loads the plug-in; these bound entries are what the
        /// compatibility check is expected to read.
        /// </summary>
        private void Awake()
        {
            Config.Bind("Items", "enabled", true, "");
            Config.Bind("Items", "itemStackMultiplier", 2f, "");
            Config.Bind("CraftFromChest", "enabled", true, "");
        }
    }

    /// <summary>The hub's report, the console command that prints it, and the start's compatibility report.</summary>
    public class HubTests : IDisposable
    {
        private sealed class Catch : ILogListener
        {
            public readonly List<string> Lines = new List<string>();
            public void LogEvent(object sender, LogEventArgs e) { Lines.Add(e.Data.ToString()); }
            public void Dispose() { }
        }

        private readonly Catch log = new Catch();
        private readonly World world;

        public HubTests()
        {
            // Added before World.Start so the lines written during start-up are caught too.
            BepInEx.Logging.Logger.Listeners.Add(log);
            world = World.Start(Path.Combine(Path.GetTempPath(), "sbq-hub-" + Guid.NewGuid().ToString("N")));
        }

        public void Dispose()
        {
            World.Stop();
            BepInEx.Logging.Logger.Listeners.Remove(log);
        }

        private List<string> Typed(string line)
        {
            // Counting first lets Typed return only the lines this one command appends, not older
            // chat.
            int before = world.Console.m_chatBuffer.Count;
            world.Run(line);
            return world.Console.m_chatBuffer.Skip(before).ToList();
        }

        [Fact]
        public void TheReportCommandPrintsTheCountsAndSettingsWithTheServersLock()
        {
            World.Tick(1);
            List<string> report = Typed("modreport SortByQoL");
            Assert.Equal("SortByQoL: Patches: 70/70, Typing guard: 6/6", report[0]);
            Assert.Contains("  [Keys]", report);
            Assert.Contains("    QuickStackKey = P", report);
            // Turning the host into a client, then receiving the server's stack RPC, is what makes
            // the report mark StackMultiplier as locked.
            ZNet.instance.m_isServer = false;
            var server = new ZNetPeer();
            ZNet.instance.OnNewConnection(server);
            server.m_rpc.Invoke("SortByQoL_Stack", 2);
            Assert.Contains("    StackMultiplier = 1 (locked: Set by the server.)", Typed("modreport"));
            // An unknown mod name yields just the usage line and nothing more.
            Assert.Equal(new[] { "No mod named nosuch in the hub. Use: modreport [mod]" }, Typed("modreport nosuch"));
        }

        [Fact]
        public void StartNamesTheOverlapsOfAKnownPluginAndPrintsTheExceptionsOnce()
        {
            Chainloader.Load<OverlappingPlugin>();
            // Two ticks of six seconds each let the start check run past its delay; the EXCEPTIONS
            // line must still appear only once.
            Engine.Tick(6f);
            Engine.Tick(6f);
            Assert.Contains("SortByQoL compatibility: 1 overlap(s) with Valheim Plus.", log.Lines);
            Assert.Single(log.Lines.Where(l => l.Contains("EXCEPTIONS")));
            Assert.Contains(log.Lines, l => l.Contains("CraftFromChests, BuildFromChests off"));
        }

        [Fact]
        public void StartWithNoKnownPluginReportsNone()
        {
            World.Tick(1);
            Assert.Contains("SortByQoL compatibility: no conflicting plug-in found.", log.Lines);
        }
    }
}
