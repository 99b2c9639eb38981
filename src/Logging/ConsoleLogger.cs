/*
 * Sends every message to the console whatever its importance, unless the silent option is set.
 */
using Mono.Linker;

namespace AlreTro.Logging
{
    public class ConsoleLogger : BaseLogger
    {
        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            WriteToStdout(message, values);
        }
    }
}
