/*
 * Roots types from the assembly at the given path. Under UltraConservative, every type is marked
 * with its members. Otherwise only types that MonoBehaviorUtilities reports as MonoBehaviour or
 * ScriptableObject are marked, and without their members.
 */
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
            var unityContext = (UnityLinkContext)context;
            // Cecil's GetTypes also yields nested types, so nested MonoBehaviours are found too.
            foreach (var type in context.Resolve(_path).MainModule.GetTypes())
            {
                if (unityContext.UnityRootStrategy == UnityRootResolutionStrategy.UltraConservative)
                    ResolveFromAssemblyStep.MarkTypeWithMembers(context.Annotations, type);
                else if (MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(unityContext, type))
                    context.Annotations.Mark(type);
            }
        }
    }
}
