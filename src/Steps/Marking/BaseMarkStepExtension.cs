/*
 * Base class for extensions that hook into marking, with per-type, per-method and per-field hooks
 * plus a general one, all empty by default. The attribute hooks default to returning false with
 * value false. The unresolved-reference hooks do nothing by default. The protected helpers forward
 * to the IMarkStepCallbacks given at construction, so a subclass marks and resolves through that
 * same object.
 */
using Mono.Cecil;
using AlreTro.Steps.MarkingState;
using AlreTro.Tracing;

namespace AlreTro.Steps.Marking
{
    public abstract class BaseMarkStepExtension
    {
        private readonly IMarkStepCallbacks _callbacks;

        protected BaseMarkStepExtension(IMarkStepCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        /// <summary>
        /// Context, Annotations and Tracer are read through the callbacks on every access; nothing
        /// is cached here.
        /// </summary>
        public UnityLinkContext Context => _callbacks.Context;
        public UnityAnnotationStore Annotations => Context.Annotations;
        public Tracer Tracer => Context.Tracer;

        public virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        public virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        public virtual void DoAdditionalFieldProcessing(FieldDefinition field)
        {
        }

        public virtual void DoAdditionalProcessing()
        {
        }

        /// <summary>
        /// The default returns false and sets value to false; an override that returns true
        /// supplies its own value.
        /// </summary>
        public virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor, out bool value)
        {
            value = false;
            return false;
        }

        public virtual void HandleUnresolvedType(TypeReference reference)
        {
        }

        public virtual void HandleUnresolvedMethod(MethodReference reference)
        {
        }

        /// <summary>
        /// Each helper passes its argument straight to the matching callback and adds no checks of
        /// its own.
        /// </summary>
        protected TypeDefinition ResolveTypeDefinition(TypeReference type) => _callbacks.ResolveTypeDefinition(type);
        protected void MarkMethods(TypeDefinition type) => _callbacks.MarkMethods(type);
        protected void MarkField(FieldReference field) => _callbacks.MarkField(field);
        protected void MarkProperty(PropertyDefinition property) => _callbacks.MarkProperty(property);
        protected void MarkMethodIfNotNull(MethodReference method) => _callbacks.MarkMethodIfNotNull(method);
        protected void MarkMethod(MethodReference method) => _callbacks.MarkMethod(method);
        protected void MarkType(TypeReference type) => _callbacks.MarkType(type);
    }
}
