/*
 * Adds a cache keyed by simple assembly name in front of the directory resolver, so later lookups
 * of a name return the same AssemblyDefinition.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro
{
    public class CachingAssemblyResolver : LocalDirectoryAssemblyResolver
    {
        private readonly Dictionary<string, AssemblyDefinition> _cache = new Dictionary<string, AssemblyDefinition>();

        public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            // Only the name is keyed, so another version of the same name gets the first one
            // found; a null from the base resolver is cached too and is not retried.
            if (!_cache.TryGetValue(name.Name, out var assembly))
                _cache[name.Name] = assembly = base.Resolve(name, parameters);
            return assembly;
        }

        public override void CacheAssembly(AssemblyDefinition assembly)
        {
            // Overwrites any entry of that name, so an assembly handed in here wins over one
            // resolved earlier.
            _cache[assembly.Name.Name] = assembly;
        }
    }
}
