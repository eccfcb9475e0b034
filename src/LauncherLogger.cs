/*
 * Appends timestamped lines to a log file under the user's local application data folder. Each
 * line carries the level and, when given, the exception text. The constructor creates the folder
 * and can throw if that fails, while writes swallow every error.
 */
using System;
using System.IO;
using System.Text;

namespace VallaVik
{
    internal sealed class LauncherLogger
    {
        /// <summary>
        /// Static, so every logger instance shares one lock, since all of them write to the same
        /// path. This serializes appends within the process.
        /// </summary>
        private static readonly object Sync = new object();

        private readonly string _logPath;

        public LauncherLogger()
        {
            string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VallaVik", "logs");
            Directory.CreateDirectory(logDirectory);
            _logPath = Path.Combine(logDirectory, "launcher.log");
        }

        public string LogPath => _logPath;

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Warn(string message)
        {
            Write("WARN", message, null);
        }

        public void Error(string message, Exception ex = null)
        {
            Write("ERROR", message, ex);
        }

        private void Write(string level, string message, Exception ex)
        {
            try
            {
                string line = string.Format(
                    "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                    DateTime.Now,
                    level,
                    message,
                    ex == null ? string.Empty : " | " + ex);

                lock (Sync)
                {
                    File.AppendAllText(_logPath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // Não pode derrubar o launcher por falha de log.
            }
        }
    }
}
