// Stand-in for Mono.Linker's LinkContext: the loaded assemblies, their actions and the shared state of a link.
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace Mono.Linker
{
    public class LinkContext
    {
        private readonly Dictionary<string, AssemblyDefinition> _assemblies = new Dictionary<string, AssemblyDefinition>();
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        public LinkContext(AssemblyResolver resolver, AnnotationStore annotations)
        {
            Resolver = resolver;
            Annotations = annotations;
        }

        public AssemblyResolver Resolver { get; }
        public AnnotationStore Annotations { get; }
        public ILogger Logger { get; set; }
        public string OutputDirectory { get; set; }
        public AssemblyAction CoreAction { get; set; }
        public AssemblyAction UserAction { get; set; }
        public ReaderParameters ReaderParameters { get; set; } = new ReaderParameters();
        public Dictionary<string, AssemblyAction> Actions { get; } = new Dictionary<string, AssemblyAction>();

        /// <summary>
        /// These flags have fixed values and no setter here, while the linker's own context lets
        /// its options set them.
        /// </summary>
        public virtual bool KeepUsedAttributeTypesOnly => false;
        public virtual CodeOptimizations DisabledOptimizations => CodeOptimizations.None;
        public virtual bool KeepMembersForDebugger => false;
        public virtual bool StripSecurity => false;
        public virtual bool EnableReport => false;

        public void SetParameter(string key, string value)
        {
            _parameters[key] = value;
        }

        public string GetParameter(string key)
        {
            return _parameters.TryGetValue(key, out var value) ? value : null;
        }

        public IEnumerable<AssemblyDefinition> GetAssemblies()
        {
            return new List<AssemblyDefinition>(_assemblies.Values);
        }

        public AssemblyDefinition Resolve(string path)
        {
            var assembly = AssemblyDefinition.ReadAssembly(Path.GetFullPath(path), ReaderParameters);
            if (_assemblies.TryGetValue(assembly.Name.Name, out var known))
                return known;
            Resolver.CacheAssembly(assembly);
            return Register(assembly);
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            if (_assemblies.TryGetValue(name.Name, out var known))
                return known;
            return Register(Resolver.Resolve(name, ReaderParameters));
        }

        /// <summary>
        /// No name counts as core here, so without an Actions entry every assembly gets UserAction;
        /// the linker's own check treats core library names as core.
        /// </summary>
        protected virtual bool IsCore(AssemblyNameReference name)
        {
            return false;
        }

        private AssemblyDefinition Register(AssemblyDefinition assembly)
        {
            _assemblies[assembly.Name.Name] = assembly;
            Annotations.SetAction(assembly, Actions.TryGetValue(assembly.Name.Name, out var action) ? action : IsCore(assembly.Name) ? CoreAction : UserAction);
            return assembly;
        }
    }
}
