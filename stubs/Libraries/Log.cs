// Stand-in for the outside library CommonClassLib.Log (not to be had here): writes each line, with its
// time and level, to log/<category>.log under the working directory.
using System;
using System.IO;

namespace CommonClassLib.Log
{
    public enum Level
    {
        Trace,
        Info,
        Warn,
        Error,
        WARN = Warn,
        Warning = Warn,
        ERROR = Error
    }

    public static class LogManagement
    {
        private static readonly object fileLock = new object();

        public static void Log(string category, string format, params string[] args)
        {
            Log(category, Level.Info, format, args);
        }

        public static void Log(string category, Level level, string format, params string[] args)
        {
            // Callers also pass raw data (an error text, an XML body) as the format, so it is
            // formatted only when args are given.
            string text = args != null && args.Length > 0 ? string.Format(format, args) : format;
            lock (fileLock)
            {
                Directory.CreateDirectory("log");
                File.AppendAllText(Path.Combine("log", category + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + text + Environment.NewLine);
            }
        }
    }
}
