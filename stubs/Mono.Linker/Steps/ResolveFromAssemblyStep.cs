// Stand-in for Mono.Linker's root step: loads an assembly and marks its types and members as roots.
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class ResolveFromAssemblyStep : IStep
    {
        private readonly string _path;
        private readonly bool _publicOnly;

        public ResolveFromAssemblyStep(string path, bool publicOnly)
        {
            _path = path;
            _publicOnly = publicOnly;
        }

        public void Process(LinkContext context)
        {
            var assembly = context.Resolve(_path);
        }
    }
}
