// Stand-in for Mono.Linker's link xml step: marks as roots what a link xml file names.
using System.Collections.Generic;

namespace Mono.Linker.Steps
{
    public class ResolveFromXmlStep : IStep
    {
        private readonly string _path;
        private readonly ICollection<string> _disabledFeatures;

        public ResolveFromXmlStep(string path, ICollection<string> disabledFeatures)
        {
            _path = path;
            _disabledFeatures = disabledFeatures;
        }

        public void Process(LinkContext context)
        {
        }
    }
}
