/*
 * Handles references that could not be resolved during marking and keeps what they depend on. Each
 * unresolved method marks its declaring, parameter and return types and is recorded. If its
 * declaring type resolves to an interface or abstract class, the method is also queued. After
 * marking, DoAdditionalProcessing marks the matching methods on marked types that implement or
 * derive from the queued ones. It also marks a one-argument Exception constructor from mscorlib if
 * anything was stubbed or left unresolved.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.Cecil.Extensions;
using Unity.Cecil.Tasks;
using Unity.Cecil.Visitor;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using static Unity.IL2CPP.Common.MethodReferenceComparer;
using static Unity.IL2CPP.Common.TypeReferenceEqualityComparer;

namespace AlreTro.Steps.Marking
{
    public class UnresolvedStubMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Set on the first call, so the mscorlib search in MarkExceptionConstructor runs at most
        /// once.
        /// </summary>
        bool _exceptionConstructorMarked;
        List<MethodReference> _missingInterfaceMethods = new List<MethodReference>();
        List<MethodReference> _missingAbstractClassMethods = new List<MethodReference>();

        public UnresolvedStubMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        // We can't strip members from unresolved types, so we need to mark the methods on all existing types that implement these.
        // To make this work we collect the unaccounted for methods in _missingInterfaceMethods/_missingAbstractClassMethods,
        // cache all the defined types, and wait till marking is done to process these.
        public override void DoAdditionalProcessing()
        {
            // The snapshot is taken once, so only types marked at this point are searched; types
            // marked by the loops below are not added to it.
            var definedTypes = Context.GetAssemblies().SelectMany(asm => asm.AllDefinedTypes()).Where(Annotations.IsMarked).ToArray();

            foreach (var missingInterfaceMethod in _missingInterfaceMethods)
            {
                // the missing method is cached on the interface definition, we still need to iterate the classes that implement that interface
                var interfaceDefinition = ResolveTypeDefinition(missingInterfaceMethod.DeclaringType);

                foreach (var type in definedTypes)
                {
                    // find the type that implements the interface
                    if (type.Interfaces.Any(itf => AreEqual(itf.InterfaceType, interfaceDefinition)))
                    {
                        var candidate = type.Methods.FirstOrDefault(m => MissingMethodStubber.IsInterfaceImplementation(missingInterfaceMethod, m));
                        if (candidate != null)
                        {
                            // Methods already processed or marked are left alone, so marking is
                            // not requested twice.
                            if (!Annotations.IsProcessed(candidate) && !Annotations.IsMarked(candidate))
                            {
                                MarkMethod(candidate);
                            }
                        }
                    }
                }
            }

            foreach (var missingAbstractClassMethod in _missingAbstractClassMethods)
            {
                var type = ResolveTypeDefinition(missingAbstractClassMethod.DeclaringType);

                foreach (var definedType in definedTypes)
                {
                    // For each derived type, the first method whose signature equals the missing
                    // method is the candidate.
                    if (definedType.DerivesFrom(type, false))
                    {
                        var candidate = definedType.Methods.FirstOrDefault(m => AreSignaturesEqual(m, missingAbstractClassMethod));
                        if (candidate != null)
                        {
                            if (!Annotations.IsProcessed(candidate) && !Annotations.IsMarked(candidate))
                            {
                                MarkMethod(candidate);
                            }
                        }
                    }
                }
            }

            // The constructor is needed only when a token was stubbed or a method or type stayed
            // unresolved; with none of these, nothing is marked.
            if (Annotations.StubbedTokens.Any() || Context.UnresolvedMethods.Any() || Context.UnresolvedTypes.Any())
            {
                MarkExceptionConstructor();
            }
        }

        public override void HandleUnresolvedType(TypeReference reference)
        {
            AddUnresolvedStubsStep.MarkAssemblyOfType(Context, reference);

            Context.AddUnresolvedType(reference);
        }

        public override void HandleUnresolvedMethod(MethodReference reference)
        {
            var declaringTypeDefinition = ResolveTypeDefinition(reference.DeclaringType);

            // When even the declaring type cannot be resolved it is handled as an unresolved type,
            // and the method is still processed and recorded below.
            if (declaringTypeDefinition == null)
            {
                HandleUnresolvedType(reference.DeclaringType);
            }
            else if (declaringTypeDefinition.IsInterface)
            {
                _missingInterfaceMethods.Add(reference);
            }
            else if (declaringTypeDefinition.IsAbstract)
            {
                _missingAbstractClassMethods.Add(reference);
            }

            ProcessUnresolvedMethod(reference);

            Context.AddUnresolvedMethod(reference);
        }

        void ProcessUnresolvedMethod(MethodReference method)
        {
            // The declaring type, each parameter type and then the return type are marked.
            MarkType(method.DeclaringType);
            foreach (var parameter in method.Parameters)
            {
                MarkType(parameter.ParameterType);
            }

            MarkType(method.ReturnType);
        }

        void MarkExceptionConstructor()
        {
            if (_exceptionConstructorMarked)
                return;

            _exceptionConstructorMarked = true;

            foreach (var assembly in Context.GetAssemblies())
            {
                // Only the assembly named mscorlib is searched.
                if (assembly.Name.Name != "mscorlib")
                    continue;

                var module = assembly.MainModule;
                foreach (var type in module.Types)
                {
                    if (type.Namespace != "System" || type.Name != "Exception")
                        continue;

                    foreach (var method in type.Methods)
                    {
                        // The first constructor with exactly one parameter is marked without
                        // checking that parameter's type, and the return ends the whole search.
                        if (method.Name == ".ctor" && method.Parameters.Count == 1)
                        {
                            // mark Exception..ctor(string) as reachable
                            MarkMethod(method);
                            return;
                        }
                    }
                }
            }
        }
    }
}
