/*
 * Provides helpers shared by the test classes. They create a unique temp directory and compile C#
 * source with Roslyn into a dll plus a portable pdb. They also run the linker in-process while
 * capturing its console output, run a built app with dotnet, and read assemblies with Cecil. Link
 * swaps the process-wide Console streams, and the assembly attribute below disables parallel test
 * runs, so one test's output is not captured by another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mono.Cecil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreTro.Tests
{
    public static class TestBuilder
    {
        /// <summary>
        /// The folder of the running runtime's core library, passed to the linker as a search
        /// directory.
        /// </summary>
        public static readonly string RuntimeDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location);

        public static string TempDirectory()
        {
            // The "N" form gives 32 hex digits without dashes, so each call gets its own folder.
            var path = Path.Combine(Path.GetTempPath(), "alretro-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // Compiles C# source into <dir>/<name>.dll against the running runtime and the given assemblies;
        // a source with a Main becomes a console app with its runtimeconfig beside it.
        public static string Compile(string dir, string name, string source, params string[] references)
        {
            var path = Path.Combine(dir, name + ".dll");
            // A plain text search, so any occurrence of these signatures makes the output a
            // console app.
            var isApp = source.Contains("static void Main") || source.Contains("static int Main");
            var compilation = CSharpCompilation.Create(name,
                new[] { CSharpSyntaxTree.ParseText(source) },
                ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).Concat(references).Select(r => MetadataReference.CreateFromFile(r)),
                new CSharpCompilationOptions(isApp ? OutputKind.ConsoleApplication : OutputKind.DynamicallyLinkedLibrary, allowUnsafe: true));
            using (var pdb = File.Create(Path.ChangeExtension(path, ".pdb")))
            using (var dll = File.Create(path))
            {
                var result = compilation.Emit(dll, pdb, options: new Microsoft.CodeAnalysis.Emit.EmitOptions(debugInformationFormat: Microsoft.CodeAnalysis.Emit.DebugInformationFormat.PortablePdb));
                Assert.True(result.Success, string.Join("\n", result.Diagnostics));
            }
            if (isApp)
                File.WriteAllText(Path.ChangeExtension(path, ".runtimeconfig.json"), "{\"runtimeOptions\":{\"tfm\":\"net10.0\",\"framework\":{\"name\":\"Microsoft.NETCore.App\",\"version\":\"" + Environment.Version + "\"}}}");
            return path;
        }

        // Runs the linker in-process as its command line would, returning the exit code and all it printed.
        public static (int ExitCode, string Output) Link(params string[] args)
        {
            var originalOut = Console.Out;
            var originalError = Console.Error;
            var writer = new StringWriter();
            // Out and Error share one writer, so the captured text keeps the order in which it was
            // printed. Both streams are restored in finally even if Main throws.
            Console.SetOut(writer);
            Console.SetError(writer);
            try
            {
                return (Program.Main(args), writer.ToString());
            }
            finally
            {
                Console.SetOut(originalOut);
                Console.SetError(originalError);
            }
        }

        public static string Run(string dll)
        {
            var process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\"") { RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard output is read to the end before standard error, and the returned text
            // joins the two in that order.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public static AssemblyDefinition Read(string path)
        {
            // InMemory reads the whole file into memory rather than reading it from the file as
            // needed.
            return AssemblyDefinition.ReadAssembly(path, new ReaderParameters { InMemory = true });
        }

        public static TypeDefinition Type(string path, string fullName)
        {
            // GetType takes the full type name, e.g. "W.C", and returns null when no such type
            // exists.
            return Read(path).MainModule.GetType(fullName);
        }
    }
}
