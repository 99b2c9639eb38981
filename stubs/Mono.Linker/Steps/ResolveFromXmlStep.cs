// Stand-in for Mono.Linker's link xml step: marks as roots what a link xml file names.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class ResolveFromXmlStep : IStep
    {
        private readonly string _path;
        private readonly ICollection<string> _disabledFeatures;

        public ResolveFromXmlStep(string path, ICollection<string> disabledFeatures)
        {
            _path = path;
            _disabledFeatures = disabledFeatures;
        }

        public void Process(LinkContext context)
        {
            var annotations = context.Annotations;
            foreach (var element in Children(XDocument.Load(_path).Root, "assembly"))
            {
                var assembly = context.Resolve(AssemblyNameReference.Parse((string)element.Attribute("fullname")));
                var types = assembly.MainModule.GetTypes().ToList();
                if ((string)element.Attribute("preserve") == "all" || !element.HasElements)
                {
                    foreach (var type in types)
                        ResolveFromAssemblyStep.MarkTypeWithMembers(annotations, type);
                }
                foreach (var ns in Children(element, "namespace"))
                {
                    foreach (var type in types.Where(t => t.Namespace == (string)ns.Attribute("fullname")))
                        ResolveFromAssemblyStep.MarkTypeWithMembers(annotations, type);
                }
                foreach (var typeElement in Children(element, "type"))
                {
                    var fullName = (string)typeElement.Attribute("fullname");
                    var type = types.FirstOrDefault(t => t.FullName == fullName || t.FullName.Replace('/', '+') == fullName);
                    if (type == null)
                        throw new System.InvalidOperationException("Link xml " + _path + " names a type that does not exist: " + fullName);
                    MarkType(annotations, type, typeElement);
                }
            }
        }

        private IEnumerable<XElement> Children(XElement element, string name)
        {
            return element.Elements(name).Where(e => e.Attribute("feature") == null || !_disabledFeatures.Contains((string)e.Attribute("feature")));
        }

        private void MarkType(AnnotationStore annotations, TypeDefinition type, XElement element)
        {
            annotations.Mark(type);
            var preserve = (string)element.Attribute("preserve") ?? (element.HasElements ? "nothing" : "all");
            IEnumerable<IMemberDefinition> members = preserve == "all" ? ResolveFromAssemblyStep.Members(type)
                : preserve == "fields" ? type.Fields
                : preserve == "methods" ? type.Methods
                : Enumerable.Empty<IMemberDefinition>();
            var names = Children(element, "method").Concat(Children(element, "field")).ToList();
            members = members.Concat(type.Methods.Where(m => names.Any(n => n.Name == "method" && ((string)n.Attribute("name") == m.Name || (string)n.Attribute("signature") == Signature(m)))))
                .Concat(type.Fields.Where(f => names.Any(n => n.Name == "field" && (string)n.Attribute("name") == f.Name)));
            foreach (var member in members)
                annotations.Mark(member);
        }

        private static string Signature(MethodDefinition method)
        {
            return string.Format("{0} {1}({2})", method.ReturnType.FullName, method.Name, string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName)));
        }
    }
}
