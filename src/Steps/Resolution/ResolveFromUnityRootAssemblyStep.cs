using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Resolution
{
    public class ResolveFromUnityRootAssemblyStep : IStep
    {
        private readonly string _path;

        public ResolveFromUnityRootAssemblyStep(string path)
        {
            _path = path;
        }

        public void Process(LinkContext context)
        {
        }
    }
}
