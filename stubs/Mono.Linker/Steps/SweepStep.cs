// Stand-in for Mono.Linker's SweepStep: removes what was not marked.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class SweepStep : IStep
    {
        private readonly bool _deleteUnusedAssemblies;
        private readonly bool _keepFacades;
        private AnnotationStore _annotations;

        public SweepStep(bool deleteUnusedAssemblies, bool keepFacades)
        {
            _deleteUnusedAssemblies = deleteUnusedAssemblies;
            _keepFacades = keepFacades;
        }

        public void Process(LinkContext context)
        {
            _annotations = context.Annotations;
            var assemblies = context.GetAssemblies().ToList();
            foreach (var assembly in assemblies.Where(a => _annotations.GetAction(a) == AssemblyAction.Link))
            {
                var module = assembly.MainModule;
                var isFacade = module.Types.All(t => t.Name == "<Module>") && module.HasExportedTypes;
                if (_deleteUnusedAssemblies && !module.GetTypes().Any(_annotations.IsMarked) && !(isFacade && _keepFacades))
                    _annotations.SetAction(assembly, AssemblyAction.Delete);
            }

            var deleted = new HashSet<string>(assemblies.Where(a => _annotations.GetAction(a) == AssemblyAction.Delete).Select(a => a.Name.Name));
            foreach (var assembly in assemblies.Where(a => _annotations.GetAction(a) == AssemblyAction.Link))
            {
                var module = assembly.MainModule;
                SweepCollection(module.Types, t => t.Name == "<Module>" || _annotations.IsMarked(t));
                foreach (var type in module.GetTypes().ToList())
                    SweepType(type);
                SweepAttributes(assembly);
                SweepAttributes(module);
                SweepCollection(module.ExportedTypes, e => !deleted.Contains(e.Scope.Name));
                SweepCollection(module.AssemblyReferences, r => !deleted.Contains(r.Name));
            }
        }

        private void SweepType(TypeDefinition type)
        {
            SweepCollection(type.NestedTypes, _annotations.IsMarked);
            SweepCollection(type.Methods, _annotations.IsMarked);
            SweepCollection(type.Fields, _annotations.IsMarked);
            foreach (var property in type.Properties)
            {
                if (!_annotations.IsMarked(property.GetMethod))
                    property.GetMethod = null;
                if (!_annotations.IsMarked(property.SetMethod))
                    property.SetMethod = null;
            }
            SweepCollection(type.Properties, p => _annotations.IsMarked(p) && (p.GetMethod != null || p.SetMethod != null));
            SweepCollection(type.Events, e => _annotations.IsMarked(e) && e.AddMethod != null && _annotations.IsMarked(e.AddMethod));

            SweepAttributes(type);
            foreach (var implementation in type.Interfaces)
                SweepAttributes(implementation);
            foreach (var member in type.Methods.Cast<ICustomAttributeProvider>().Concat(type.Fields).Concat(type.Properties).Concat(type.Events))
                SweepAttributes(member);
            foreach (var method in type.Methods)
            {
                SweepAttributes(method.MethodReturnType);
                foreach (var parameter in method.Parameters)
                    SweepAttributes(parameter);
                SweepGenericParameters(method);
            }
            SweepGenericParameters(type);
        }

        private void SweepGenericParameters(IGenericParameterProvider provider)
        {
            foreach (var parameter in provider.GenericParameters)
            {
                SweepAttributes(parameter);
                foreach (var constraint in parameter.Constraints)
                    SweepAttributes(constraint);
            }
        }

        private void SweepAttributes(ICustomAttributeProvider provider)
        {
            if (provider.HasCustomAttributes)
                SweepCollection(provider.CustomAttributes, _annotations.IsMarked);
        }

        private static void SweepCollection<T>(IList<T> items, System.Func<T, bool> keep)
        {
            for (var i = items.Count - 1; i >= 0; i--)
            {
                if (!keep(items[i]))
                    items.RemoveAt(i);
            }
        }
    }
}
