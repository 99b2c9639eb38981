using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using Unity.Options;
using AlreTro.Logging;
using AlreTro.Serialization;
using AlreTro.Steps;
using AlreTro.Steps.Marking;
using AlreTro.Steps.Resolution;

namespace AlreTro
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                if (!LinkerOptions.InitAndSetup(args))
                    return OptionsParser.HelpRequested(args) || args.Length == 0 ? 0 : 1;

                if (LinkerOptions.Version)
                {
                    Console.WriteLine("AlreTro {0}", typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion);
                    return 0;
                }

                Link();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static void Link()
        {
            var output = (LinkerOptions.Out ?? new NPath("output")).ToString();
            var fullRoots = (LinkerOptions.IncludeAssembly ?? new NPath[0]).Select(p => p.ToString())
                .Concat((LinkerOptions.IncludeDirectory ?? new NPath[0]).SelectMany(d => Directory.GetFiles(d.ToString(), "*.dll").Concat(Directory.GetFiles(d.ToString(), "*.exe"))))
                .ToList();
            var publicRoots = (LinkerOptions.IncludePublicAssembly ?? new NPath[0]).Select(p => p.ToString()).ToList();
            var unityRoots = (LinkerOptions.IncludeUnityRootAssembly ?? new NPath[0]).Select(p => p.ToString()).ToList();
            var rootAssemblies = fullRoots.Concat(publicRoots).Concat(unityRoots).ToList();

            var resolver = new CachingAssemblyResolver();
            foreach (var directory in (LinkerOptions.SearchDirectory ?? new List<NPath>()).Select(d => d.ToString()).Concat(rootAssemblies.Select(a => Path.GetDirectoryName(Path.GetFullPath(a)))).Distinct())
                resolver.AddSearchDirectory(directory);
            if (!LinkerOptions.NoDefaultSearchDirs)
            {
                resolver.AddSearchDirectory(".");
                resolver.AddSearchDirectory("bin");
            }

            var context = new UnityLinkContext(resolver)
            {
                OutputDirectory = output,
                CoreAction = LinkerOptions.CoreAction,
                UserAction = LinkerOptions.UserAction,
            };
            context.ReaderParameters = new ReaderParameters { AssemblyResolver = resolver, InMemory = true, ReadSymbols = LinkerOptions.LinkSymbols, SymbolReaderProvider = new DefaultSymbolReaderProvider(false) };
            resolver.ReaderParameters = context.ReaderParameters;

            NPath snapshot = null;
            if (LinkerOptions.EnableSnapshot)
            {
                var snapshotRoot = LinkerOptions.SnapshotOut ?? Path.Combine(Path.GetTempPath(), "AlreTro", "Snapshots");
                snapshot = new NPath(Path.Combine(snapshotRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N").Substring(0, 8)));
                CopyFiles(rootAssemblies, snapshot.Combine("Inputs").ToString());
                context.DiagnosticsOutputDirectory = snapshot;
                context.Logger = new DiagnosticLogger(context);
            }
            else
            {
                context.DiagnosticsOutputDirectory = new NPath(output);
                context.Logger = LinkerOptions.ReducedTracing ? new FilteredLogger(new[] { MessageImportance.High, MessageImportance.Normal }) : new ConsoleLogger();
            }

            var pipeline = new Pipeline();
            foreach (var assembly in fullRoots)
                pipeline.AppendStep(new ResolveFromAssemblyStep(assembly, false));
            foreach (var assembly in publicRoots)
                pipeline.AppendStep(new ResolveFromAssemblyStep(assembly, true));
            foreach (var assembly in unityRoots)
                pipeline.AppendStep(new ResolveFromUnityRootAssemblyStep(assembly));
            var disabledFeatures = LinkerOptions.DisablePreserveFeature ?? new List<string>();
            foreach (var xml in (LinkerOptions.IncludeLinkXml ?? new List<NPath>()).Select(x => x.ToString()).Concat((LinkerOptions.DescriptorDirectory ?? new List<NPath>()).Where(d => d.DirectoryExists()).SelectMany(d => Directory.GetFiles(d.ToString(), "*.xml"))))
                pipeline.AppendStep(new ResolveFromXmlStep(xml, disabledFeatures));
            pipeline.AppendStep(new LoadReferencesStep());
            pipeline.AppendStep(new SetupEngineStrippingStep());
            pipeline.AppendStep(new ResolveFromPreserveAttribute());
            pipeline.AppendStep(new UnityMarkStep());
            pipeline.AppendStep(new AddUnresolvedStubsStep());
            pipeline.AppendStep(new Modification.ModificationPass());
            pipeline.AppendStep(new RemoveUnusedEngineModulesStep());
            if (!LinkerOptions.NoSweep)
                pipeline.AppendStep(new SweepStep(!LinkerOptions.DoNotDeleteAssemblies, !LinkerOptions.DisableKeepFacades));
            pipeline.AppendStep(new OutputStep(LinkerOptions.LinkSymbols, !LinkerOptions.DisableRegenGuid));
            if (LinkerOptions.DumpDependencies || LinkerOptions.DependenciesFile != null)
                pipeline.AppendStep(new DependencyDumpStep(LinkerOptions.DependenciesFile ?? Path.Combine(output, "linker-dependencies.xml.gz")));

            pipeline.Process(context);

            if (snapshot != null)
                CopyFiles(Directory.GetFiles(output, "*", SearchOption.AllDirectories), snapshot.Combine("Output").ToString());
        }

        private static void CopyFiles(IEnumerable<string> files, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in files)
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        }
    }
}
