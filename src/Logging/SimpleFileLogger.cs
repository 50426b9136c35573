/*
 * Appends timestamped, level-tagged lines to one text file. Info and Error build the message, and
 * the shared Write formats each line and appends it under a private lock, so calls through one
 * instance don't interleave their lines.
 */
using System;
using System.IO;

namespace FatcaNilReporter.Logging
{
    public sealed class SimpleFileLogger
    {
        private readonly string _path;
        private readonly object _lock = new object();

        public SimpleFileLogger(string logFilePath)
        {
            _path = logFilePath ?? throw new ArgumentNullException(nameof(logFilePath));
        }

        public void Info(string message) => Write("INFO", message);
        public void Error(string message) => Write("ERROR", message);
        /// <summary>
        /// The exception's text starts on a new line after the message, so one Error entry can span
        /// several lines of the file.
        /// </summary>
        public void Error(string message, Exception ex) => Write("ERROR", message + Environment.NewLine + ex);

        private void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine;
            lock (_lock)
                File.AppendAllText(_path, line);
        }
    }
}
