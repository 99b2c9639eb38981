/*
 * Callbacks a marking step offers its helpers: access to the link context, and requests to mark
 * attributes, methods, types, fields, properties and default constructors. It also offers hooks
 * for references that fail to resolve and resolution of type references.
 */
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps.Marking
{
    public interface IMarkStepCallbacks
    {
        UnityLinkContext Context { get; }
        void MarkCustomAttribute(CustomAttribute attribute);
        void MarkMethod(MethodReference method);
        void MarkType(TypeReference type);
        void MarkMethods(TypeDefinition type);
        void MarkField(FieldReference reference);
        void MarkProperty(PropertyDefinition prop);
        void MarkDefaultConstructor(TypeDefinition type);
        void MarkMethodIfNotNull(MethodReference method);
        void HandleUnresolvedType(TypeReference reference);
        void HandleUnresolvedMethod(MethodReference reference);
        TypeDefinition ResolveTypeDefinition(TypeReference type);
    }
}
