// Stand-in for Mono.Linker's annotation store: what is marked, processed, and each assembly's action.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker
{
    public class AnnotationStore
    {
        private readonly HashSet<object> _marked = new HashSet<object>();
        private readonly HashSet<object> _processed = new HashSet<object>();
        private readonly Dictionary<AssemblyDefinition, AssemblyAction> _actions = new Dictionary<AssemblyDefinition, AssemblyAction>();

        public bool Mark(object item)
        {
            return _marked.Add(item);
        }

        public bool IsMarked(object item)
        {
            return _marked.Contains(item);
        }

        public bool Processed(object item)
        {
            return _processed.Add(item);
        }

        public bool IsProcessed(object item)
        {
            return _processed.Contains(item);
        }

        public void SetAction(AssemblyDefinition assembly, AssemblyAction action)
        {
            _actions[assembly] = action;
        }

        public AssemblyAction GetAction(AssemblyDefinition assembly)
        {
            // An assembly with no recorded action gives Skip in this stub, whereas Mono.Linker's
            // AnnotationStore throws an InvalidOperationException.
            return _actions.TryGetValue(assembly, out var action) ? action : AssemblyAction.Skip;
        }
    }
}
