// Stand-in for Mono.Linker's reference loading: loads every assembly the loaded ones reference.
namespace Mono.Linker.Steps
{
    public class LoadReferencesStep : IStep
    {
        public void Process(LinkContext context)
        {
        }
    }
}
