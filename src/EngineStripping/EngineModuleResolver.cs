/*
 * Builds the registry of engine modules from three sources: the non-core references of the engine
 * facade assembly, the entries of the modules asset file, and any loaded assembly recognised as an
 * engine module. It then gives each module a merged dependency list and a strippable flag.
 * Initialize fills the name-keyed dictionary that Resolve and GetModules read, so both find
 * nothing before it runs. Module names from the asset file are mapped to managed assembly names by
 * trying the bare name, then the name plus "Module", then "UnityEngine." + name + "Module".
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.EngineStripping
{
    public class EngineModuleResolver
    {
        /// <summary>
        /// Keyed by the assembly's simple name (Name.Name). Entries are added with Add, so a second
        /// Initialize on the same instance throws on the first repeated name.
        /// </summary>
        private readonly Dictionary<string, EngineModule> _registeredModules = new Dictionary<string, EngineModule>();

        public EngineModule Resolve(string name)
        {
            EngineModule module;
            // Unknown names give null rather than an exception; EngineModule.ResolvedReferences
            // turns that null into an AssemblyResolutionException.
            return _registeredModules.TryGetValue(name, out module) ? module : null;
        }

        public IEnumerable<EngineModule> GetModules()
        {
            // This is the dictionary's live Values view, not a snapshot.
            return _registeredModules.Values;
        }

        public void Initialize(UnityLinkContext context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
        {
            var moduleAssemblyTable = BuildModuleAssemblyTable(context, unityEngineFacade, modulesAssetFile);

            //
            // Build the engine modules
            //
            // Dependencies to/from the Core module are ignored as they are unstrippable.
            foreach (var assembly in moduleAssemblyTable.Values)
            {
                // Keyed by reference name so the three dependency sources below merge without
                // duplicates. The first source to supply a name keeps its reference.
                var referencedModules = new Dictionary<string, AssemblyNameReference>();

                // The references written in the assembly
                foreach (var reference in assembly.MainModule.AssemblyReferences)
                {
                    if (!AssemblyUtils.IsCore(reference))
                        referencedModules.Add(reference.Name, reference);
                }

                var moduleAsset = FindModuleAssetForManagedAssembly(modulesAssetFile, assembly.Name);

                // The modules asset file provides more information about the real dependencies.
                if (moduleAsset != null)
                {
                    foreach (var dependency in moduleAsset.Dependencies)
                    {
                        // ResolveManagedNameFor throws if no candidate name resolves, so one
                        // unknown dependency in the asset file aborts the whole initialization.
                        var dependencyReference = ResolveManagedNameFor(context, dependency);
                        if (!referencedModules.ContainsKey(dependencyReference.Name))
                            referencedModules.Add(dependencyReference.Name, dependencyReference);
                    }
                }

                // Some dependencies are not expressed anywhere else, so they are added by hand.
                foreach (var dependencyReference in CustomHardcodedDependenciesFor(assembly, moduleAssemblyTable))
                {
                    if (!referencedModules.ContainsKey(dependencyReference.Name))
                        referencedModules.Add(dependencyReference.Name, dependencyReference);
                }

                // A module with no asset entry is treated as strippable; otherwise the asset's own
                // flag decides.
                var module = new EngineModule(
                    assembly,
                    referencedModules.Values,
                    moduleAsset == null || moduleAsset.Strippable
                    );
                _registeredModules.Add(module.Assembly.Name.Name, module);
            }
        }

        /// <summary>
        /// The order of the sources matters. Facade references are added with Add, so a duplicate
        /// among them throws, while the two later sources only add names not already present.
        /// Entries from the first two sources are resolved through ResolveModuleAssembly, which
        /// throws on failure. The third source uses assemblies already loaded in the context.
        /// </summary>
        private static Dictionary<string, AssemblyDefinition> BuildModuleAssemblyTable(UnityLinkContext context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
        {
            var dictionary = new Dictionary<string, AssemblyDefinition>();
            if (unityEngineFacade != null)
            {
                // First, the modules referenced by the engine facade.
                foreach (var reference in unityEngineFacade.MainModule.AssemblyReferences)
                {
                    if (!AssemblyUtils.IsCore(reference))
                        dictionary.Add(reference.Name, ResolveModuleAssembly(context, reference));
                }
            }

            // Then the modules listed in the modules asset file
            if (modulesAssetFile != null)
            {
                // Asset entries carry module names rather than assembly names. For an entry
                // "Audio", the candidates Audio, AudioModule and then UnityEngine.AudioModule are
                // tried, and the resolved assembly's name becomes the key.
                foreach (var module in modulesAssetFile.Modules)
                {
                    var reference = ResolveManagedNameFor(context, module.Name);
                    if (!dictionary.ContainsKey(reference.Name))
                        dictionary.Add(reference.Name, ResolveModuleAssembly(context, reference));
                }
            }

            // Catch any modules that are not specified in the modules asset file or
            // the unity engine facade.
            foreach (var assembly in context.GetAssemblies().Where(asm => AssemblyUtils.IsUnityEngineModule(asm)))
            {
                // If no reference is found, just add it
                if (!dictionary.ContainsKey(assembly.Name.Name))
                    dictionary.Add(assembly.Name.Name, assembly);
            }

            return dictionary;
        }

        /// <summary>
        /// Yields the performance reporting module as an extra dependency of the analytics module,
        /// but only when that module is in the table. Any other module gets nothing.
        /// </summary>
        private static IEnumerable<AssemblyNameReference> CustomHardcodedDependenciesFor(AssemblyDefinition module, Dictionary<string, AssemblyDefinition> allKnownModules)
        {
            var name = module.Name.Name;
            if (name == "UnityEngine.UnityAnalyticsModule")
            {
                AssemblyDefinition performanceReportingAssembly;
                if (allKnownModules.TryGetValue("UnityEngine.PerformanceReportingModule", out performanceReportingAssembly))
                    yield return performanceReportingAssembly.Name;
            }
        }

        /// <summary>
        /// The order of candidates matters, because ResolveManagedNameFor returns the first one
        /// that resolves. For "Audio" the candidates are Audio, AudioModule and
        /// UnityEngine.AudioModule, each with a null version.
        /// </summary>
        public static IEnumerable<AssemblyNameReference> PossibleManagedAssemblyNamesFromModuleName(string name)
        {
            yield return new AssemblyNameReference(name, null);

            yield return new AssemblyNameReference(name + "Module", null);

            yield return new AssemblyNameReference(ManagedAssemblyNameFor(name), null);
        }

        /// <summary>
        /// Matches an asset entry against a managed assembly name using the same three forms. Each
        /// form is checked across all entries before the next form is tried, so an exact match
        /// anywhere wins over a suffixed one. Returns null when there is no file or no match.
        /// </summary>
        public static ModuleAsset FindModuleAssetForManagedAssembly(ModulesAssetFile modulesAssetFile, AssemblyNameReference name)
        {
            if (modulesAssetFile == null)
                return null;

            var modules = modulesAssetFile.Modules;

            var module = modules.FirstOrDefault(m => (m.Name == name.Name));

            if (module != null)
                return module;

            module = modules.FirstOrDefault(m => (m.Name + "Module" == name.Name));

            if (module != null)
                return module;

            return modules.FirstOrDefault(m => (ManagedAssemblyNameFor(m.Name) == name.Name));
        }

        /// <summary>
        /// Turns a null result from the context into an AssemblyResolutionException, so callers
        /// never receive null.
        /// </summary>
        private static AssemblyDefinition ResolveModuleAssembly(UnityLinkContext context, AssemblyNameReference name)
        {
            var assembly = context.Resolve(name);
            if (assembly == null)
                throw new AssemblyResolutionException(name);
            return assembly;
        }

        /// <summary>
        /// Resolution failures for a single candidate are swallowed and the next candidate is
        /// tried. On success it returns the resolved assembly's own name rather than the candidate
        /// reference.
        /// </summary>
        private static AssemblyNameReference ResolveManagedNameFor(UnityLinkContext context, string moduleName)
        {
            AssemblyNameReference reference = null;
            foreach (var name in PossibleManagedAssemblyNamesFromModuleName(moduleName))
            {
                try
                {
                    // Set before resolving, so the final exception names the last candidate tried,
                    // for example UnityEngine.AudioModule for "Audio".
                    reference = name;
                    var assembly = context.Resolve(name);
                    if (assembly != null)
                        return assembly.Name;
                }
                catch (AssemblyResolutionException)
                {
                }
            }
            throw new AssemblyResolutionException(reference);
        }

        private static string ManagedAssemblyNameFor(string moduleName)
        {
            // For "Audio" this gives "UnityEngine.AudioModule".
            return "UnityEngine." + moduleName + "Module";
        }
    }
}
