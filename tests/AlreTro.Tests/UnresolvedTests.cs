/*
 * Checks how the linker handles references that an app compiled against a newer library makes to
 * members missing from the older library. Two versions of Lib are compiled once and shared through
 * a lazy value. Each test compiles its app against the newer version, then links with only the
 * older version and the runtime directory as search paths. The tests compare exit code, log text
 * and rewritten assemblies with and without --skip-unresolved, and one test calls
 * MissingMethodStubber.IsInterfaceImplementation directly.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil.Cil;
using Unity.IL2CPP;
using Xunit;
using static AlreTro.Tests.TestBuilder;

namespace AlreTro.Tests
{
    public class UnresolvedTests
    {
        /// <summary>
        /// The placeholder comments mark where V2 inserts the members V1 lacks: Api.New, a third
        /// IPlugin method and a second abstract Base method.
        /// </summary>
        const string V1 = "public class Api { public void Old() {} /*A*/ } public interface IPlugin { void Run(); void Stop(); /*I*/ } public abstract class Base { public abstract void Tick(); /*B*/ }";
        /// <summary>
        /// V2 also appends class Gone, so every library member the app touches besides the V1 ones
        /// exists only in V2.
        /// </summary>
        static readonly string V2 = V1.Replace("/*A*/", "public void New() {}").Replace("/*I*/", "void Extra();").Replace("/*B*/", "public abstract void Other();") + " public class Gone { public static void Hit() {} }";
        /// <summary>
        /// Plugin and Derived implement the V2-only interface and abstract methods, so the link
        /// must keep them. Calls only references Extra, Other and Gone.Hit, and Main prints the
        /// type and message of any exception New throws.
        /// </summary>
        const string AppSource = @"
class Plugin : IPlugin { public void Run() {} public void Stop() {} public void Extra() {} }
class Derived : Base { public override void Tick() {} public override void Other() {} }
class App
{
    static void Main() { try { new Api().New(); } catch (System.Exception e) { System.Console.WriteLine(e.GetType() + "": "" + e.Message); } }
    static void Calls(IPlugin p, Base b) { p.Extra(); b.Other(); Gone.Hit(); }
}";

        /// <summary>
        /// Lazy makes both library versions compile once for all tests in this class.
        /// </summary>
        static readonly Lazy<(string V1, string V2)> Libs = new Lazy<(string, string)>(() =>
        {
            var (v1, v2) = (TempDirectory(), TempDirectory());
            Compile(v1, "Lib", V1);
            Compile(v2, "Lib", V2);
            return (v1, v2);
        });

        static (int ExitCode, string Output, string Out) LinkAgainstV1(string source, params string[] options)
        {
            var dir = TempDirectory();
            // The app is compiled against V2, but the link below searches only V1 and the runtime,
            // which leaves its V2-only references unresolved.
            var app = Compile(dir, "App", source, Path.Combine(Libs.Value.V2, "Lib.dll"));
            var output = Path.Combine(dir, "out");
            var result = Link(new[] { "-a", app, "-d", Libs.Value.V1, "-d", RuntimeDirectory, "-o", output }.Concat(options).ToArray());
            return (result.ExitCode, result.Output, output);
        }

        [Fact]
        public void WithoutSkipUnresolvedTheLinkStopsNamingTheMember()
        {
            var result = LinkAgainstV1(AppSource);

            Assert.Equal(1, result.ExitCode);
            // Any one of the four missing names satisfies the pattern, so the test does not depend
            // on which one is reported.
            Assert.Matches("Unresolved (method|type) .*(Api::New|IPlugin::Extra|Base::Other|Gone)", result.Output);
        }

        [Fact]
        public void SkipUnresolvedAddsStubsAndKeepsImplementations()
        {
            var result = LinkAgainstV1(AppSource, "--skip-unresolved");

            Assert.True(result.ExitCode == 0, result.Output);
            var lib = Path.Combine(result.Out, "Lib.dll");
            var body = Type(lib, "Api").Methods.Single(m => m.Name == "New").Body.Instructions;
            // A stubbed method body loads its message string, creates an object and throws it.
            Assert.Equal(new[] { OpCodes.Ldstr, OpCodes.Newobj, OpCodes.Throw }, body.Select(i => i.OpCode));
            Assert.Equal("Unresolved method System.Void Api::New() was stubbed by the linker", body[0].Operand);
            // The missing interface member is added as abstract rather than given a body.
            Assert.True(Type(lib, "IPlugin").Methods.Single(m => m.Name == "Extra").IsAbstract);
            Assert.Contains(Type(lib, "Base").Methods, m => m.Name == "Other");
            var app = Path.Combine(result.Out, "App.dll");
            Assert.Contains(Type(app, "Plugin").Methods, m => m.Name == "Extra");
            Assert.Contains(Type(app, "Derived").Methods, m => m.Name == "Other");
            // Every unresolved member is still logged even though the link succeeds.
            foreach (var member in new[] { "method System.Void Api::New()", "method System.Void IPlugin::Extra()", "method System.Void Base::Other()", "type Gone" })
                Assert.Contains("Unresolved " + member, result.Output);
        }

        [Fact]
        public void UnresolvedTypeKeepsItsAssemblyWritten()
        {
            // Only a type is missing here, and the library assembly must still be written.
            var result = LinkAgainstV1("public class User { public static void M() { Gone.Hit(); } }", "--skip-unresolved");

            Assert.True(result.ExitCode == 0, result.Output);
            Assert.True(File.Exists(Path.Combine(result.Out, "Lib.dll")));
        }

        [Fact]
        public void OverridesAndSameSignatureImplementInterfaceMethodsButOtherOverloadsDoNot()
        {
            var path = Compile(TempDirectory(), "Itf", "public interface IX { void Extra(); void Extra(int x); } public class A : IX { void IX.Extra() {} void IX.Extra(int x) {} } public class B : IX { public void Extra() {} public virtual void Extra(int x) {} }");
            var module = Read(path).MainModule;
            var missing = module.GetType("IX").Methods.Single(m => !m.HasParameters);

            // Constructors are skipped, so A's two explicit implementations come first, then B's
            // Extra() and Extra(int), each checked against the parameterless IX.Extra.
            var found = new[] { "A", "B" }.SelectMany(t => module.GetType(t).Methods.Where(m => !m.IsConstructor)).Select(m => MissingMethodStubber.IsInterfaceImplementation(missing, m));

            // Only each class's parameterless method matches, whether explicit or public. The int
            // overloads do not match, B's virtual one included.
            Assert.Equal(new[] { true, false, true, false }, found);
        }
    }
}
