// Stand-in for Mono.Linker's OutputStep: writes linked assemblies and copies the rest.
namespace Mono.Linker.Steps
{
    public class OutputStep : IStep
    {
        private readonly bool _linkSymbols;
        private readonly bool _regenGuid;

        public OutputStep(bool linkSymbols, bool regenGuid)
        {
            _linkSymbols = linkSymbols;
            _regenGuid = regenGuid;
        }

        public void Process(LinkContext context)
        {
        }
    }
}
