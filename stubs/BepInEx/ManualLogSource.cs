// Stand-in de BepInEx.Logging (journal de BepInEx) : ManualLogSource écrit chaque ligne sur la
// console, au format « [Info   : Source] texte », et la publie par l'événement LogEvent.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }

        public LogLevel Level { get; }

        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Ecrire(LogLevel.Info, data);
        }

        public void LogWarning(object data)
        {
            Ecrire(LogLevel.Warning, data);
        }

        public void LogError(object data)
        {
            Ecrire(LogLevel.Error, data);
        }

        // Une ligne sur la console, puis l'événement pour qui lit le journal.
        private void Ecrire(LogLevel niveau, object data)
        {
            Console.WriteLine($"[{niveau,-7}: {SourceName}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, niveau, this));
        }
    }
}
