/*
 * The link context used by this program. It builds the base with a UnityAnnotationStore and
 * exposes that store typed through a new Annotations property. It also owns the engine stripping
 * context and the Tracer. The base's virtual switches and its own settings are read from the
 * static LinkerOptions each time they are accessed, so option changes made after construction are
 * seen. Unresolved types and methods reported to it are collected in lists that keep duplicates
 * and order.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Common.Profiles;
using AlreTro.EngineStripping;
using AlreTro.Steps.MarkingState;
using AlreTro.Tracing;

namespace AlreTro
{
    public class UnityLinkContext : LinkContext
    {
        private readonly List<TypeReference> _unresolvedTypes = new List<TypeReference>();
        private readonly List<MethodReference> _unresolvedMethods = new List<MethodReference>();

        public UnityLinkContext(AssemblyResolver resolver) : base(resolver, new UnityAnnotationStore())
        {
            // This uses the typed Annotations property, which works because the constructor passed
            // a UnityAnnotationStore to the base just above.
            Annotations.EngineStripping = new EngineStrippingAnnotations(this);
            EngineStripping = new EngineStrippingContext(this);
        }

        /// <summary>
        /// This hides the base property rather than overriding it. Code holding a plain LinkContext
        /// gets the same object, but typed as the base store without the Unity members.
        /// </summary>
        public new UnityAnnotationStore Annotations => (UnityAnnotationStore)base.Annotations;
        public EngineStrippingContext EngineStripping { get; }
        public Tracer Tracer { get; } = new Tracer();
        public NPath DiagnosticsOutputDirectory { get; set; }

        public override bool KeepUsedAttributeTypesOnly => LinkerOptions.UsedAttrsOnly;
        public override CodeOptimizations DisabledOptimizations => LinkerOptions.DisableOptimization;
        public override bool KeepMembersForDebugger => LinkerOptions.KeepDebugMembers;
        public override bool StripSecurity => LinkerOptions.StripSecurity;
        public override bool EnableReport => LinkerOptions.EnableReport;
        public RuntimeProfile DotnetProfile => LinkerOptions.Dotnetprofile;
        public bool DisableEngineModuleSupport => LinkerOptions.DisableEngineModuleSupport;
        public bool EnableEngineModuleStripping => LinkerOptions.EnableEngineModuleStripping;
        public NPath EngineModulesAssetFile => LinkerOptions.EngineModulesAssetFile;
        public bool DisableRequiredByNativeForFieldsAndProperties => LinkerOptions.DisableRequiredByNativeForFieldsAndProperties;
        public bool KeepOverloadsOfRequiredByNative => LinkerOptions.KeepOverloadsOfRequiredByNative;
        public bool KeepLinkTimeAttributes => LinkerOptions.KeepLinkTimeAttributes;
        public UnityRootResolutionStrategy UnityRootStrategy => LinkerOptions.UnityRootStrategy;

        /// <summary>
        /// The live list is exposed as an enumerable, so references added later show up through it.
        /// </summary>
        public IEnumerable<TypeReference> UnresolvedTypes => _unresolvedTypes;
        public IEnumerable<MethodReference> UnresolvedMethods => _unresolvedMethods;

        public void AddUnresolvedType(TypeReference type)
        {
            _unresolvedTypes.Add(type);
        }

        public void AddUnresolvedMethod(MethodReference method)
        {
            _unresolvedMethods.Add(method);
        }

        /// <summary>
        /// Decides, through AssemblyUtils, which assembly names the base context treats as core.
        /// </summary>
        protected override bool IsCore(AssemblyNameReference name)
        {
            return AssemblyUtils.IsCore(name);
        }
    }
}
