using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class AddUnresolvedStubsStep : IStep
    {
        public void Process(LinkContext context)
        {
        }

        public static void MarkAssemblyOfType(UnityLinkContext context, TypeReference type)
        {
        }
    }
}
