/*
 * Decides on two attributes for IL2CPP: set-option attributes are kept, and ContextStaticAttribute
 * is dropped when only used attribute types are kept. Every other attribute goes to the base
 * decision.
 */
using System;
using Mono.Cecil;
using Unity.Cecil.Tasks;
using Unity.Cecil.Visitor;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using AlreTro.Steps.MarkingState;

namespace AlreTro.Steps.Marking
{
    public class Il2CppMarking : BaseMarkStepExtension
    {
        public Il2CppMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (CompilerServicesSupport.IsSetOptionAttribute(ca))
            {
                value = true;
                return true;
            }

            if (Context.KeepUsedAttributeTypesOnly)
            {
                // Matched by full name; returning true with value false removes the attribute
                // instead of deferring.
                if (ca.AttributeType.FullName == "System.ContextStaticAttribute")
                {
                    value = false;
                    return true;
                }
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
