using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Helper
{
    /// <summary>
    /// Writes one log file a day under Log\ in the application folder. The UI thread, the event
    /// thread and the SDK's callback threads write at once, so writes are serialised.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object m_Lock = new object();

        /// <summary>
        /// Writes the text with the name of the method that called this one.
        /// </summary>
        public static void WriteWithMethod(string text, [CallerMemberName] string method = "")
        {
            Write($"{method} {text}");
        }

        public static void WriteException(Exception ex)
        {
            Write(ex.ToString());
        }

        private static void Write(string text)
        {
            DateTime now = DateTime.Now;
            string line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{Thread.CurrentThread.ManagedThreadId}] {text}{Environment.NewLine}";
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            lock (m_Lock)
            {
                Directory.CreateDirectory(path);
                File.AppendAllText(Path.Combine(path, now.ToString("yyyyMMdd") + ".log"), line);
            }
        }
    }
}
