/*
 * Extends the base marking with a fixed list of extensions that get a say in attribute marking and
 * extra work on every processed type, method and field. Process fills that list before calling
 * base.Process, so each hook sees all extensions from the first marked item on. Extensions are
 * asked in list order. For the two attribute questions, the first extension that claims the case
 * decides, and the base rule answers otherwise. Marking is also reported to the context's Tracer:
 * EnterScope pushes the item being processed, and OnMarked records each new mark under that scope.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Marking
{
    public class UnityMarkStep : MarkStep, IMarkStepCallbacks
    {
        private readonly List<BaseMarkStepExtension> _extensions = new List<BaseMarkStepExtension>();

        /// <summary>
        /// The cast holds only when the step is run with a UnityLinkContext; any other context
        /// fails here on first use.
        /// </summary>
        public UnityLinkContext Context => (UnityLinkContext)_context;

        public override void Process(LinkContext context)
        {
            _context = context;
            _extensions.Add(new UnityMarking(this));
            _extensions.Add(new MonoBehaviourMarking(this));
            _extensions.Add(new CommonRuntimeMarking(this));
            _extensions.Add(new ComMarking(this));
            _extensions.Add(new Il2CppMarking(this));
            _extensions.Add(new IntPtrMarking(this));
            _extensions.Add(new PrimitiveMarking(this));
            _extensions.Add(new TinyMarking(this));
            _extensions.Add(new UnresolvedStubMarking(this));
            // This extension joins only after the engine stripping context has been set up. When
            // it does, it is the last one asked.
            if (Context.EngineStripping.IsInitialized)
                _extensions.Add(new EngineStrippingMarking(this));
            base.Process(context);
        }

        protected override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider)
        {
            foreach (var extension in _extensions)
            {
                // A true return means the extension claims this attribute, and value is its
                // answer, which may be false. Later extensions and the base rule are then not
                // asked.
                if (extension.ShouldMarkCustomAttribute(ca, provider, out var value))
                    return value;
            }
            return base.ShouldMarkCustomAttribute(ca, provider);
        }

        protected override bool ShouldMarkTopLevelCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor)
        {
            foreach (var extension in _extensions)
            {
                if (extension.ShouldMarkTopLevelCustomAttribute(ca, provider, resolvedConstructor, out var value))
                    return value;
            }
            return base.ShouldMarkTopLevelCustomAttribute(ca, provider, resolvedConstructor);
        }

        /// <summary>
        /// Unlike the attribute questions, every extension runs here, in list order, with no early
        /// exit.
        /// </summary>
        protected override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalTypeProcessing(type);
        }

        protected override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalMethodProcessing(method);
        }

        protected override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalFieldProcessing(field);
        }

        protected override void DoAdditionalProcessing()
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalProcessing();
        }

        public override void HandleUnresolvedType(TypeReference reference)
        {
            // Unless SkipUnresolved is set, the base handler runs first. The extensions are given
            // the reference after it.
            if (!LinkerOptions.SkipUnresolved)
                base.HandleUnresolvedType(reference);
            foreach (var extension in _extensions)
                extension.HandleUnresolvedType(reference);
        }

        public override void HandleUnresolvedMethod(MethodReference reference)
        {
            if (!LinkerOptions.SkipUnresolved)
                base.HandleUnresolvedMethod(reference);
            foreach (var extension in _extensions)
                extension.HandleUnresolvedMethod(reference);
        }

        protected override IDisposable EnterScope(object item)
        {
            // Disposing the returned scope pops the item again, so marks made while it is
            // processed are recorded with it as their source.
            return Context.Tracer.PushScoped(item);
        }

        protected override void OnMarked(object item)
        {
            Context.Tracer.AddDependency(item, true);
        }
    }
}
