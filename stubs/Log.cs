// Stand-in for the maker's logging client (Logger.LoggerClient), which is not available here.
// It writes each entry to standard error, one line per entry line, with time, level and source.
// Callers name it Log, LoggerClient.Log (with the namespace imported) and Logger.LoggerClient.Log.
using System;

namespace Logger.LoggerClient
{
    public static class LoggerClient
    {
        public class Log : global::Logger.LoggerClient.Log
        {
        }
    }

    public class Log
    {
        public static void LogInformation(string aSource, string aText)
        {
            Write("INFO", aSource, new string[] { aText });
        }

        public static void LogInformation(string aSource, string[] aLines)
        {
            Write("INFO", aSource, aLines);
        }

        public static void LogWarning(string aSource, string aText)
        {
            Write("WARNING", aSource, new string[] { aText });
        }

        public static void LogError(string aSource, string aText)
        {
            Write("ERROR", aSource, new string[] { aText });
        }

        public static void LogError(string aSource, string[] aLines)
        {
            Write("ERROR", aSource, aLines);
        }

        private static void Write(string aLevel, string aSource, string[] aLines)
        {
            string prefix = DateTime.Now.ToString("HH:mm:ss.fff") + " " + aLevel + " " + aSource + ": ";
            try
            {
                foreach (string line in string.Join("\n", aLines).Replace("\r", "").Split('\n'))
                {
                    Console.Error.WriteLine(prefix + line);
                }
            }
            catch (Exception)
            {
                // Standard error is gone once the process shuts down; a finalizer may still log.
            }
        }
    }
}
