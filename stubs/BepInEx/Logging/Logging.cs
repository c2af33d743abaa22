// Stand-in for BepInEx.Logging: log sources hand every message to the registered listeners; the
// console listener writes it to standard output.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource { string SourceName { get; } }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => "[" + Level + ": " + Source.SourceName + "] " + Data;
    }

    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    /// <summary>Writes every message to the console, one line each.</summary>
    public sealed class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Writes every level, with no filtering or colour; the BepInEx console listener skips
        /// levels outside its configured displayed levels.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) { Console.WriteLine(eventArgs.ToString()); }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (ILogListener listener in new List<ILogListener>(Logger.Listeners)) listener.LogEvent(this, args);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
