/*
 * Appends to one log file beside the exe for all LogManager instances, using a static lock to
 * serialize the writes. It then raises a static event so that a subscribed window can show each
 * message.
 */
using System;
using System.IO;
using PrileRex.TDA.UpdateRefresh;

namespace PrileRex.TDA.Update.Common
{
    /// <summary>
    /// Appends timestamped lines to TDA.Update.log beside the exe and hands each message to LogMessage.
    /// </summary>
    public class LogManager
    {
        private static readonly object _fileLock = new object();

        private static readonly string _logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TDA.Update.log");

        public static event EventHandler<LogMessageEventArgs> LogMessage;

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        public void Error(Exception exception)
        {
            Write("ERROR", exception.ToString());
        }

        private void Write(string level, string message)
        {
            lock (_fileLock)
            {
                File.AppendAllText(_logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }

            // The event is raised outside the lock and carries only the message, without level or
            // time. Subscribers run on the thread that logged.
            LogMessage?.Invoke(this, new LogMessageEventArgs(message));
        }
    }
}
