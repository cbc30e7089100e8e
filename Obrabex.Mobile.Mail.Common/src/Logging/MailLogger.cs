/*
 * Appends formatted log lines to one text file per UTC day in a logs folder, which by default sits
 * inside the personal folder. Each call builds its line first, then creates the folder and appends
 * the line while holding a lock.
 */
using System;
using System.IO;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Logging
{
    /// <summary>
    /// Writes the app's log: one file a day in the logs folder that the developer tools list.
    /// </summary>
    public class MailLogger : ILogger
    {
        /// <summary>
        /// Serializes folder creation and appends made through this instance.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _logFolder;

        public MailLogger()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "logs"))
        {
        }

        /// <summary>
        /// Lets the caller choose the folder in place of the default.
        /// </summary>
        internal MailLogger(string logFolder)
        {
            _logFolder = logFolder;
        }

        public void Log(LogEventLevel level, EventCode code, string message, Exception error = null, bool sendReport = false, params object[] arguments)
        {
            // string.Format runs only when arguments are given, so braces in a plain message stay
            // literal.
            var text = arguments == null || arguments.Length == 0 ? message : string.Format(message, arguments);
            var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level}] {(int)code}: {text}";
            if (error != null)
            {
                line += Environment.NewLine + error;
            }

            lock (_lock)
            {
                Directory.CreateDirectory(_logFolder);
                File.AppendAllText(Path.Combine(_logFolder, $"log-{DateTime.UtcNow:yyyyMMdd}.txt"), line + Environment.NewLine);
            }
        }
    }
}
