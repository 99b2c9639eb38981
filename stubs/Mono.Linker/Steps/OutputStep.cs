// Stand-in for Mono.Linker's OutputStep: writes linked assemblies and copies the rest.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    public class OutputStep : IStep
    {
        private readonly bool _linkSymbols;
        private readonly bool _regenGuid;

        public OutputStep(bool linkSymbols, bool regenGuid)
        {
            _linkSymbols = linkSymbols;
            _regenGuid = regenGuid;
        }

        public void Process(LinkContext context)
        {
            Directory.CreateDirectory(context.OutputDirectory);
            foreach (var assembly in context.GetAssemblies())
            {
                var module = assembly.MainModule;
                var target = Path.Combine(context.OutputDirectory, Path.GetFileName(module.FileName));
                switch (context.Annotations.GetAction(assembly))
                {
                    case AssemblyAction.Link:
                        // A ReadyToRun image is written back as plain IL.
                        module.Attributes = (module.Attributes | ModuleAttributes.ILOnly) & ~ModuleAttributes.ILLibrary;
                        if (context.StripSecurity)
                            StripSecurity(assembly);
                        if (_regenGuid)
                            module.Mvid = Guid.NewGuid();
                        var writeSymbols = _linkSymbols && module.HasSymbols;
                        assembly.Write(target, new WriterParameters { WriteSymbols = writeSymbols, SymbolWriterProvider = writeSymbols ? new PortablePdbWriterProvider() : null });
                        break;
                    case AssemblyAction.Copy:
                        File.Copy(module.FileName, target, true);
                        break;
                    // Any action other than Link or Copy, Delete included, writes nothing, deletes
                    // nothing and logs nothing in this stub, whereas Mono.Linker's OutputStep also
                    // deletes an earlier output file for an assembly whose action is Delete.
                    default:
                        continue;
                }
                context.Logger.LogMessage(MessageImportance.Normal, "Output: {0}", target);
            }

            if (context.EnableReport)
                File.WriteAllLines(Path.Combine(context.OutputDirectory, "preservation-report.txt"), context.GetAssemblies()
                    .Where(a => context.Annotations.GetAction(a) == AssemblyAction.Link)
                    .SelectMany(a => new[] { a.Name.Name }.Concat(a.MainModule.GetTypes()
                        .SelectMany(t => new[] { t.FullName }.Concat(t.Methods.Select(m => m.FullName)).Concat(t.Fields.Select(f => f.FullName)))
                        .OrderBy(n => n, StringComparer.Ordinal).Select(n => "  " + n))));
        }

        // Declarative security and System.Security(.Permissions) attributes go from the assembly, its types and methods.
        private static void StripSecurity(AssemblyDefinition assembly)
        {
            var types = assembly.MainModule.GetTypes().ToList();
            foreach (var provider in new ISecurityDeclarationProvider[] { assembly }.Concat(types).Concat(types.SelectMany(t => t.Methods)))
            {
                provider.SecurityDeclarations.Clear();
                if (provider is TypeDefinition type)
                    type.HasSecurity = false;
                if (provider is MethodDefinition method)
                    method.HasSecurity = false;
                var attributes = ((ICustomAttributeProvider)provider).CustomAttributes;
                foreach (var ca in attributes.Where(a => a.AttributeType.Namespace == "System.Security" || a.AttributeType.Namespace == "System.Security.Permissions").ToList())
                    attributes.Remove(ca);
            }
        }
    }
}
