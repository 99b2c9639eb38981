// Stand-in for Mono.Linker's SweepStep: removes what was not marked.
namespace Mono.Linker.Steps
{
    public class SweepStep : IStep
    {
        private readonly bool _deleteUnusedAssemblies;
        private readonly bool _keepFacades;

        public SweepStep(bool deleteUnusedAssemblies, bool keepFacades)
        {
            _deleteUnusedAssemblies = deleteUnusedAssemblies;
            _keepFacades = keepFacades;
        }

        public void Process(LinkContext context)
        {
        }
    }
}
