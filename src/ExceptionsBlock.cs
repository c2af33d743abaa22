/*
 * Collects this mod's conflict exceptions into a list kept in the AppDomain, which any code using
 * the same key shares, and prints that list as one framed block. Tick runs at most every five real
 * seconds. Each run calls Refresh to replace this mod's entries, then prints once the hub's
 * console block has text or 150 seconds have passed. The last printed text is also kept in the
 * AppDomain, so an unchanged list is not printed twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Logging;
using UnityEngine;


namespace SortByQoL
{
    // This mod's exception entries go into a list that related mods share through the
    // AppDomain. The list is printed once as a coloured block in BepInEx's console, after
    // the shared console block has been written or once the fallback time has passed.
    internal static class ExceptionsBlock
    {
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", EntryPoint = "GetConsoleMode")]
        private static extern bool GetConsoleMode(IntPtr console, out uint mode);

        [DllImport("kernel32.dll", EntryPoint = "SetConsoleMode")]
        private static extern bool SetConsoleMode(IntPtr console, uint mode);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);


        /// <summary>
        /// Creates and stores an empty list when the AppDomain holds no list of this type under
        /// Key; callers change the returned list in place.
        /// </summary>
        private static List<string[]> Slot
        {
            get
            {
                var data = AppDomain.CurrentDomain.GetData(Key) as List<string[]>;
                if (data != null) return data;
                data = new List<string[]>();
                AppDomain.CurrentDomain.SetData(Key, data);
                return data;
            }
        }


        internal static void Refresh()
        {
            var data = Slot;
            var own = Conflicts.Exceptions();
            // Removing this mod's four-field entries first makes repeated calls replace them
            // instead of adding duplicates; entries from others stay.
            data.RemoveAll(e => e.Length == 4 && e[0] == Mine);
            data.AddRange(own);
            // Each distinct entry is logged once per session, and the message reads fields 0 to 3.
            foreach (var entry in own)
                if (told.Add(string.Join("|", entry)))
                    SortByQoLPlugin.Log.LogWarning("Working with exceptions: " + entry[0] + ": " + entry[1] + "; " + entry[2] + ": " + entry[3] + ".");
        }


        internal static void Tick()
        {
            // next starts at 0, so the first call runs; a run at 12.3 s allows the next at 17.3 s.
            if (Time.realtimeSinceStartup < next) return;
            next = Time.realtimeSinceStartup + Every;
            Refresh();

            var data = Slot;
            if (data.Count == 0) return;
            // Waits for the hub's console block so this block comes after it, but prints anyway
            // once real time reaches 150 s.
            if (!ConsoleBlockWritten() && Time.realtimeSinceStartup < Fallback) return;

            var text = string.Join("\n", data.Select(e => string.Join("|", e)).ToArray());
            // If the list text matches the stored one, the list is skipped; any change prints the
            // whole list again.
            if (AppDomain.CurrentDomain.GetData(PrintedKey) as string == text) return;
            AppDomain.CurrentDomain.SetData(PrintedKey, text);
            Print(data.ToList());
        }


        // Whether the shared console block has printed anything yet.
        private static bool ConsoleBlockWritten()
        {
            var console = AppDomain.CurrentDomain.GetData(ConsoleKey) as Dictionary<string, object>;
            // Only a non-empty string under "printed" counts; a missing dictionary or key means
            // not yet.
            return console != null && console.TryGetValue("printed", out var lines) && lines is string s && s.Length > 0;
        }


        private static Line Waves()
        {
            var text = string.Concat(Enumerable.Range(0, Width).Select(i => i % 2 == 0 ? "≈" : "~").ToArray());
            return new Line().Add(text, ConsoleColor.DarkCyan);
        }


        private static Line Row(string label, string value, ConsoleColor valueColour)
        {
            // Dots align the values: for labels of up to 32 characters the value starts at column
            // 40 (a 9-character label gets 34 − 9 = 25 dots); longer labels keep 2 dots and push
            // the value right.
            return new Line().Add("  » ", ConsoleColor.DarkGray).Add(label, ConsoleColor.Gray)
                .Add(" " + new string('·', Math.Max(2, Column - 1 - label.Length)) + " ", ConsoleColor.DarkGray)
                .Add(value, valueColour);
        }


        private static void Print(List<string[]> entries)
        {
            // The title is centred with (49 − 10) / 2 = 19 spaces.
            var lines = new List<Line>
            {
                Waves(),
                new Line().Add("  ▄▀▄▀   ", ConsoleColor.DarkCyan).Add("E X A M P L E   M A K E R", Violet).Add("   ▀▄▀▄", ConsoleColor.DarkCyan),
                new Line().Add(new string(' ', (Width - "EXCEPTIONS".Length) / 2) + "EXCEPTIONS", ConsoleColor.DarkYellow),
                Waves()
            };
            foreach (var entry in entries)
            {
                lines.Add(Row(entry[0], entry[1], ConsoleColor.DarkYellow));
                lines.Add(Row(entry[2], entry[3], ConsoleColor.Gray));
            }
            lines.Add(Waves());
            lines.Add(new Line());
            Write(lines);
        }


        /// <summary>
        /// The block's log source, made on the first print and used again for every later one.
        /// </summary>
        private static ManualLogSource blockSource;

        // The log files get the block as plain text; BepInEx's console gets it in colour.
        private static void Write(List<Line> lines)
        {
            var plain = new StringBuilder();
            foreach (var line in lines)
                plain.Append('\n').Append(string.Concat(line.Select(p => p.Key).ToArray()).TrimEnd());

            var source = blockSource ?? (blockSource = BepInEx.Logging.Logger.CreateLogSource("Gardemex"));
            TextWriter stream = null;
            MethodInfo setColour = null;
            try
            {
                const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                // The console is reached by reflection; a missing member or any exception leaves
                // stream or setColour null, which selects the plain path below.
                var manager = typeof(BepInEx.Paths).Assembly.GetType("BepInEx.ConsoleManager");
                setColour = manager?.GetMethod("SetConsoleColor", flags);
                var activeProperty = manager?.GetProperty("ConsoleActive", flags);
                var active = activeProperty?.GetValue(null, null);
                if (active is bool on && on)
                    stream = manager.GetProperty("ConsoleStream", flags).GetValue(null, null) as TextWriter;
            }
            catch (Exception)
            {
                stream = null;
            }

            if (stream == null || setColour == null)
            {
                // Without that path, one ordinary log message carries the plain text to every
                // listener, the console included, without colour.
                source.LogInfo(plain.ToString());
                return;
            }

            var args = new LogEventArgs(plain.ToString(), LogLevel.Info, source);
            // With a console, every listener except the console one gets the plain text, so the
            // console does not show it twice; the console then gets the coloured version.
            foreach (var listener in BepInEx.Logging.Logger.Listeners.ToArray())
            {
                if (listener is ConsoleLogListener) continue;
                try { listener.LogEvent(source, args); }
                catch (Exception) { }
            }

            try
            {
                var trueColour = TrueColour();
                foreach (var line in lines)
                {
                    foreach (var piece in line)
                    {
                        // Violet becomes a 24-bit escape sequence plus reset when the console
                        // accepts those, and dark magenta otherwise.
                        if (piece.Value == Violet && trueColour)
                        {
                            stream.Write("\u001B[38;2;169;139;176m" + piece.Key + "\u001B[0m");
                            stream.Flush();
                        }
                        else
                        {
                            // Flushing before each colour change keeps earlier buffered text from
                            // taking the new colour.
                            stream.Flush();
                            var colour = piece.Value == Violet ? ConsoleColor.DarkMagenta : (ConsoleColor)piece.Value;
                            setColour.Invoke(null, new object[] { colour });
                            stream.Write(piece.Key);
                        }
                    }
                    stream.Write(Environment.NewLine);
                }
                stream.Flush();
            }
            catch (Exception)
            {
            }
            finally
            {
                // The console colour goes back to grey even after a failure.
                try { setColour.Invoke(null, new object[] { ConsoleColor.Gray }); }
                catch (Exception) { }
            }
        }


        // Turns on 24-bit colour in the Windows console where it can be.
        private static bool TrueColour()
        {
            try
            {
                // An invalid handle, a mode that cannot be read or set, or any exception (such as
                // where kernel32 is absent) gives false; a flag that is already set gives true.
                var console = CreateFileW("CONOUT$", 0xC0000000u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
                if (console == new IntPtr(-1)) return false;
                uint mode;
                var on = GetConsoleMode(console, out mode) && ((mode & 4u) != 0u || SetConsoleMode(console, mode | 4u));
                CloseHandle(console);
                return on;
            }
            catch (Exception)
            {
                return false;
            }
        }


        private static readonly HashSet<string> told = new HashSet<string>();

        /// <summary>
        /// Colours are ints so the Violet sentinel −1, outside ConsoleColor's values, can be
        /// stored; Add returns the line for chaining.
        /// </summary>
        private sealed class Line : List<KeyValuePair<string, int>>
        {
            internal Line Add(string text, ConsoleColor colour) { Add(new KeyValuePair<string, int>(text, (int)colour)); return this; }
            internal Line Add(string text, int colour) { Add(new KeyValuePair<string, int>(text, colour)); return this; }
        }

        /// <summary>
        /// Any code using these same AppDomain names reads and writes the same list and printed
        /// record.
        /// </summary>
        private const string Key = "ObriNia.Exceptions.v1";
        private const string PrintedKey = Key + ".printed";
        private const string Mine = "SortByQoL";
        private const int Width = 49;
        private const int Column = 35;

        private const int Violet = -1;

        private const float Every = 5f;
        private const string ConsoleKey = "ObriNia.Hub.Console.v1";
        private const float Fallback = 150f;
        private static float next;
    }
}
