// Stand-in for the Mono.Linker base types (logger, actions, resolver) that no registry serves.
using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker
{
    public enum MessageImportance
    {
        High,
        Normal,
        Low
    }

    public interface ILogger
    {
        void LogMessage(MessageImportance importance, string message, params object[] values);
    }

    /// <summary>
    /// Mono.Linker's AssemblyAction has further members that this stub lacks, such as Save and
    /// CopyUsed.
    /// </summary>
    public enum AssemblyAction
    {
        Copy,
        Link,
        Skip,
        Delete
    }

    [Flags]
    public enum CodeOptimizations
    {
        None = 0,
        BeforeFieldInitMarking = 1
    }

    public abstract class AssemblyResolver : IAssemblyResolver
    {
        private readonly List<string> _directories = new List<string>();

        public void AddSearchDirectory(string directory)
        {
            _directories.Add(directory);
        }

        public IEnumerable<string> GetSearchDirectories()
        {
            return _directories;
        }

        public abstract AssemblyDefinition Resolve(AssemblyNameReference name);
        public abstract AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters);
        public abstract void CacheAssembly(AssemblyDefinition assembly);

        public virtual void Dispose()
        {
        }
    }
}
