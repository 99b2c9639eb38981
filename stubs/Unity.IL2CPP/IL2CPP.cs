// Stand-in for the parts of Unity.IL2CPP the linker calls: the set-option attribute test, the
// missing-method matching and the portable IO helpers.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP
{
    public static class CompilerServicesSupport
    {
        public static bool IsSetOptionAttribute(CustomAttribute ca)
        {
            return ca.AttributeType.FullName == "Unity.IL2CPP.CompilerServices.Il2CppSetOptionAttribute";
        }
    }

    public static class MissingMethodStubber
    {
        public static bool IsInterfaceImplementation(MethodReference missing, MethodDefinition candidate)
        {
            if (candidate.Overrides.Any(o => o.DeclaringType.FullName == missing.DeclaringType.FullName && MethodReferenceComparer.AreSignaturesEqual(o, missing)))
                return true;
            return candidate.IsVirtual && MethodReferenceComparer.AreSignaturesEqual(candidate, missing);
        }
    }
}

namespace Unity.IL2CPP.Portability
{
    public class StreamWriter : System.IO.StreamWriter
    {
        public StreamWriter(string path, bool append) : base(path, append)
        {
        }
    }

    public static class EnumerableExtensions
    {
        public static string AggregateWithNewLine(IEnumerable<string> lines)
        {
            return string.Join("\n", lines);
        }

        public static ReadOnlyCollection<string> AsReadOnlyPortable(this string[] items)
        {
            return items == null ? null : new ReadOnlyCollection<string>(items);
        }
    }
}
