/*
 * Helpers for link-time attributes and for the fields reachable through a serialized field's type.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using AlreTro;

namespace UnityEngine
{
    public static class Utilities
    {
        public static bool IsLinkTimeAttribute(CustomAttribute ca)
        {
            // Only the exact namespace UnityEngine.Scripting matches. Attributes in namespaces
            // below it do not.
            return ca.AttributeType.Namespace == "UnityEngine.Scripting";
        }

        /// <summary>
        /// Collects the fields of the field's type, each followed by the fields reachable through
        /// its own type, with one visited set for the whole walk.
        /// </summary>
        public static IEnumerable<FieldDefinition> AllFieldsOfPossibleNestedType(UnityLinkContext context, TypeReference fieldType)
        {
            return FieldsOf(fieldType, new HashSet<TypeDefinition>());
        }

        private static IEnumerable<FieldDefinition> FieldsOf(TypeReference fieldType, HashSet<TypeDefinition> visited)
        {
            // Unwraps arrays and List`1 to their element type, however deeply nested. For example,
            // List<Foo[]>[] becomes List<Foo[]>, then Foo[], then Foo.
            while (fieldType is ArrayType || fieldType is GenericInstanceType generic && generic.ElementType.FullName == "System.Collections.Generic.List`1")
                fieldType = fieldType is ArrayType array ? array.ElementType : ((GenericInstanceType)fieldType).GenericArguments[0];

            var type = fieldType.Resolve();
            // The walk stops at an unresolved type, an enum, a primitive, a reference type not
            // marked Serializable, or a type already visited. The last case ends cycles and means
            // a type reached twice adds its fields only once.
            if (type == null || type.IsEnum || type.IsPrimitive || !(type.IsValueType || type.IsSerializable) || !visited.Add(type))
                return Enumerable.Empty<FieldDefinition>();

            // ToList evaluates the recursion now, so the shared visited set is filled in field
            // order before anything is returned.
            return type.Fields.SelectMany(f => new[] { f }.Concat(FieldsOf(f.FieldType, visited))).ToList();
        }
    }
}
