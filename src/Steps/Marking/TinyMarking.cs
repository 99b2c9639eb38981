/*
 * Keeps CompilerGeneratedAttribute when building for the UnityTiny profile; every other attribute,
 * and every attribute on other profiles, goes to the base decision.
 */
using Unity.Cecil.Tasks;
using Mono.Cecil;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro.Steps.Marking
{
    public class TinyMarking : BaseMarkStepExtension
    {
        public TinyMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (Context.DotnetProfile == Profile.UnityTiny)
            {
                var attributeType = ca.AttributeType;
                // Namespace and simple name are both compared, so a same-named attribute in
                // another namespace is not kept here.
                if (attributeType.Namespace == "System.Runtime.CompilerServices"
                    && attributeType.Name == "CompilerGeneratedAttribute")
                {
                    value = true;
                    return true;
                }
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
