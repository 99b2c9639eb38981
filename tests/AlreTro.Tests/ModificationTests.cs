/*
 * Tests the linker's body-modification features. Each test compiles a small C# app with Roslyn and
 * may replace the IL of C.F with hand-written instructions. It then links the app with one feature
 * turned on and compares the resulting IL text, and the program's output, against expectations and
 * against the unlinked app. Patch reads a compact text form and Il writes the same form, except
 * that Il prints only opcode names and branch targets. Expected strings therefore carry no other
 * operands, as in "call stloc.1".
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using Xunit;
using static AlreTro.Tests.TestBuilder;

namespace AlreTro.Tests
{
    public class ModificationTests
    {
        /// <summary>
        /// Every OpCode exposed as a static field of OpCodes, so Patch can find an opcode by its
        /// text name such as "ldc.i4.s". Single throws on a name that matches none.
        /// </summary>
        private static readonly OpCode[] Codes = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToArray();

        // Sets the body of C.F in the assembly at path from "opcode operand ... | catch tryStart handlerStart
        // handlerEnd": branch operands are instruction indexes (@n), locals int32 slots 0-2, methods names.
        private static void Patch(string path, string il)
        {
            // ReadWrite lets assembly.Write() below save the changes back to the same path.
            using (var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { ReadWrite = true }))
            {
                var method = assembly.MainModule.Types.Single(t => t.Name == "C").Methods.Single(m => m.Name == "F");
                var body = method.Body;
                var parts = il.Split('|');
                // parts[0] holds the instructions and any later parts are exception handlers.
                var tokens = parts[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                body.Instructions.Clear();
                for (var t = 0; t < tokens.Length; t++)
                {
                    // The raw operand token is kept as a string for now and consumed by ++t.
                    // Branch targets can point forward, so they are resolved only after every
                    // instruction exists.
                    var ins = Instruction.Create(OpCodes.Nop);
                    ins.OpCode = Codes.Single(c => c.Name == tokens[t]);
                    ins.Operand = ins.OpCode.OperandType == OperandType.InlineNone ? null : tokens[++t];
                    body.Instructions.Add(ins);
                }
                // Guarantees at least three int32 locals, so slot operands 0 to 2 always resolve.
                while (body.Variables.Count < 3)
                    body.Variables.Add(new VariableDefinition(method.Module.TypeSystem.Int32));
                var all = body.Instructions;
                foreach (var ins in all.Where(i => i.Operand is string))
                {
                    var text = (string)ins.Operand;
                    // "@5" becomes all[5], a number becomes a local or a constant of the opcode's
                    // width, and any other operand, such as "call G", becomes the method of that
                    // name on C.
                    ins.Operand = ins.OpCode.OperandType switch
                    {
                        OperandType.InlineI => int.Parse(text),
                        OperandType.ShortInlineI => sbyte.Parse(text),
                        OperandType.InlineI8 => long.Parse(text),
                        OperandType.InlineBrTarget or OperandType.ShortInlineBrTarget => all[int.Parse(text.Substring(1))],
                        OperandType.InlineVar or OperandType.ShortInlineVar => body.Variables[int.Parse(text)],
                        _ => method.DeclaringType.Methods.Single(m => m.Name == text),
                    };
                }
                // Each handler part reads like "catch 0 2 4": a type name, then try start, handler
                // start and handler end.
                foreach (var handler in parts.Skip(1).Select(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                {
                    var at = handler.Skip(1).Select(i => all[int.Parse(i)]).ToArray();
                    var type = Enum.Parse<ExceptionHandlerType>(handler[0], true);
                    // The try ends where the handler starts. A catch clause catches System.Object,
                    // so it catches everything.
                    body.ExceptionHandlers.Add(new ExceptionHandler(type) { TryStart = at[0], TryEnd = at[1], HandlerStart = at[1], HandlerEnd = at[2], CatchType = type == ExceptionHandlerType.Catch ? method.Module.TypeSystem.Object : null });
                }
                assembly.Write();
            }
            // The pdb that Compile wrote describes the old body, so it is removed.
            File.Delete(Path.ChangeExtension(path, ".pdb"));
        }

        // The body of C.F in the form Patch reads.
        private static string Il(string path)
        {
            // Handlers print as the lowercase type, try start, handler start and handler end.
            // TryEnd is left out because Patch always sets it equal to HandlerStart.
            var body = Type(path, "C").Methods.Single(m => m.Name == "F").Body;
            string At(Instruction ins) => " " + body.Instructions.IndexOf(ins);
            return string.Join(" ", body.Instructions.Select(i => i.OpCode.Name + (i.Operand is Instruction t ? " @" + body.Instructions.IndexOf(t) : "")))
                + string.Concat(body.ExceptionHandlers.Select(h => " | " + h.HandlerType.ToString().ToLower() + At(h.TryStart) + At(h.HandlerStart) + At(h.HandlerEnd)));
        }

        private static string Build(string source, string il = null)
        {
            // Each build goes into a fresh temp directory as App.dll.
            var app = Compile(TempDirectory(), "App", source);
            if (il != null)
                Patch(app, il);
            return app;
        }

        private static (int ExitCode, string Output) LinkApp(string app, string options)
        {
            // Linked output goes to an "out" folder beside the app. The runtimeconfig is copied
            // there only on success, so the linked App.dll can be run by dotnet.
            var output = Path.Combine(Path.GetDirectoryName(app), "out");
            var result = Link(new[] { "-a", app, "-d", RuntimeDirectory, "-o", output }.Concat(options.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray());
            if (result.ExitCode == 0)
                File.Copy(Path.ChangeExtension(app, ".runtimeconfig.json"), Path.Combine(output, "App.runtimeconfig.json"));
            return result;
        }

        private static string Linked(string app, string options)
        {
            var result = LinkApp(app, options);
            // On failure the linker's printed output becomes the assertion message.
            Assert.True(result.ExitCode == 0, result.Output);
            return Path.Combine(Path.GetDirectoryName(app), "out", "App.dll");
        }

        /// <summary>
        /// Names of the methods C.Main calls whose declaring type is in the global namespace.
        /// Console.Write calls are excluded, leaving only calls into the app's own types, e.g.
        /// ".ctor Get".
        /// </summary>
        private static string Calls(string path) => string.Join(" ", Type(path, "C").Methods.Single(m => m.Name == "Main").Body.Instructions
            .Select(i => i.Operand).OfType<MethodReference>().Where(m => m.DeclaringType.Namespace == "").Select(m => m.Name));

        /// <summary>
        /// Each row gives a feature, input IL and the expected IL. With clt.un, -1 is compared as
        /// 0xFFFFFFFF, so it is not below 1 and the result is 0. In the brtrue row the branch lands
        /// on index 5, the second constant of the compare, and the expected IL stays unchanged.
        /// </summary>
        [Theory]
        [InlineData("ConstantCompareReduction", "ldc.i4.3 ldc.i4.5 clt ret", "ldc.i4.1 ret")]
        [InlineData("ConstantCompareReduction", "ldc.i4.m1 ldc.i4.1 clt ret", "ldc.i4.1 ret")]
        [InlineData("ConstantCompareReduction", "ldc.i4.m1 ldc.i4.1 clt.un ret", "ldc.i4.0 ret")]
        [InlineData("ConstantCompareReduction", "ldc.i4.m1 ldc.i4.1 cgt ret", "ldc.i4.0 ret")]
        [InlineData("ConstantCompareReduction", "ldc.i4.m1 ldc.i4.1 cgt.un ret", "ldc.i4.1 ret")]
        [InlineData("ConstantCompareReduction", "ldc.i4.s 7 ldc.i4 7 ceq ret", "ldc.i4.1 ret")]
        [InlineData("ConstantCompareReduction", "ldc.i8 -1 ldc.i8 1 cgt.un ret", "ldc.i4.1 ret")]
        [InlineData("ConstantCompareReduction", "ldc.i4.3 dup clt ret", "ldc.i4.0 ret")]
        [InlineData("ConstantCompareReduction", "ldc.i4.7 ldc.i4.1 brtrue @5 pop ldc.i4.3 ldc.i4.5 clt ret", "ldc.i4.7 ldc.i4.1 brtrue @5 pop ldc.i4.3 ldc.i4.5 clt ret")]
        [InlineData("CleanupEmptyBranches", "ldc.i4.0 brtrue @3 nop br @4 ldc.i4.1 brtrue @6 ldc.i4.2 dup beq @9 leave @10 leave @13 pop leave @13 ldc.i4.7 ret | catch 0 11 13",
            "ldc.i4.0 brtrue.s @3 nop ldc.i4.1 pop leave.s @6 leave.s @9 pop leave.s @9 ldc.i4.7 ret | catch 0 7 9")]
        [InlineData("CleanupStrandedUnusedStores", "ldc.i4.5 stloc 0 call G stloc 1 ldc.i4.1 ldc.i4.0 brtrue @7 ldc.i4.2 add stloc 2 ldc.i4.7 ret",
            "call stloc.1 ldc.i4.1 ldc.i4.0 brtrue.s @5 ldc.i4.2 add pop ldc.i4.7 ret")]
        [InlineData("CleanupStrandedUnusedStores", "ldc.i4.5 stloc 0 leave @5 pop leave @5 ldc.i4.7 ret | catch 0 3 5", "leave.s @3 pop leave.s @3 ldc.i4.7 ret | catch 0 1 3")]
        [InlineData("CleanupUnusedLocals", "ldc.i4.7 stloc 2 ldloc 2 ret", "ldc.i4.7 stloc.0 ldloc.0 ret")]
        [InlineData("EmptyScopeRemoval", "nop leave @4 pop leave @4 ldc.i4.7 ret | catch 0 2 4", "ldc.i4.7 ret")]
        [InlineData("EmptyScopeRemoval", "nop ldc.i4.1 brtrue @4 leave @7 leave @6 endfinally nop ldc.i4.7 ret | finally 1 5 6", "ldc.i4.1 brtrue.s @3 br.s @3 ldc.i4.7 ret")]
        [InlineData("EmptyScopeRemoval", "leave @5 pop leave @5 pop leave @5 ldc.i4.7 ret | catch 0 1 3 | catch 0 3 5", "leave.s @4 leave.s @4 pop leave.s @4 ldc.i4.7 ret | catch 0 1 2 | catch 0 2 4")]
        public void SimplifiesBodies(string feature, string il, string expected)
        {
            // G exists only as a call target for the patched IL. Comparing Run(app) with
            // Run(output) checks that each simplification keeps the printed result.
            var app = Build("public static class C { static int G() => 1; static int F() => 0; static void Main() { System.Console.Write(F()); } }", il);
            var output = Linked(app, "--enable-feature=" + feature);
            Assert.Equal(expected, Il(output));
            Assert.Equal(Run(app), Run(output));
        }

        [Fact]
        public void InlineDeterminableCalls()
        {
            // K has a static constructor that prints "k", and the test expects its call to K.Seven
            // to survive while every other call is inlined. The expected "k3sBTrue75" traces as
            // the cctor's "k", Twice to 3, "s", enum B, True, 7, and Add(1) to 5.
            var output = Linked(Build(@"public enum E { A, B }
public static class K { static K() { System.Console.Write(""k""); } public static int Seven() => 7; }
public static class C {
    static void Main() { System.Console.Write(Twice() + S() + B() + T() + K.Seven() + Add(1)); }
    static int Three() => 3; static string S() => ""s""; static E B() => E.B; static bool T() => true; static int Twice() => Three(); static int Add(int a) => 5;
}"), "--enable-feature=Inlining");
            Assert.Equal("Seven", Calls(output));
            Assert.Equal("k3sBTrue75", Run(output));
        }

        [Theory]
        [InlineData("", ".ctor .ctor get_V", false)]
        [InlineData("--allow-visibility-changes", ".ctor .ctor", true)]
        [InlineData("--dotnetruntime=il2cpp", ".ctor .ctor", false)]
        public void InlineGetters(string options, string calls, bool madePublic)
        {
            // S=4, I=5, Get(c)=5 and V=3 sum to the expected "17". The two .ctor calls are new C()
            // and new Box<int>. Without options, get_V remains a call and Box's field stays
            // non-public. With --allow-visibility-changes the getter is inlined and the field made
            // public. With il2cpp the getter is inlined and the field stays non-public.
            var output = Linked(Build(@"public class Box<T> { T _v; public Box(T v) { _v = v; } public T V => _v; }
public class C {
    static int _s = 4; int _i = 5;
    static int S => _s; int I => _i; static int Get(C c) => c._i;
    static void Main() { var c = new C(); System.Console.Write(S + c.I + Get(c) + new Box<int>(3).V); }
}"), "--enable-feature=InlineGetters " + options);
            Assert.Equal(calls, Calls(output));
            Assert.Equal(madePublic, Type(output, "Box`1").Fields.Single().IsPublic);
            if (options == "")
                Assert.Equal("17", Run(output));
        }

        // Inlining a two-parameter static getter would pop the object with the parameters.
        [Fact]
        public void AbortedEditLeavesTheBodyAsItWas()
        {
            // Get takes two parameters, so the expected call list still contains Get.
            var output = Linked(Build("public class C { int _i = 7; static int Get(C c, int unused) => c._i; static void Main() { System.Console.Write(Get(new C(), 0)); } }"), "--enable-feature=InlineGetters");
            Assert.Equal(".ctor Get", Calls(output));
            Assert.Equal("7", Run(output));
        }

        [Theory]
        [InlineData("", 1)]
        [InlineData("--skip-modification-exceptions", 0)]
        public void ModificationExceptions(string options, int exitCode)
        {
            var dir = TempDirectory();
            // Lib is deleted after App is compiled against it, leaving L.Seven unresolved.
            // --skip-unresolved lets linking go on until the inlining step reports the failure by
            // name. The exit code is 1 by default and 0 with --skip-modification-exceptions.
            var lib = Compile(dir, "Lib", "public static class L { public static int Seven() => 7; }");
            var app = Compile(dir, "App", "public static class C { static void Main() { System.Console.Write(L.Seven()); } }", lib);
            File.Delete(lib);
            var result = LinkApp(app, "--skip-unresolved --enable-feature=Inlining " + options);
            Assert.Equal(exitCode, result.ExitCode);
            Assert.Contains("InlineDeterminableCallsStep", result.Output);
        }

        // The runtime's own core assemblies (ReadyToRun) cannot be written: the pass runs on a context of its own.
        [Fact]
        public void ExperimentalEditorOptionsModifyCoreAssembliesOnly()
        {
            var dir = TempDirectory();
            // The library is given a System-style assembly name. Both F bodies are patched to
            // compare 3 < 5. Only the library's copy is expected to be reduced to "ldc.i4.1 ret",
            // while the app's body must stay as patched.
            var core = Compile(dir, "System.Widgets", "namespace W { public static class C { public static int F() => 0; } }");
            var app = Compile(dir, "App", "public static class C { public static int F() => 0; static void Main() { System.Console.Write(F() + W.C.F()); } }", core);
            Patch(core, "ldc.i4.3 ldc.i4.5 clt ret");
            Patch(app, "ldc.i4.3 ldc.i4.5 clt ret");
            Assert.Equal("ldc.i4.3 ldc.i4.5 clt ret", Il(Linked(app, "--use-editor-options --rule-set=experimental --dotnetprofile=unityaot --dotnetruntime=il2cpp --platform=Android")));
            Assert.Equal("ldc.i4.1 ret", string.Join(" ", Type(Path.Combine(dir, "out", "System.Widgets.dll"), "W.C").Methods.Single(m => m.Name == "F").Body.Instructions.Select(i => i.OpCode.Name)));
        }
    }
}
