/*
 * Checks that LogLimit.Warn throttles a warning raised every frame. A listener on the global
 * BepInEx logger collects lines from one named source while 600 frames of 0.2 seconds run. The
 * test expects only the first message and one later line that carries the count of warnings held
 * back. Parallel runs are turned off for the whole assembly.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using ObriNia;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SortByQoL.Tests
{
    public class LogLimitTests
    {
        /// <summary>
        /// Keeps only lines from the "limit-test" source, so output from other sources cannot
        /// change the count.
        /// </summary>
        private sealed class Catch : ILogListener
        {
            public readonly List<string> Lines = new List<string>();
            public void LogEvent(object sender, LogEventArgs e) { if (e.Source.SourceName == "limit-test") Lines.Add(e.Data.ToString()); }
        }

        [Fact]
        public void AWarningFromEveryFrameIsLoggedOnceAMinuteWithTheCountHeldBack()
        {
            var listener = new Catch();
            BepInEx.Logging.Logger.Listeners.Add(listener);
            ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("limit-test");
            for (int frame = 0; frame < 600; frame++)
            {
                LogLimit.Warn(log, "test.tick", "Tick failed");
                Engine.Tick(0.2f);
            }
            BepInEx.Logging.Logger.Listeners.Remove(listener);
            // 600 frames of 0.2 s are two minutes: the first report and one a minute after it.
            Assert.Equal(2, listener.Lines.Count);
            Assert.Equal("Tick failed", listener.Lines[0]);
            // Either count passes because adding 0.2f steps in floating point may reach one minute
            // a frame early or late.
            Assert.Matches(@"^Tick failed \((299|300) more times since the last report\)$", listener.Lines[1]);
        }
    }
}
