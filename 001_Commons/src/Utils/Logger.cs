/*
 * Every call goes through Write, which stamps local time and a level (INFO for messages, ERROR for
 * exceptions and LogError), then prints and appends the line under one lock.
 */
using System.Reflection;

namespace Commons.Utils
{
    /// <summary>
    /// Writes each line to the console and to log/&lt;program&gt;.log under the program's folder.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly object sync = new object();
        private readonly string logFile;

        public Logger(string logFolder = null, string name = null)
        {
            // Without an entry assembly, the folder comes from AppContext.BaseDirectory.
            string baseDir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? AppContext.BaseDirectory);
            logFolder ??= Path.Combine(baseDir, "log");
            name ??= Assembly.GetEntryAssembly()?.GetName().Name ?? "log";
            // If the folder cannot be created, logFile stays null and lines reach the console
            // only.
            try
            {
                Directory.CreateDirectory(logFolder);
                logFile = Path.Combine(logFolder, name + ".log");
            }
            catch
            {
                logFile = null;
            }
        }

        public string LogFile => logFile;

        public void Log(string message) => Write("INFO", null, message);

        public void Log(string tag, string message) => Write("INFO", tag, message);

        /// <summary>
        /// ToString includes the stack trace and any inner exceptions.
        /// </summary>
        public void Log(Exception exception) => Write("ERROR", null, exception.ToString());

        public void Log(string tag, Exception exception) => Write("ERROR", tag, exception.ToString());

        public void LogError(string tag, string message) => Write("ERROR", tag, message);

        private void Write(string level, string tag, string message)
        {
            // Untagged lines omit the brackets and their trailing space.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {(tag == null ? "" : "[" + tag + "] ")}{message}";
            // The lock keeps lines from concurrent callers whole and in the same order on the
            // console and in the file.
            lock (sync)
            {
                Console.WriteLine(line);
                if (logFile == null)
                    return;
                // A failed append is ignored, since the line has already reached the console.
                try
                {
                    File.AppendAllText(logFile, line + Environment.NewLine);
                }
                catch
                {
                }
            }
        }
    }
}
