/*
 * Logs each unresolved type and method once by full name. Then, for each unresolved method whose
 * declaring type resolves but has no method with a matching signature, it adds a public stub to
 * that type, marks it, and records its metadata token as stubbed. Stubs on interfaces are
 * abstract; every other stub has a body that throws an exception naming the missing method.
 * MarkAssemblyOfType keeps an assembly alive by marking its <Module> type.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using static Unity.IL2CPP.Common.MethodReferenceComparer;

namespace AlreTro.Steps
{
    public class AddUnresolvedStubsStep : IStep
    {
        public void Process(LinkContext linkContext)
        {
            var context = (UnityLinkContext)linkContext;
            foreach (var name in context.UnresolvedTypes.Select(t => "type " + t.FullName).Concat(context.UnresolvedMethods.Select(m => "method " + m.FullName)).Distinct())
                context.Logger.LogMessage(MessageImportance.High, "Unresolved {0}", name);

            foreach (var reference in context.UnresolvedMethods)
            {
                var type = Resolve(reference.DeclaringType);
                // The signature check also covers a reference listed twice: after the first pass
                // adds a stub, the second finds it and skips.
                if (type == null || type.Methods.Any(m => AreSignaturesEqual(m, reference)))
                    continue;

                var stub = AddStub(type, reference);
                context.Annotations.Mark(stub);
                context.Annotations.StubbedTokens.Add(stub.MetadataToken);
            }
        }

        public static void MarkAssemblyOfType(UnityLinkContext context, TypeReference type)
        {
            // an assembly with a marked <Module> is not swept away
            var assembly = context.GetAssemblies().FirstOrDefault(a => a.Name.Name == type.Scope.Name);
            // An assembly is matched by the simple name of the type's scope; if none matches,
            // nothing is marked.
            if (assembly != null)
                context.Annotations.Mark(assembly.MainModule.GetType("<Module>"));
        }

        static MethodDefinition AddStub(TypeDefinition type, MethodReference reference)
        {
            var module = type.Module;
            // A stub without this is static. On an interface it is abstract, virtual and in a new
            // slot. On an abstract class it is virtual and in a new slot but still gets a body. On
            // any other type it is a plain instance method.
            var attributes = MethodAttributes.Public | MethodAttributes.HideBySig;
            if (!reference.HasThis)
                attributes |= MethodAttributes.Static;
            else if (type.IsInterface)
                attributes |= MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.Abstract;
            else if (type.IsAbstract)
                attributes |= MethodAttributes.Virtual | MethodAttributes.NewSlot;
            if (reference.Name == ".ctor")
                attributes |= MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;

            // The stub is added to its type before the return and parameter types are imported, so
            // stub, used as the generic context, already has its declaring type.
            var stub = new MethodDefinition(reference.Name, attributes, module.TypeSystem.Void);
            type.Methods.Add(stub);
            stub.ReturnType = module.ImportReference(reference.ReturnType, stub);
            foreach (var parameter in reference.Parameters)
                stub.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, module.ImportReference(parameter.ParameterType, stub)));
            if (stub.IsAbstract)
                return stub;

            // The reference to System.Exception and its string constructor is built against the
            // core library, so the target module needs no existing reference to them.
            var exception = new TypeReference("System", "Exception", module, module.TypeSystem.CoreLibrary);
            var constructor = new MethodReference(".ctor", module.TypeSystem.Void, exception) { HasThis = true };
            constructor.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            var il = stub.Body.GetILProcessor();
            il.Emit(OpCodes.Ldstr, "Unresolved method " + reference.FullName + " was stubbed by the linker");
            il.Emit(OpCodes.Newobj, constructor);
            il.Emit(OpCodes.Throw);
            return stub;
        }

        static TypeDefinition Resolve(TypeReference type)
        {
            try
            {
                // Only AssemblyResolutionException becomes null; Resolve can also return null by
                // itself, and both cases skip the method.
                return type.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }
    }
}
