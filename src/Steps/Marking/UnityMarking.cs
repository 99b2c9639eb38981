using Mono.Cecil;
using UnityEngine;
using Unity.Cecil.Tasks;
using Unity.Cecil.Visitor;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;
using AlreTro.Serialization;
using AlreTro.Steps.MarkingState;
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps.Marking
{
    public class UnityMarking : BaseMarkStepExtension
    {
        public UnityMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (Utilities.IsLinkTimeAttribute(ca))
            {
                // When the 'keep-link-time-attributes' command-line switch is enabled, we do not strip
                // link-time attributes.
                value = Context.KeepLinkTimeAttributes;
                return true;
            }
            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        public override bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor, out bool value)
        {
            if (ResolveFromPreserveAttribute.IsPreserveAttribute(attribute.AttributeType))
            {
                // If we run across a [Preserve] attribute, default is to remove it during
                // linking unless we specify 'keep-link-time-attributes'.
                value = Context.KeepLinkTimeAttributes;
                return true;
            }
            if (AssemblyUtils.IsUnityEngineModuleAttributeType(attribute.AttributeType))
            {
                // We want to always keep UnityEngine ModuleAttributes
                value = true;
                return true;
            }
            return base.ShouldMarkTopLevelCustomAttribute(attribute, provider, resolvedConstructor, out value);
        }
    }
}
