/*
 * Base class for the loggers. Subclasses decide where a message goes, while the shared helpers
 * format it and print it to the console unless the linker's Silent option is set.
 */
using System;
using Mono.Linker;

namespace AlreTro.Logging
{
    public abstract class BaseLogger : ILogger
    {
        public abstract void LogMessage(MessageImportance importance, string message, params object[] values);

        protected string FormatIfNeeded(string message, params object[] values)
        {
            // Without arguments the message is returned unchanged, so braces in it are never
            // treated as format items.
            if (values.Length == 0)
                return message;

            return String.Format(message, values);
        }

        protected void WriteToStdout(string message, params object[] values)
        {
            if (!LinkerOptions.Silent)
                Console.WriteLine(FormatIfNeeded(message, values));
        }
    }
}
