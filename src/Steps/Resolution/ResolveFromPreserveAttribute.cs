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
        }

        public static bool IsPreserveAttribute(TypeReference type)
        {
            return type.Name == "PreserveAttribute";
        }
    }
}
