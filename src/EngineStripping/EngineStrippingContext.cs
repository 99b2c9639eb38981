/*
 * The single entry point for engine module stripping. It owns a module resolver and runs the
 * resolver's one-time initialization with the engine facade and the modules asset file named by
 * the link context. It then answers module lookups by name, by reference or by assembly.
 * GetModules throws until Initialize has run, and Resolve finds nothing before then because the
 * resolver's table is still empty.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP.Portability;

namespace AlreTro.EngineStripping
{
    public class EngineStrippingContext
    {
        private readonly UnityLinkContext _context;
        private readonly EngineModuleResolver _resolver;
        private bool _initialized;

        public EngineStrippingContext(UnityLinkContext context)
        {
            _context = context;
            _resolver = new EngineModuleResolver();
        }

        public void Initialize(AssemblyDefinition unityEngineFacade)
        {
            // A repeated call is refused here; otherwise the resolver would throw on duplicate
            // keys.
            if (_initialized)
                throw new InvalidOperationException();
            _resolver.Initialize(_context, unityEngineFacade, GetModulesAssetFile());
            // The flag is set only after the resolver succeeds, so a failed initialization leaves
            // the context uninitialized.
            _initialized = true;
        }

        public bool IsInitialized => _initialized;

        public bool ShouldRegisterRequiredByNativeMarking
        {
            get
            {
                // A disabled module-support switch overrides enabled stripping, and nothing is
                // reported before initialization.
                if (_context.DisableEngineModuleSupport)
                    return false;
                if (!_initialized)
                    return false;
                return _context.EnableEngineModuleStripping;
            }
        }

        public IEnumerable<EngineModule> GetModules()
        {
            if (!_initialized)
                throw new InvalidOperationException("Initialize must be called first");
            return _resolver.GetModules();
        }

        public bool IsMemberOfRegisteredModule(IMemberDefinition member)
        {
            // Membership is decided by the simple name of the declaring type's assembly, so every
            // member in a registered module's assembly counts.
            return Resolve(member.DeclaringType.Module.Assembly) != null;
        }

        public bool IsMemberOfRegisteredModule(TypeDefinition type)
        {
            return Resolve(type.Module.Assembly) != null;
        }

        public EngineModule Resolve(string name)
        {
            return _resolver.Resolve(name);
        }

        public EngineModule Resolve(AssemblyNameReference name)
        {
            return Resolve(name.Name);
        }

        public EngineModule Resolve(AssemblyDefinition assembly)
        {
            return Resolve(assembly.Name);
        }

        private ModulesAssetFile GetModulesAssetFile()
        {
            // A null path means there is no asset file. A path that is set but missing is an error
            // rather than a silent null.
            NPath path = _context.EngineModulesAssetFile;
            if (path != null)
            {
                if (!path.FileExists())
                    throw new System.IO.FileNotFoundException(string.Format("Could not locate modules.asset file at : {0}", path));
                return ModulesAssetFile.Read(path);
            }
            return null;
        }
    }
}
