/*
 * Extends marking so that a class implementing a COM-imported or Windows Runtime interface keeps
 * every method of that interface. For each processed type that is neither imported nor Windows
 * Runtime and declares methods, each listed interface is resolved, and if it is an interop
 * interface all of its methods are marked.
 */
using Mono.Cecil;
using Unity.Cecil.Tasks;
using AlreTro.Modification.Extensions;
using AlreTro.Steps.Modification;

namespace AlreTro.Steps.Marking
{
    public class ComMarking : BaseMarkStepExtension
    {
        public ComMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverridenInteropMethods(type);
        }

        // For types that are not interop types themselves, keep all methods of the imported or
        // Windows Runtime interfaces they implement.
        private void DoAdditionalTypeProcessingForOverridenInteropMethods(TypeDefinition type)
        {
            // Types that are themselves imported or Windows Runtime are skipped; only their
            // implementers reach the interface check.
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            // A type declaring no methods is skipped, so its interfaces are never marked from
            // here.
            if (!type.HasMethods)
                return;

            if (type.HasInterfaces)
            {
                foreach (var interfaceRef in type.Interfaces)
                {
                    var derivedInterface = ResolveTypeDefinition(interfaceRef.InterfaceType);

                    // An interface that cannot be resolved is skipped and the loop moves on to the
                    // next one.
                    if (derivedInterface == null)
                    {
                        continue;
                    }

                    if (derivedInterface.IsImport || derivedInterface.IsWindowsRuntime)
                        MarkMethods(derivedInterface);
                }
            }
        }
    }
}
