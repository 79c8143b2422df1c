/*
 * Stand-in for Mirinex.Log, the maker's logging library, which cannot be had here. It holds only
 * the members the cache calls, and writes each entry as one line to standard error: level, logger
 * name, message, custom key/values and the exception's message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mirinex.Log
{
    public enum PriorityLevel
    {
        Debug,
        Warning,
        Error,
        Fatal
    }

    public class LogMessage
    {
        internal string message = "";
        internal PriorityLevel level = PriorityLevel.Debug;
        internal List<KeyValuePair<string, string>> customKeyValues = new List<KeyValuePair<string, string>>();

        public LogMessage SetMessage(string message)
        {
            this.message = message;
            return this;
        }

        public LogMessage SetLevel(PriorityLevel level)
        {
            this.level = level;
            return this;
        }

        public LogMessage SetCustomKeyValue(string key, string value)
        {
            customKeyValues.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }
    }

    public class Logger
    {
        private readonly string name;

        private Logger(string name)
        {
            this.name = name;
        }

        public static Logger CreateLogger(string name)
        {
            return new Logger(name);
        }

        public void Debug(string message)
        {
            write(new LogMessage().SetMessage(message).SetLevel(PriorityLevel.Debug), null);
        }

        public void Error(string message, Exception ex)
        {
            write(new LogMessage().SetMessage(message).SetLevel(PriorityLevel.Error), ex);
        }

        public void Fatal(string message, Exception ex)
        {
            write(new LogMessage().SetMessage(message).SetLevel(PriorityLevel.Fatal), ex);
        }

        public void Warning(LogMessage message)
        {
            write(message, null);
        }

        private void write(LogMessage message, Exception ex)
        {
            string keyValues = string.Concat(message.customKeyValues.Select(p => " " + p.Key + "=" + p.Value));
            Console.Error.WriteLine(message.level.ToString().ToUpper() + " " + name + ": " + message.message + keyValues
                + (ex != null ? " | " + ex.Message : ""));
        }
    }
}
