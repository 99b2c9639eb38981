/*
 * An immutable record of one modules.asset entry: its module name, a strippable flag, and the
 * names of the modules it depends on.
 */
using System.Collections.ObjectModel;
using Unity.IL2CPP.Portability;

namespace AlreTro.EngineStripping
{
    /** A resolved version of a modules.asset entry
     */
    public class ModuleAsset
    {
        public readonly string Name;
        public readonly bool Strippable;
        public readonly ReadOnlyCollection<string> Dependencies;

        public ModuleAsset(string name, bool strippable, ReadOnlyCollection<string> dependencies)
        {
            Name = name;
            Strippable = strippable;
            // A null dependency list becomes an empty one, so Dependencies can always be
            // enumerated.
            Dependencies = dependencies == null ? new ReadOnlyCollection<string>(new string[0]) : dependencies;
        }
    }
}
