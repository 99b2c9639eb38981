/*
 * Roots every type and member in Link assemblies that carries a PreserveAttribute, marking it in
 * the annotations so that later marking starts from it.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Cecil.Extensions;

namespace AlreTro.Steps.Resolution
{
    public class ResolveFromPreserveAttribute : IStep
    {
        public void Process(LinkContext context)
        {
            foreach (var assembly in context.GetAssemblies().Where(a => context.Annotations.GetAction(a) == AssemblyAction.Link))
            {
                foreach (var type in assembly.AllDefinedTypes())
                {
                    // The type itself is put in front of its members, so a type with the attribute
                    // is marked even when none of its members has it.
                    foreach (var provider in ResolveFromAssemblyStep.Members(type).Prepend(type).Where(m => m.CustomAttributes.Any(ca => IsPreserveAttribute(ca.AttributeType))))
                        context.Annotations.Mark(provider);
                }
            }
        }

        public static bool IsPreserveAttribute(TypeReference type)
        {
            // Only the simple name is compared, so a PreserveAttribute from any namespace counts,
            // while an attribute named just Preserve does not.
            return type.Name == "PreserveAttribute";
        }
    }
}
