// Stand-in for Unity.Options' parser: fills the public static fields of [ProgramOptions] classes from the command line.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Unity.Options
{
    public static class OptionsParser
    {
        public static bool HelpRequested(string[] args)
        {
            throw new NotImplementedException();
        }

        public static void DisplayHelp(Assembly assembly, bool includeHidden)
        {
            throw new NotImplementedException();
        }

        public static IEnumerable<string> Prepare(string[] args, Assembly assembly, bool includeHidden, Func<string, Type, object> customParser)
        {
            throw new NotImplementedException();
        }

        public static string OptionNameFor(Type type, string fieldName)
        {
            throw new NotImplementedException();
        }
    }
}
