/*
 * Marks every IntPtr field of types in UnityEngine or UnityEditor namespaces, including the fields
 * of their nested types at any depth, whenever such a type is processed.
 */
using Mono.Cecil;
using Unity.Cecil.Tasks;

namespace AlreTro.Steps.Marking
{
    public class IntPtrMarking : BaseMarkStepExtension
    {
        public IntPtrMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (!IsInUnityNamespace(type))
                return;

            PreserveIntPtrFieldsInType(type);
        }

        private void PreserveIntPtrFieldsInType(TypeDefinition type)
        {
            PreserveAllIntPtrFields(type);

            // Nested types are walked recursively, so a type two levels deep inside a Unity type
            // is covered by the outer call.
            foreach (var nested in type.NestedTypes)
                PreserveIntPtrFieldsInType(nested);
        }

        private void PreserveAllIntPtrFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                // Only IntPtr is matched; UIntPtr fields are not marked here.
                if (field.FieldType.MetadataType == MetadataType.IntPtr)
                    MarkField(field);
            }
        }

        private bool IsInUnityNamespace(TypeDefinition type)
        {
            // StartsWith also matches longer namespaces such as UnityEngine.UI or
            // UnityEditorInternal.
            return type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("UnityEditor");
        }
    }
}
