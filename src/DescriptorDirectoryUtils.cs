/*
 * Finds the descriptor directories next to the running program for a runtime profile and a .NET
 * runtime, and tells which rule sets SupportedWithOldMono accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    public static class DescriptorDirectoryUtils
    {
        public static IEnumerable<NPath> DirectoriesFor(RuntimeProfile profile, DotnetRuntime runtime, RuleSet ruleSet)
        {
            var descriptors = new NPath(AppContext.BaseDirectory).Combine("descriptors");
            // The profile directory comes first, then the runtime's enum name in lower case;
            // directories that don't exist are left out, so the result may be empty.
            return new[] { descriptors.Combine(profile.Name), descriptors.Combine(runtime.ToString().ToLowerInvariant()) }.Where(d => d.DirectoryExists());
        }

        public static bool SupportedWithOldMono(this RuleSet ruleSet)
        {
            // Any other RuleSet value gives false.
            return ruleSet == RuleSet.Conservative || ruleSet == RuleSet.Aggressive;
        }
    }
}
