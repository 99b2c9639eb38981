/*
 * Appends each message to Messages.log in the context's diagnostics output directory and also
 * echoes it to the console. The file is opened in append mode and closed again for every message.
 */
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Portability;

namespace AlreTro.Logging
{
    public class DiagnosticLogger : BaseLogger
    {
        private readonly NPath _logFilePath;

        public DiagnosticLogger(UnityLinkContext context)
        {
            _logFilePath = context.DiagnosticsOutputDirectory.Combine("Messages.log");
        }

        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            using (var file = new StreamWriter(_logFilePath.ToString(), true))
                file.WriteLine(FormatIfNeeded(message, values));

            // The file write always happens; only this console echo respects the silent option.
            WriteToStdout(message, values);
        }
    }
}
