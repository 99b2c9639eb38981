/*
 * Keeps per-module stripping annotations: the attribute providers registered against each module
 * as required by native code, and the set of modules marked as kept. Marking a module also reports
 * it to the context's tracer as a dependency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.EngineStripping
{
    public class EngineStrippingAnnotations
    {
        private readonly UnityLinkContext _context;
        private readonly Dictionary<EngineModule, List<ICustomAttributeProvider>> _requiredByNative = new Dictionary<EngineModule, List<ICustomAttributeProvider>>();
        private readonly HashSet<EngineModule> _markedModules = new HashSet<EngineModule>();

        public EngineStrippingAnnotations(UnityLinkContext context)
        {
            _context = context;
        }

        public void RegisterRequiredByNative(EngineModule module, ICustomAttributeProvider provider)
        {
            List<ICustomAttributeProvider> providers;
            if (!_requiredByNative.TryGetValue(module, out providers))
                _requiredByNative[module] = providers = new List<ICustomAttributeProvider>();
            providers.Add(provider);
        }

        public IEnumerable<ICustomAttributeProvider> RequiredByNativeMembersFor(EngineModule module)
        {
            List<ICustomAttributeProvider> providers;
            // A module with no registrations gives an empty sequence, never null.
            return _requiredByNative.TryGetValue(module, out providers) ? providers : Enumerable.Empty<ICustomAttributeProvider>();
        }

        public bool IsModuleMarked(EngineModule module)
        {
            return _markedModules.Contains(module);
        }

        public void Mark(EngineModule module)
        {
            // Marking a module twice leaves one entry in the set, but the tracer is called each
            // time.
            _markedModules.Add(module);
            _context.Tracer.AddDependency(module, true);
        }
    }
}
