// Stand-in for Mono.Linker's OutputStep: writes linked assemblies and copies the rest.
using System;
using System.IO;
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
                        if (_regenGuid)
                            module.Mvid = Guid.NewGuid();
                        var writeSymbols = _linkSymbols && module.HasSymbols;
                        assembly.Write(target, new WriterParameters { WriteSymbols = writeSymbols, SymbolWriterProvider = writeSymbols ? new PortablePdbWriterProvider() : null });
                        break;
                    case AssemblyAction.Copy:
                        File.Copy(module.FileName, target, true);
                        break;
                    default:
                        continue;
                }
                context.Logger.LogMessage(MessageImportance.Normal, "Output: {0}", target);
            }
        }
    }
}
