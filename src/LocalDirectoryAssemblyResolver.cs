/*
 * Resolves assembly references by probing each directory returned by GetSearchDirectories for the
 * assembly's simple name plus a file extension, reading the first candidate that loads. If no
 * directory yields a file, it asks the ResolveFailure handlers and finally throws
 * AssemblyResolutionException. When the caller passes no reader parameters, the ReaderParameters
 * property is used, or a fresh instance if that is null.
 */
using Mono.Cecil;
using Mono.Linker;
using System;
using System.Collections.Generic;
using System.IO;

namespace AlreTro
{
    public abstract class LocalDirectoryAssemblyResolver : AssemblyResolver
    {
        internal ReaderParameters ReaderParameters { get; set; }

        /// <summary>
        /// Passes a new ReaderParameters, so the ReaderParameters property is not consulted on this
        /// path.
        /// </summary>
        public virtual AssemblyDefinition Resolve(string fullName)
        {
            return Resolve(fullName, new ReaderParameters());
        }

        public virtual AssemblyDefinition Resolve(string fullName, ReaderParameters parameters)
        {
            if (fullName == null)
                throw new ArgumentNullException("fullName");

            return Resolve(AssemblyNameReference.Parse(fullName), parameters);
        }

        public event AssemblyResolveEventHandler ResolveFailure;

        private AssemblyDefinition GetAssembly(string file, ReaderParameters parameters)
        {
            // Loaded modules resolve their own references through this resolver unless the caller
            // chose another. This mutates the passed object, which may be the shared
            // ReaderParameters property.
            if (parameters.AssemblyResolver == null)
                parameters.AssemblyResolver = this;

            return ModuleDefinition.ReadModule(file, parameters).Assembly;
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            return Resolve(name, ReaderParameters ?? new ReaderParameters());
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (parameters == null)
                parameters = ReaderParameters ?? new ReaderParameters();

            var assembly = SearchDirectory(name, GetSearchDirectories(), parameters);
            if (assembly != null)
                return assembly;

            // With several handlers attached, the delegate call returns only the last handler's
            // result.
            if (ResolveFailure != null)
            {
                assembly = ResolveFailure(this, name);
                if (assembly != null)
                    return assembly;
            }

            throw new AssemblyResolutionException(name);
        }

        protected virtual AssemblyDefinition SearchDirectory(AssemblyNameReference name, IEnumerable<string> directories, ReaderParameters parameters)
        {
            // Directories form the outer loop and extensions the inner one; for name Foo and
            // directories A then B, the probe order is A/Foo.exe, A/Foo.dll, B/Foo.exe, B/Foo.dll.
            var extensions = name.IsWindowsRuntime ? new[] { ".winmd", ".dll" } : new[] { ".exe", ".dll" };
            foreach (var directory in directories)
            {
                foreach (var extension in extensions)
                {
                    string file = Path.Combine(directory, name.Name + extension);
                    if (!File.Exists(file))
                        continue;
                    try
                    {
                        return GetAssembly(file, parameters);
                    }
                    catch (BadImageFormatException)
                    {
                        // A file that exists but is not a valid image is skipped in favour of the
                        // next candidate; other read errors propagate to the caller.
                        continue;
                    }
                }
            }

            return null;
        }
    }
}
