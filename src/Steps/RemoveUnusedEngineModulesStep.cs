/*
 * Deletes engine module assemblies that nothing marked. The step does nothing unless engine
 * stripping was set up and module stripping is enabled, and it changes only modules that are
 * strippable, unmarked and whose assembly action is Link.
 */
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class RemoveUnusedEngineModulesStep : IStep
    {
        public void Process(LinkContext linkContext)
        {
            var context = (UnityLinkContext)linkContext;
            if (!context.EngineStripping.IsInitialized || !context.EnableEngineModuleStripping)
                return;

            // The sweep then drops the references and forwarders to them.
            foreach (var module in context.EngineStripping.GetModules())
            {
                // Assemblies with Copy, Skip or any other action than Link are left as they are,
                // even when their module is unmarked.
                if (module.Strippable && !context.Annotations.EngineStripping.IsModuleMarked(module) && context.Annotations.GetAction(module.Assembly) == AssemblyAction.Link)
                    context.Annotations.SetAction(module.Assembly, AssemblyAction.Delete);
            }
        }
    }
}
