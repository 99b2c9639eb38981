// Stand-in for Mono.Linker's root step: loads an assembly and marks its types and members as roots.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class ResolveFromAssemblyStep : IStep
    {
        private readonly string _path;
        private readonly bool _publicOnly;

        public ResolveFromAssemblyStep(string path, bool publicOnly)
        {
            _path = path;
            _publicOnly = publicOnly;
        }

        public void Process(LinkContext context)
        {
            var assembly = context.Resolve(_path);
            foreach (var type in assembly.MainModule.GetTypes())
            {
                if (!_publicOnly)
                    MarkTypeWithMembers(context.Annotations, type);
                else if (IsVisible(type))
                {
                    context.Annotations.Mark(type);
                    foreach (var member in Members(type).Where(IsVisible))
                        context.Annotations.Mark(member);
                }
            }
        }

        public static void MarkTypeWithMembers(AnnotationStore annotations, TypeDefinition type)
        {
            annotations.Mark(type);
            foreach (var member in Members(type))
                annotations.Mark(member);
        }

        public static IEnumerable<IMemberDefinition> Members(TypeDefinition type)
        {
            return type.Methods.Cast<IMemberDefinition>().Concat(type.Fields).Concat(type.Properties).Concat(type.Events);
        }

        private static bool IsVisible(TypeDefinition type)
        {
            if (!type.IsNested)
                return type.IsPublic;
            return (type.IsNestedPublic || type.IsNestedFamily || type.IsNestedFamilyOrAssembly) && IsVisible(type.DeclaringType);
        }

        private static bool IsVisible(IMemberDefinition member)
        {
            switch (member)
            {
                case MethodDefinition method:
                    return method.IsPublic || method.IsFamily || method.IsFamilyOrAssembly;
                case FieldDefinition field:
                    return field.IsPublic || field.IsFamily || field.IsFamilyOrAssembly;
                case PropertyDefinition property:
                    return new[] { property.GetMethod, property.SetMethod }.Any(m => m != null && IsVisible(m));
                case EventDefinition evt:
                    return evt.AddMethod != null && IsVisible(evt.AddMethod);
            }
            return false;
        }
    }
}
