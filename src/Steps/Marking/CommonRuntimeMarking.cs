/*
 * Keeps two interop callback attributes whenever the marking step asks about them, and defers
 * every other attribute to the base decision.
 */
using Mono.Cecil;
using Unity.Cecil.Visitor;
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps.Marking
{
    public class CommonRuntimeMarking : BaseMarkStepExtension
    {
        public CommonRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            // Matching uses the simple name only, so an attribute of this name in any namespace is
            // kept; returning true means value holds the decision.
            if (ca.AttributeType.Name == "MonoPInvokeCallbackAttribute")
            {
                value = true;
                return true;
            }

            if (ca.AttributeType.Name == "UnmanagedFunctionPointerAttribute")
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
