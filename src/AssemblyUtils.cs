/*
 * Classifies assemblies by simple name: IsCore counts the base class libraries and
 * UnityEngine.CoreModule as core, and IsUnityEngineModule matches the other UnityEngine.*Module
 * assemblies, so CoreModule passes only the core test.
 */
using Mono.Cecil;

namespace AlreTro
{
    public static class AssemblyUtils
    {
        public static bool IsCore(AssemblyNameReference name)
        {
            var n = name.Name;
            // The dotted prefixes match whole name segments: "System" and "System.Xml" match, but
            // "SystemFoo" does not.
            return n == "mscorlib" || n == "netstandard" || n == "System" || n.StartsWith("System.") || n.StartsWith("Microsoft.") || n.StartsWith("Mono.") || n == "UnityEngine.CoreModule";
        }

        public static bool IsUnityEngineModule(AssemblyDefinition assembly)
        {
            var n = assembly.Name.Name;
            return n.StartsWith("UnityEngine.") && n.EndsWith("Module") && n != "UnityEngine.CoreModule";
        }

        public static bool IsUnityEngineModuleAttributeType(TypeReference type)
        {
            // The full name is compared, so a type with this simple name in another namespace does
            // not match.
            return type.FullName == "UnityEngine.UnityEngineModuleAssembly";
        }
    }
}
