/*
 * Runs the linker from the command line. Main parses the options and either prints help or the
 * version, or calls Link; any exception becomes exit code 1. Link collects root assemblies from
 * three kinds of options, sets up a caching resolver and a link context that share reader
 * parameters, and optionally snapshots the inputs. It applies -p actions and -m parameters, then
 * forces the I18N assemblies to be copied. It then builds the step pipeline in a fixed order, runs
 * it, and afterwards writes profiling and snapshot output and can pause until a marker file is
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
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
        /// <summary>
        /// These names are matched case-insensitively against -l, and each one selected becomes the
        /// assembly name I18N.&lt;name&gt;.
        /// </summary>
        private static readonly string[] I18nGroups = { "CJK", "MidEast", "Other", "Rare", "West" };

        public static int Main(string[] args)
        {
            try
            {
                // When setup fails, the exit code is 0 if help was requested or no arguments were
                // given, and 1 otherwise.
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
                // Only the exception message is printed, never the stack trace.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static void Link()
        {
            // Without an output option, the folder "output" under the working directory is used.
            var output = (LinkerOptions.Out ?? new NPath("output")).ToString();
            if (LinkerOptions.EnablePause)
                PauseUntilDeleted(output);
            // Full roots are the explicit assemblies followed by every .dll and .exe directly
            // inside each include directory; subdirectories are not searched.
            var fullRoots = (LinkerOptions.IncludeAssembly ?? new NPath[0]).Select(p => p.ToString())
                .Concat((LinkerOptions.IncludeDirectory ?? new NPath[0]).SelectMany(d => Directory.GetFiles(d.ToString(), "*.dll").Concat(Directory.GetFiles(d.ToString(), "*.exe"))))
                .ToList();
            var publicRoots = (LinkerOptions.IncludePublicAssembly ?? new NPath[0]).Select(p => p.ToString()).ToList();
            var unityRoots = (LinkerOptions.IncludeUnityRootAssembly ?? new NPath[0]).Select(p => p.ToString()).ToList();
            // The three lists stay separate because each kind gets its own resolve step below; the
            // combined list feeds the search directories and the snapshot.
            var rootAssemblies = fullRoots.Concat(publicRoots).Concat(unityRoots).ToList();

            var resolver = new CachingAssemblyResolver();
            // The search directories are the explicit ones plus the folder of each root assembly,
            // with exact duplicate strings dropped; "." and "bin" are added afterwards unless
            // disabled.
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
            // InMemory reads each assembly fully into memory instead of keeping its file open.
            // Giving the resolver the same parameters makes referenced assemblies load with the
            // same symbol settings as the roots.
            context.ReaderParameters = new ReaderParameters { AssemblyResolver = resolver, InMemory = true, ReadSymbols = LinkerOptions.LinkSymbols, SymbolReaderProvider = new DefaultSymbolReaderProvider(false) };
            resolver.ReaderParameters = context.ReaderParameters;

            NPath snapshot = null;
            if (LinkerOptions.EnableSnapshot)
            {
                var snapshotRoot = LinkerOptions.SnapshotOut ?? Path.Combine(Path.GetTempPath(), "AlreTro", "Snapshots");
                // The folder name is a local timestamp followed by eight hex characters of a new
                // GUID, so two runs in the same second still get different folders.
                snapshot = new NPath(Path.Combine(snapshotRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N").Substring(0, 8)));
                // Inputs are copied before linking and flattened to their file names, so a later
                // file with the same name replaces an earlier one.
                CopyFiles(rootAssemblies, snapshot.Combine("Inputs").ToString());
                context.DiagnosticsOutputDirectory = snapshot;
                context.Logger = new DiagnosticLogger(context);
            }
            else
            {
                context.DiagnosticsOutputDirectory = new NPath(output);
                context.Logger = LinkerOptions.ReducedTracing ? new FilteredLogger(new[] { MessageImportance.High, MessageImportance.Normal }) : new ConsoleLogger();
            }

            foreach (var (action, assembly) in Pairs(LinkerOptions.AdditionalAction, "-p"))
                context.Actions[assembly] = Enum.TryParse(action, true, out AssemblyAction value) ? value : throw new ArgumentException("Unknown action `" + action + "` for -p");
            foreach (var (key, value) in Pairs(LinkerOptions.Parameter, "-m"))
                context.SetParameter(key, value);
            // This runs after the -p loop, so the Copy action set for I18N assemblies overrides
            // any -p entry with the same name.
            CopyI18nAssemblies(context);

            var pipeline = new Pipeline();
            foreach (var assembly in fullRoots)
                pipeline.AppendStep(new ResolveFromAssemblyStep(assembly, false));
            foreach (var assembly in publicRoots)
                pipeline.AppendStep(new ResolveFromAssemblyStep(assembly, true));
            foreach (var assembly in unityRoots)
                pipeline.AppendStep(new ResolveFromUnityRootAssemblyStep(assembly));
            var disabledFeatures = LinkerOptions.DisablePreserveFeature ?? new List<string>();
            // Descriptors are the -x files plus every .xml directly inside each descriptor
            // directory; directories that don't exist are skipped.
            foreach (var xml in (LinkerOptions.IncludeLinkXml ?? new List<NPath>()).Select(x => x.ToString()).Concat((LinkerOptions.DescriptorDirectory ?? new List<NPath>()).Where(d => d.DirectoryExists()).SelectMany(d => Directory.GetFiles(d.ToString(), "*.xml"))))
                pipeline.AppendStep(new ResolveFromXmlStep(xml, disabledFeatures));
            foreach (var apiInfo in LinkerOptions.IncludeXApi ?? new string[0])
                pipeline.AppendStep(new ResolveFromXApiStep(apiInfo));
            pipeline.AppendStep(new LoadReferencesStep());
            if (!LinkerOptions.DisableEmbeddedLinkXml)
                pipeline.AppendStep(new ResolveFromEmbeddedXmlStep(disabledFeatures, !LinkerOptions.DisableStripResources));
            pipeline.AppendStep(new SetupEngineStrippingStep());
            pipeline.AppendStep(new ResolveFromPreserveAttribute());
            pipeline.AppendStep(new UnityMarkStep());
            pipeline.AppendStep(new AddUnresolvedStubsStep());
            pipeline.AppendStep(new Modification.ModificationPass());
            pipeline.AppendStep(new RemoveUnusedEngineModulesStep());
            // Each Do-not or Disable option is inverted before being passed to the step.
            if (!LinkerOptions.NoSweep)
                pipeline.AppendStep(new SweepStep(!LinkerOptions.DoNotDeleteAssemblies, !LinkerOptions.DisableKeepFacades));
            pipeline.AppendStep(new OutputStep(LinkerOptions.LinkSymbols, !LinkerOptions.DisableRegenGuid));
            if (LinkerOptions.DumpDependencies || LinkerOptions.DependenciesFile != null)
                pipeline.AppendStep(new DependencyDumpStep(LinkerOptions.DependenciesFile ?? Path.Combine(output, "linker-dependencies.xml.gz")));
            // Custom steps are added after all built-in ones, so a named anchor can refer to any
            // step appended above.
            foreach (var (type, assembly) in Pairs(LinkerOptions.CustomStep, "-s"))
                AddCustomStep(pipeline, type, assembly);

            pipeline.Process(context);

            if (LinkerOptions.EnableProfiling)
                File.WriteAllText(Path.Combine(output, "profile.json"), JsonSerializer.Serialize(pipeline.Durations.Select(d => new { step = d.Step, milliseconds = d.Milliseconds })));
            // All output files, from every subfolder, are copied flat into a single Output folder.
            if (snapshot != null)
                CopyFiles(Directory.GetFiles(output, "*", SearchOption.AllDirectories), snapshot.Combine("Output").ToString());
            if (LinkerOptions.EnableExitPause)
                PauseUntilDeleted(output);
        }

        /// <summary>
        /// Because this is an iterator, the odd-count check runs when the caller's foreach starts.
        /// For example, ["copy","A","link","B"] yields (copy, A) and (link, B), and a null array
        /// yields nothing.
        /// </summary>
        private static IEnumerable<(string, string)> Pairs(string[] values, string option)
        {
            values = values ?? new string[0];
            if (values.Length % 2 != 0)
                throw new ArgumentException(option + " takes pairs of values, got: " + string.Join(",", values));
            for (var i = 0; i < values.Length; i += 2)
                yield return (values[i], values[i + 1]);
        }

        // I18N.dll and the requested I18N.<Group>.dll found in the search directories are copied unchanged.
        private static void CopyI18nAssemblies(UnityLinkContext context)
        {
            // Entries are split on commas without trimming, so "cjk, west" fails on " west".
            // "none" and "all" are compared case-sensitively, while group names ignore case.
            var groups = (LinkerOptions.I18n ?? "all").Split(',');
            var unknown = groups.FirstOrDefault(g => g != "none" && g != "all" && !I18nGroups.Contains(g, StringComparer.OrdinalIgnoreCase));
            if (unknown != null)
                throw new ArgumentException("Unknown group `" + unknown + "` for -l, expected none,all,cjk,mideast,other,rare,west");
            // "none" wins even when listed together with other groups.
            if (groups.Contains("none"))
                return;
            // "cjk,West" gives I18N, I18N.CJK and I18N.West, with I18N always first and the groups
            // in the order of I18nGroups.
            foreach (var name in I18nGroups.Where(g => groups.Contains("all") || groups.Contains(g, StringComparer.OrdinalIgnoreCase)).Select(g => "I18N." + g).Prepend("I18N"))
            {
                // The Copy action is set before resolving, and an assembly that cannot be found is
                // only logged at Low importance.
                context.Actions[name] = AssemblyAction.Copy;
                try
                {
                    context.Resolve(new AssemblyNameReference(name, null));
                }
                catch (AssemblyResolutionException)
                {
                    context.Logger.LogMessage(MessageImportance.Low, "I18N assembly {0} not found", name);
                }
            }
        }

        // -s [Step:]Namespace.Type,path/to/Steps.dll
        private static void AddCustomStep(Pipeline pipeline, string spec, string assemblyPath)
        {
            // For "After:Ns.Type", the type name is the last part and the anchor step is the
            // first; with more colons, the middle parts are ignored.
            var parts = spec.Split(':');
            var typeName = parts.Last();
            // GetType returns null for an unknown name, which becomes an ArgumentException.
            // CreateInstance then needs a public parameterless constructor, and the cast fails if
            // the type isn't an IStep.
            var type = Assembly.LoadFrom(Path.GetFullPath(assemblyPath)).GetType(typeName) ?? throw new ArgumentException("Custom step type " + typeName + " not found in " + assemblyPath);
            var step = (IStep)Activator.CreateInstance(type);
            if (parts.Length > 1)
                pipeline.AddStepAfter(parts[0], step);
            else
                pipeline.AppendStep(step);
        }

        /// <summary>
        /// Writes a marker file and polls every 100 ms until it is gone, with no timeout.
        /// </summary>
        private static void PauseUntilDeleted(string output)
        {
            var file = Path.Combine(output, "DeleteToResume.txt");
            Directory.CreateDirectory(output);
            File.WriteAllText(file, "Delete this file to resume AlreTro.");
            Console.WriteLine("Paused: delete {0} to resume", file);
            while (File.Exists(file))
                Thread.Sleep(100);
        }

        /// <summary>
        /// Existing files at the destination are overwritten.
        /// </summary>
        private static void CopyFiles(IEnumerable<string> files, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in files)
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        }
    }
}
