// Stand-in for the Unity.Cecil helper extensions on Mono.Cecil types.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Cecil.Extensions
{
    public static class TypeExtensions
    {
        public static IEnumerable<TypeDefinition> AllDefinedTypes(this AssemblyDefinition assembly)
        {
            return assembly.Modules.SelectMany(m => m.GetTypes());
        }

        public static bool DerivesFrom(this TypeDefinition type, TypeReference baseType, bool checkInterfaces)
        {
            for (var current = type.BaseType?.Resolve(); current != null; current = current.BaseType?.Resolve())
            {
                if (current.FullName == baseType.FullName)
                    return true;
            }
            return checkInterfaces && type.Interfaces.Any(i => i.InterfaceType.FullName == baseType.FullName);
        }
    }
}

namespace Unity.Cecil.Tasks
{
    public static class MethodExtensions
    {
        public static IEnumerable<MethodDefinition> Overloads(this MethodDefinition method)
        {
            return method.DeclaringType.Methods.Where(m => m != method && m.Name == method.Name);
        }
    }
}

namespace Unity.Cecil.Visitor
{
    public static class BodyExtensions
    {
        public static bool NoOrEmptyBody(this MethodDefinition method)
        {
            return !method.HasBody || method.Body.Instructions.All(i => i.OpCode.Code == Code.Nop || i.OpCode.Code == Code.Ret);
        }
    }
}
