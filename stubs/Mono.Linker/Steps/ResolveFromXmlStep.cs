// Stand-in for Mono.Linker's link xml steps: marks as roots what a link xml file, or one embedded in a loaded assembly, names.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class ResolveFromXmlStep : IStep
    {
        private readonly XDocument _document;
        private readonly string _path;
        private readonly ICollection<string> _disabledFeatures;

        public ResolveFromXmlStep(string path, ICollection<string> disabledFeatures) : this(null, path, disabledFeatures)
        {
        }

        public ResolveFromXmlStep(XDocument document, string path, ICollection<string> disabledFeatures)
        {
            _document = document;
            _path = path;
            _disabledFeatures = disabledFeatures;
        }

        public void Process(LinkContext context)
        {
            var annotations = context.Annotations;
            foreach (var element in Children((_document ?? XDocument.Load(_path)).Root, "assembly"))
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
            // Only method and field children select extra members in this stub, while
            // Mono.Linker's link xml step also handles property and event children of a type
            // element.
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

    // An embedded resource named after a loaded assembly plus .xml is link xml; it is removed afterwards unless kept.
    public class ResolveFromEmbeddedXmlStep : IStep
    {
        private readonly ICollection<string> _disabledFeatures;
        private readonly bool _stripResources;

        public ResolveFromEmbeddedXmlStep(ICollection<string> disabledFeatures, bool stripResources)
        {
            _disabledFeatures = disabledFeatures;
            _stripResources = stripResources;
        }

        public void Process(LinkContext context)
        {
            var names = new HashSet<string>(context.GetAssemblies().Select(a => a.Name.Name + ".xml"));
            foreach (var assembly in context.GetAssemblies())
            {
                var resources = assembly.MainModule.Resources;
                foreach (var resource in resources.OfType<EmbeddedResource>().Where(r => names.Contains(r.Name)).ToList())
                {
                    new ResolveFromXmlStep(XDocument.Load(resource.GetResourceStream()), assembly.Name.Name + "/" + resource.Name, _disabledFeatures).Process(context);
                    if (_stripResources)
                        resources.Remove(resource);
                }
            }
        }
    }
}
