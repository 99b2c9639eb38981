/*
 * Parses modules.asset text into a read-only list of ModuleAsset entries. Read drops the first
 * three lines, deserializes the rest with SharpYaml into private mirror classes, and converts each
 * module entry, mapping a nonzero strippable integer to true. Text without a PlatformModuleSetup
 * section is rejected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NiceIO;
using SharpYaml.Serialization;
using Unity.IL2CPP.Portability;

namespace AlreTro.EngineStripping
{
    /** Knows how to read and represent modules.asset files.
     * 
     * modules.asset files ship with the engine and tell you about things like the
     * DLLs / assemblies being used at runtime, whether they can be stripped, which
     * ones are dependent on others at a runtime level, etc.
     *
     */
    public class ModulesAssetFile
    {
        private readonly ReadOnlyCollection<ModuleAsset> _modules;

        private ModulesAssetFile(ReadOnlyCollection<ModuleAsset> modules)
        {
            _modules = modules;
        }

        public ReadOnlyCollection<ModuleAsset> Modules
        {
            get { return _modules; }
        }

        public static ModulesAssetFile Read(NPath path)
        {
            return Read(path.ReadAllText());
        }

        public static ModulesAssetFile Read(string contents)
        {
            // The first three lines are dropped before parsing. The text is split on '\n' only and
            // then rejoined with newlines.
            var strippedContents = EnumerableExtensions.AggregateWithNewLine(contents.Split('\n').Skip(3));
            var parser = new Serializer();
            var result = parser.Deserialize<Contents>(strippedContents);
            // On rejection the full original text is included in the exception message.
            if (result == null || result.PlatformModuleSetup == null)
                throw new InvalidOperationException("Invalid modules asset file\n" + contents);
            return new ModulesAssetFile(BuildModuleList(result));
        }

        private static ReadOnlyCollection<ModuleAsset> BuildModuleList(Contents contents)
        {
            var modules = new List<ModuleAsset>();
            // A setup section without a modules list gives an empty list rather than an error.
            if (contents.PlatformModuleSetup.modules == null)
                return modules.AsReadOnly();
            foreach (var module in contents.PlatformModuleSetup.modules)
                modules.Add(new ModuleAsset(module.name, module.strippable != 0, module.dependencies.AsReadOnlyPortable()));
            return modules.AsReadOnly();
        }

        private class Contents
        {
            public PlatformModuleSetup PlatformModuleSetup { get; set; }
        }

        private class PlatformModuleSetup
        {
            public bool m_ObjectHideFlags { get; set; }
            public ModuleForReading[] modules { get; set; }
        }

        private class ModuleForReading
        {
            public string name { get; set; }
            public string[] dependencies { get; set; }
            public int strippable { get; set; }
            public bool controlledByBuiltinPackage { get; set; }
        }
    }
}
