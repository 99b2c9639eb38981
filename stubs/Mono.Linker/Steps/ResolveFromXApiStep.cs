// Stand-in for Mono.Linker's api-info step: marks as roots the classes and members a mono-api-info descriptor lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class ResolveFromXApiStep : IStep
    {
        private static readonly string[] MemberKinds = { "method", "constructor", "field", "property", "event" };
        private readonly string _path;

        public ResolveFromXApiStep(string path)
        {
            _path = path;
        }

        public void Process(LinkContext context)
        {
            foreach (var assemblyElement in XDocument.Load(_path).Root.Elements("assembly"))
            {
                var assembly = context.Resolve(AssemblyNameReference.Parse((string)assemblyElement.Attribute("name")));
                foreach (var ns in assemblyElement.Elements("namespaces").Elements("namespace"))
                    MarkClasses(context, ns, name => assembly.MainModule.Types.FirstOrDefault(t => t.Namespace == (string)ns.Attribute("name") && t.Name == name));
            }
        }

        private void MarkClasses(LinkContext context, XElement parent, Func<string, TypeDefinition> find)
        {
            foreach (var element in parent.Elements("classes").Elements("class"))
            {
                var type = find((string)element.Attribute("name"));
                if (type == null)
                {
                    NotFound(context, element);
                    continue;
                }
                context.Annotations.Mark(type);
                MarkClasses(context, element, name => type.NestedTypes.FirstOrDefault(t => t.Name == name));

                var members = type.Methods.Select(m => (Kind: m.IsConstructor ? "constructor" : "method", Name: Signature(m), Items: new IMemberDefinition[] { m }))
                    .Concat(type.Fields.Select(f => ("field", f.Name, new IMemberDefinition[] { f })))
                    .Concat(type.Properties.Select(p => ("property", p.Name, new IMemberDefinition[] { p, p.GetMethod, p.SetMethod })))
                    .Concat(type.Events.Select(e => ("event", e.Name, new IMemberDefinition[] { e })))
                    .ToList<(string Kind, string Name, IMemberDefinition[] Items)>();
                foreach (var listed in element.Elements().Elements().Where(e => MemberKinds.Contains(e.Name.LocalName)))
                {
                    var found = members.Where(m => m.Kind == listed.Name.LocalName && m.Name == (string)listed.Attribute("name")).SelectMany(m => m.Items).Where(m => m != null).ToList();
                    if (found.Count == 0)
                        NotFound(context, listed);
                    foreach (var member in found)
                        context.Annotations.Mark(member);
                }
            }
        }

        private void NotFound(LinkContext context, XElement element)
        {
            context.Logger.LogMessage(MessageImportance.High, "Api-info descriptor {0}: no {1} matches {2}", _path, element.Name.LocalName, (string)element.Attribute("name"));
        }

        private static string Signature(MethodDefinition method)
        {
            return method.Name + "(" + string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName)) + ")";
        }
    }
}
