/*
 * Wraps one log message string as event data; handlers can still reassign the message after
 * construction.
 */
using System;

namespace PrileRex.TDA.UpdateRefresh
{
    public class LogMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public LogMessageEventArgs(string message)
        {
            Message = message;
        }
    }
}
