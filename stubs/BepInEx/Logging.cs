// Stand-in for BepInEx 5's logging (ManualLogSource, Logger, listeners): each registered source's
// lines go to the console and to BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() { return string.Format("[{0,-7}:{1,10}] {2}", Level, Source.SourceName, Data); }
    }

    public interface ILogSource { string SourceName { get; } event EventHandler<LogEventArgs> LogEvent; }
    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data) { var h = LogEvent; if (h != null) h(this, new LogEventArgs(data, level, this)); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    public static class Logger
    {
        public static readonly List<ILogListener> Listeners = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            source.LogEvent += Dispatch;
            return source;
        }

        private static void Dispatch(object sender, LogEventArgs e)
        {
            lock (Listeners) foreach (var l in Listeners) l.LogEvent(sender, e);
        }
    }

    public sealed class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Prints every level to Console.Out. BepInEx's console listener skips levels outside its
        /// configured set.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs e) { Console.Out.WriteLine(e.ToString()); }
    }

    public sealed class DiskLogListener : ILogListener
    {
        private readonly StreamWriter _writer;
        public DiskLogListener(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _writer = new StreamWriter(path, false) { AutoFlush = true };
        }
        /// <summary>
        /// Writes every level. BepInEx's DiskLogListener drops levels outside its
        /// DisplayedLogLevel.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs e) { _writer.WriteLine(e.ToString()); }
    }
}
