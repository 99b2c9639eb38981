// Stand-in for Mono.Linker's MarkStep: marks, from the roots, everything that kept code uses.
using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class MarkStep : IStep
    {
        protected LinkContext _context;

        public virtual void Process(LinkContext context)
        {
            _context = context;
        }

        public virtual void MarkCustomAttribute(CustomAttribute attribute) { }
        public virtual void MarkMethod(MethodReference method) { }
        public virtual void MarkType(TypeReference type) { }
        public virtual void MarkMethods(TypeDefinition type) { }
        public virtual void MarkField(FieldReference reference) { }
        public virtual void MarkProperty(PropertyDefinition prop) { }
        public virtual void MarkDefaultConstructor(TypeDefinition type) { }
        public virtual void MarkMethodIfNotNull(MethodReference method) { }
        public virtual void HandleUnresolvedType(TypeReference reference) { throw new AssemblyResolutionException(reference.Scope as AssemblyNameReference); }
        public virtual void HandleUnresolvedMethod(MethodReference reference) { throw new InvalidOperationException("Unresolved method " + reference.FullName); }
        public virtual TypeDefinition ResolveTypeDefinition(TypeReference type) { return type.Resolve(); }

        protected virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider) { return true; }
        protected virtual bool ShouldMarkTopLevelCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor) { return true; }
        protected virtual void DoAdditionalTypeProcessing(TypeDefinition type) { }
        protected virtual void DoAdditionalMethodProcessing(MethodDefinition method) { }
        protected virtual void DoAdditionalFieldProcessing(FieldDefinition field) { }
        protected virtual void DoAdditionalProcessing() { }
        protected virtual IDisposable EnterScope(object item) { return null; }
        protected virtual void OnMarked(object item) { }
    }
}
