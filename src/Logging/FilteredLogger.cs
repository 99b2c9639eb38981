/*
 * Prints only those messages whose importance is in a set fixed at construction and drops the
 * rest. The single-level constructor forwards a one-element array to the constructor that takes a
 * set of levels.
 */
using System.Collections.Generic;
using Mono.Linker;

namespace AlreTro.Logging
{
    public class FilteredLogger : BaseLogger
    {
        private readonly HashSet<MessageImportance> _importantanceLevelsToInclude;

        public FilteredLogger(MessageImportance importantanceLevelToInclude)
            : this(new[] {importantanceLevelToInclude})
        {
        }

        public FilteredLogger(IEnumerable<MessageImportance> importantanceLevelsToInclude)
        {
            _importantanceLevelsToInclude = new HashSet<MessageImportance>(importantanceLevelsToInclude);
        }

        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            // Messages at any other level are dropped completely, with no output anywhere.
            if (!_importantanceLevelsToInclude.Contains(importance))
                return;
            WriteToStdout(message, values);
        }
    }
}
