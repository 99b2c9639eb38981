// Stand-in for Mono.Linker's reference loading: loads every assembly the loaded ones reference.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class LoadReferencesStep : IStep
    {
        public void Process(LinkContext context)
        {
            var pending = new Queue<AssemblyDefinition>(context.GetAssemblies());
            var seen = new HashSet<AssemblyDefinition>(pending);
            while (pending.Count > 0)
            {
                foreach (var reference in pending.Dequeue().Modules.SelectMany(m => m.AssemblyReferences))
                {
                    try
                    {
                        var assembly = context.Resolve(reference);
                        if (seen.Add(assembly))
                            pending.Enqueue(assembly);
                    }
                    catch (AssemblyResolutionException)
                    {
                        context.Logger.LogMessage(MessageImportance.Normal, "Could not load the referenced assembly {0}", reference.FullName);
                    }
                }
            }
        }
    }
}
