/*
 * Marks engine modules and their natively required members as marking reaches code in them. When a
 * reached method or field matches the module rules, the engine module of its assembly is marked.
 * Then every module it references and every member listed as required by native code in it are
 * marked, each module at most once. Members marked through that native list are remembered, so
 * reaching them later does not repeat the module check. After marking, DoAdditionalProcessing
 * picks up modules that were marked by other paths but never processed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.Cecil.Tasks;
using Unity.Cecil.Visitor;
using Unity.IL2CPP.Common;
using AlreTro.EngineStripping;
using AlreTro.Serialization;
using AlreTro.Steps.MarkingState;


namespace AlreTro.Steps.Marking
{
    public class EngineStrippingMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Properties already handled as natively required; a second request for the same property
        /// is ignored.
        /// </summary>
        private readonly HashSet<PropertyDefinition> _markedProperties = new HashSet<PropertyDefinition>();
        /// <summary>
        /// Modules whose references and native members have been handled; this also ends recursion
        /// on cyclic module references.
        /// </summary>
        private readonly HashSet<EngineModule> _processedModules = new HashSet<EngineModule>();
        /// <summary>
        /// Members marked because native code requires them; later method or field callbacks for
        /// these skip the module check.
        /// </summary>
        private readonly HashSet<ICustomAttributeProvider> _noFurtherProcessingNeeded = new HashSet<ICustomAttributeProvider>();

        public EngineStrippingMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            if (NoAdditionalProcessingNeeded(method))
                return;

            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, method))
                MarkModuleOf(method);
        }

        public override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            if (NoAdditionalProcessingNeeded(field))
                return;

            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, field))
                MarkModuleOf(field);
        }

        public override void DoAdditionalProcessing()
        {
            // During marking we don't know the complete set of modules that should be marked. We will now handle the rest now that we know all the engine modules.
            // We recheck modules that we know are marked, but not yet processed.

            foreach (var m in Context.EngineStripping.GetModules())
            {
                if (!_processedModules.Contains(m)
                    && Context.Annotations.EngineStripping.IsModuleMarked(m))
                {
                    // The module is already annotated as marked, so passing false only processes
                    // its references and native members without marking it again.
                    MarkModule(m, false);
                }
            }
        }

        private bool NoAdditionalProcessingNeeded(ICustomAttributeProvider provider)
        {
            if (_noFurtherProcessingNeeded.Contains(provider))
                return true;

            return false;
        }

        private void MarkModuleOf(IMemberDefinition member)
        {
            // The module comes from the assembly that declares the member's type, and the
            // dependency is recorded before marking so the trace links the member to that module.
            var module = Context.EngineStripping.Resolve(member.DeclaringType.Module.Assembly);
            Tracer.AddDirectDependency(member, module);
            MarkModule(module);
        }

        private void MarkModule(EngineModule module, bool markEngineModule = true)
        {
            if (module == null)
                throw new ArgumentNullException("module");

            // Adding to the set before recursing means a cycle such as A referencing B referencing
            // A stops at the second visit of A.
            if (_processedModules.Contains(module))
                return;

            _processedModules.Add(module);

            if (markEngineModule)
            {
                // Mark the engine module itself.
                Context.Annotations.EngineStripping.Mark(module);
            }

            // Both passes run inside a tracer scope for the module, so dependencies found there
            // are attributed to it.
            using (Context.Tracer.PushScoped(module))
            {
                MarkModuleReferences(module, markEngineModule);
                MarkRequiredByNativeMembers(module);
            }
        }

        private void MarkModuleReferences(EngineModule module, bool markEngineModule)
        {
            // Referenced modules use the default argument, so their annotation is set even when
            // this module came from DoAdditionalProcessing.
            foreach (var m in module.ResolvedReferences(Context))
                MarkModule(m);
        }

        private void MarkRequiredByNativeMembers(EngineModule module)
        {
            using (Tracer.PushScoped(String.Format("RequiredByNative in {0}", module)))
            {
                foreach (var provider in Annotations.EngineStripping.RequiredByNativeMembersFor(module))
                    MarkRequiredByNativeMember(provider);
            }
        }

        private void MarkRequiredByNativeMember(ICustomAttributeProvider required)
        {
            // Added before the flag checks, so a field or property skipped because of
            // DisableRequiredByNativeForFieldsAndProperties is still excluded from later module
            // checks.
            _noFurtherProcessingNeeded.Add(required);

            if (required is FieldDefinition)
            {
                if (Context.DisableRequiredByNativeForFieldsAndProperties)
                    return;

                MarkField((FieldDefinition)required);
                return;
            }

            if (required is PropertyDefinition)
            {
                if (Context.DisableRequiredByNativeForFieldsAndProperties)
                    return;

                var property = (PropertyDefinition)required;

                if (_markedProperties.Contains(property))
                    return;

                _markedProperties.Add(property);

                MarkProperty(property);
                // A property lacking a getter or setter passes null here, and that accessor is
                // skipped.
                MarkMethodIfNotNull(property.GetMethod);
                MarkMethodIfNotNull(property.SetMethod);
                return;
            }

            if (required is EventDefinition)
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on events");

            if (required is MethodDefinition)
            {
                MarkMethod((MethodDefinition)required);

                if (Context.KeepOverloadsOfRequiredByNative)
                {
                    // Overloads are collected first so the tracer scope below is opened only when
                    // at least one exists.
                    var methodOverloads = ((MethodDefinition)required).Overloads().ToArray();
                    if (methodOverloads.Length > 0)
                    {
                        using (Tracer.PushScoped(String.Format("RequiredByNative Overload : {0}", required)))
                        {
                            foreach (var overload in methodOverloads)
                                MarkMethod(overload);
                        }
                    }
                }

                return;
            }

            if (required is TypeDefinition)
            {
                MarkType((TypeDefinition)required);
                return;
            }

            if (required is ModuleDefinition)
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on modules");

            if (required is AssemblyDefinition)
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on assemblies");

            throw new InvalidOperationException(String.Format("Unhandled ICustomAttributeProvider type during RequiredByNativeCodeAttribute processing : {0}", required));
        }
    }
}
