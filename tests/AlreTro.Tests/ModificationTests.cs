using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using AlreTro.Logging;
using AlreTro.Modification;
using Xunit;

namespace AlreTro.Tests
{
    public class ModificationTests
    {
        private static readonly OpCode[] Codes = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToArray();

        // Sets a body from "opcode operand ... | catch tryStart handlerStart handlerEnd | ...": branch
        // operands are instruction indexes (@n), locals int32 slots, fields and methods names in the module.
        private static void Body(MethodDefinition method, string il)
        {
            var body = method.Body;
            var parts = il.Split('|');
            body.Instructions.Clear();
            body.ExceptionHandlers.Clear();
            var tokens = parts[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (var t = 0; t < tokens.Length; t++)
            {
                var ins = Instruction.Create(OpCodes.Nop);
                ins.OpCode = Codes.Single(c => c.Name == tokens[t]);
                ins.Operand = ins.OpCode.OperandType == OperandType.InlineNone ? null : tokens[++t];
                body.Instructions.Add(ins);
            }
            var all = body.Instructions;
            var module = method.Module;
            foreach (var ins in all.Where(i => i.Operand is string && i.OpCode.Code != Code.Ldstr))
            {
                var text = (string)ins.Operand;
                ins.Operand = ins.OpCode.OperandType switch
                {
                    OperandType.InlineI => int.Parse(text),
                    OperandType.ShortInlineI => sbyte.Parse(text),
                    OperandType.InlineI8 => long.Parse(text),
                    OperandType.InlineBrTarget or OperandType.ShortInlineBrTarget => all[int.Parse(text.Substring(1))],
                    OperandType.InlineVar or OperandType.ShortInlineVar => Local(body, int.Parse(text)),
                    OperandType.InlineField => module.GetTypes().SelectMany(x => x.Fields).Single(f => f.Name == text),
                    _ => module.GetTypes().SelectMany(x => x.Methods).Single(m => m.Name == text),
                };
            }
            foreach (var handler in parts.Skip(1).Select(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                var at = handler.Skip(1).Select(int.Parse).Select(i => i < all.Count ? all[i] : null).ToArray();
                var type = Enum.Parse<ExceptionHandlerType>(handler[0], true);
                body.ExceptionHandlers.Add(new ExceptionHandler(type) { TryStart = at[0], TryEnd = at[1], HandlerStart = at[1], HandlerEnd = at[2], CatchType = type == ExceptionHandlerType.Catch ? module.TypeSystem.Object : null });
            }
        }

        private static VariableDefinition Local(MethodBody body, int index)
        {
            while (body.Variables.Count <= index)
                body.Variables.Add(new VariableDefinition(body.Method.Module.TypeSystem.Int32));
            return body.Variables[index];
        }

        // Sets the body of F in class C of the assembly at path.
        private static void Patch(string path, string il)
        {
            using (var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { ReadWrite = true }))
            {
                Body(assembly.MainModule.Types.Single(t => t.Name == "C").Methods.Single(m => m.Name == "F"), il);
                assembly.Write();
            }
            File.Delete(Path.ChangeExtension(path, ".pdb"));
        }

        // Compiles source, sets the body of C.F if given, and links it with the options.
        private static string Link(string source, string options, string il = null)
        {
            var dir = TestBuilder.TempDirectory();
            var app = TestBuilder.Compile(dir, "App", source);
            if (il != null)
                Patch(app, il);
            var result = LinkFile(app, options);
            Assert.True(result.ExitCode == 0, result.Output);
            return Path.Combine(dir, "out", "App.dll");
        }

        private static (int ExitCode, string Output) LinkFile(string app, string options)
        {
            var output = Path.Combine(Path.GetDirectoryName(app), "out");
            var result = TestBuilder.Link(new[] { "-a", app, "-d", TestBuilder.RuntimeDirectory, "-o", output }.Concat(options.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray());
            if (result.ExitCode == 0)
                File.Copy(Path.ChangeExtension(app, ".runtimeconfig.json"), Path.Combine(output, "App.runtimeconfig.json"));
            return result;
        }

        private static MethodBody Method(string path, string name) => TestBuilder.Type(path, "C").Methods.Single(m => m.Name == name).Body;

        private static string Il(string path, string name) => string.Join(" ", Method(path, name).Instructions.Select(i => i.OpCode.Name));

        private const string Program = "public static class C { static int G() => 1; static int F() => 0; static void Main() { System.Console.Write(F()); } }";

        [Theory]
        [InlineData("ldc.i4.3 ldc.i4.5 clt", "1")]
        [InlineData("ldc.i4.m1 ldc.i4.1 clt", "1")]
        [InlineData("ldc.i4.m1 ldc.i4.1 clt.un", "0")]
        [InlineData("ldc.i4.m1 ldc.i4.1 cgt", "0")]
        [InlineData("ldc.i4.m1 ldc.i4.1 cgt.un", "1")]
        [InlineData("ldc.i4.s 7 ldc.i4 7 ceq", "1")]
        [InlineData("ldc.i8 -1 ldc.i8 1 cgt.un", "1")]
        [InlineData("ldc.i4.3 dup clt", "0")]
        public void ConstantCompareReduction(string il, string expected)
        {
            var output = Link(Program, "--enable-feature=ConstantCompareReduction", il + " ret");
            Assert.Equal($"ldc.i4.{expected} ret", Il(output, "F"));
            Assert.Equal(expected, TestBuilder.Run(output));
        }

        [Fact]
        public void ComparisonIsNotFoldedWhenABranchLandsAmongItsOperands()
        {
            var il = "ldc.i4.7 ldc.i4.1 brtrue @5 pop ldc.i4.3 ldc.i4.5 clt ret";
            var output = Link(Program, "--enable-feature=ConstantCompareReduction", il);
            Assert.Equal(il.Replace(" @5", ""), Il(output, "F"));
            Assert.Equal("0", TestBuilder.Run(output));
        }

        [Fact]
        public void CleanupEmptyBranches()
        {
            var output = Link(Program, "--enable-feature=CleanupEmptyBranches", "ldc.i4.0 brtrue @3 nop br @4 ldc.i4.1 brtrue @6 ldc.i4.2 dup beq @9 leave @10 leave @13 pop leave @13 ldc.i4.7 ret | catch 0 11 13");
            Assert.Equal("ldc.i4.0 brtrue.s nop ldc.i4.1 pop leave.s leave.s pop leave.s ldc.i4.7 ret", Il(output, "F"));
            var body = Method(output, "F");
            Assert.Same(body.Instructions[3], body.Instructions[1].Operand);
            Assert.Equal("7", TestBuilder.Run(output));
        }

        [Fact]
        public void CleanupStrandedUnusedStores()
        {
            var output = Link(Program, "--enable-feature=CleanupStrandedUnusedStores", "ldc.i4.5 stloc 0 call G stloc 1 ldc.i4.1 ldc.i4.0 brtrue @7 ldc.i4.2 add stloc 2 ldc.i4.7 ret");
            Assert.Equal("call stloc.1 ldc.i4.1 ldc.i4.0 brtrue.s ldc.i4.2 add pop ldc.i4.7 ret", Il(output, "F"));
            Assert.Equal("7", TestBuilder.Run(output));
        }

        [Fact]
        public void StoreRemovalMovesTheTryStart()
        {
            var output = Link(Program, "--enable-feature=CleanupStrandedUnusedStores", "ldc.i4.5 stloc 0 leave @5 pop leave @5 ldc.i4.7 ret | catch 0 3 5");
            Assert.Equal("leave.s pop leave.s ldc.i4.7 ret", Il(output, "F"));
            var body = Method(output, "F");
            Assert.Same(body.Instructions[0], body.ExceptionHandlers.Single().TryStart);
            Assert.Equal("7", TestBuilder.Run(output));
        }

        [Fact]
        public void CleanupUnusedLocals()
        {
            var output = Link(Program, "--enable-feature=CleanupUnusedLocals", "ldc.i4.7 stloc 2 ldloc 2 ret");
            Assert.Equal("ldc.i4.7 stloc.0 ldloc.0 ret", Il(output, "F"));
            Assert.Single(Method(output, "F").Variables);
            Assert.Equal("7", TestBuilder.Run(output));
        }

        [Theory]
        [InlineData("nop leave @4 pop leave @4 ldc.i4.7 ret | catch 0 2 4", "ldc.i4.7 ret")]
        [InlineData("nop ldc.i4.1 brtrue @4 leave @7 leave @6 endfinally nop ldc.i4.7 ret | finally 1 5 6", "ldc.i4.1 brtrue.s br.s ldc.i4.7 ret")]
        [InlineData("leave @5 pop leave @5 pop leave @5 ldc.i4.7 ret | catch 0 1 3 | catch 0 3 5", "leave.s leave.s pop leave.s ldc.i4.7 ret")]
        public void EmptyScopeRemoval(string il, string expected)
        {
            var output = Link(Program, "--enable-feature=EmptyScopeRemoval", il);
            Assert.Equal(expected, Il(output, "F"));
            Assert.Equal("7", TestBuilder.Run(output));
        }

        private static string Calls(string path, string name) => string.Join(" ", Method(path, name).Instructions.Select(i => i.Operand).OfType<MethodReference>().Where(m => m.DeclaringType.Namespace == "").Select(m => m.Name));

        [Fact]
        public void InlineDeterminableCalls()
        {
            var output = Link(@"public enum E { A, B }
public static class K { static K() { System.Console.Write(""k""); } public static int Seven() => 7; }
public static class C {
    static void Main() { System.Console.Write(Twice() + S() + B() + T() + K.Seven() + Add(1)); }
    static int Three() => 3; static string S() => ""s""; static E B() => E.B; static bool T() => true; static int Twice() => Three(); static int Add(int a) => 5;
}", "--enable-feature=Inlining");
            Assert.Equal("Seven", Calls(output, "Main"));
            Assert.Equal("k3sBTrue75", TestBuilder.Run(output));
        }

        private const string Getters = @"public class Box<T> { T _v; public Box(T v) { _v = v; } public T V => _v; }
public class C {
    static int _s = 4; int _i = 5;
    static int S => _s; int I => _i; static int Get(C c) => c._i;
    static void Main() { var c = new C(); System.Console.Write(S + c.I + Get(c) + new Box<int>(3).V); }
}";

        [Theory]
        [InlineData("", ".ctor .ctor get_V", false)]
        [InlineData("--allow-visibility-changes", ".ctor .ctor", true)]
        [InlineData("--dotnetruntime=il2cpp", ".ctor .ctor", false)]
        public void InlineGetters(string options, string calls, bool madePublic)
        {
            var output = Link(Getters, "--enable-feature=InlineGetters " + options);
            Assert.Equal(calls, Calls(output, "Main"));
            Assert.Equal(madePublic, TestBuilder.Type(output, "Box`1").Fields.Single().IsPublic);
            if (!options.Contains("il2cpp"))
                Assert.Equal("17", TestBuilder.Run(output));
        }

        [Fact]
        public void AbortedEditLeavesTheBodyAsItWas()
        {
            var output = Link("public class C { int _i = 7; static int Get(C c, int unused) => c._i; static void Main() { System.Console.Write(Get(new C(), 0)); } }", "--enable-feature=InlineGetters");
            Assert.Equal(".ctor Get", Calls(output, "Main"));
            Assert.Equal("7", TestBuilder.Run(output));
        }

        [Theory]
        [InlineData("", false)]
        [InlineData("--skip-modification-exceptions", true)]
        public void ModificationExceptions(string options, bool linked)
        {
            var dir = TestBuilder.TempDirectory();
            var lib = TestBuilder.Compile(dir, "Lib", "public static class L { public static int Seven() => 7; }");
            var app = TestBuilder.Compile(dir, "App", "public static class C { static void Main() { System.Console.Write(L.Seven()); } }", lib);
            File.Delete(lib);
            var result = LinkFile(app, "--skip-unresolved --enable-feature=Inlining " + options);
            Assert.Equal(linked, result.ExitCode == 0);
            Assert.Contains("Lib", result.Output);
        }

        // Linking the core assemblies of the running runtime (ReadyToRun images) cannot be written, so the
        // pass runs here on a context of its own.
        [Fact]
        public void ExperimentalEditorOptionsModifyCoreAssembliesOnly()
        {
            var dir = TestBuilder.TempDirectory();
            var core = TestBuilder.Compile(dir, "System.Widgets", "namespace W { public static class C { public static int F() => 0; } }");
            var app = TestBuilder.Compile(dir, "App", "public static class C { public static int F() => 0; }");
            Patch(core, "ldc.i4.3 ldc.i4.5 clt ret");
            Patch(app, "ldc.i4.3 ldc.i4.5 clt ret");
            Assert.True(LinkerOptions.InitAndSetup(new[] { "--use-editor-options", "--rule-set=experimental", "--dotnetprofile=unityaot", "--dotnetruntime=il2cpp", "--platform=Android" }));
            var context = new UnityLinkContext(new CachingAssemblyResolver()) { CoreAction = LinkerOptions.CoreAction, UserAction = LinkerOptions.UserAction };
            var methods = new[] { core, app }.Select(context.Resolve).Select(a => a.MainModule.Types.Single(t => t.Name == "C").Methods.Single(m => m.Name == "F")).ToArray();
            foreach (var method in methods)
                context.Annotations.Mark(method);
            new ModificationPass().Process(context);
            Assert.Equal(new[] { "ldc.i4.1 ret", "ldc.i4.3 ldc.i4.5 clt ret" }, methods.Select(m => string.Join(" ", m.Body.Instructions.Select(i => i.OpCode.Name))));
        }
    }
}
