/*
 * Builds one set of engine-like assemblies and a modules.asset for the whole test class, then
 * links a game against them with module stripping options. EngineInputs compiles a core module,
 * nine feature modules, a facade that only forwards one type from each module, and a game that
 * calls into AI. xUnit shares that one instance through IClassFixture, so every test reads the
 * same Dir while each link writes to a fresh output directory.
 */
using System.IO;
using System.Linq;
using AlreTro.EngineStripping;
using Xunit;
using static AlreTro.Tests.TestBuilder;

namespace AlreTro.Tests
{
    // Engine modules, their facade, the core module, a game using the AI module and a modules.asset.
    public class EngineInputs
    {
        /// <summary>
        /// Physics precedes AI so AI can be compiled against the Physics dll, and AI sits at index
        /// 1, which the game's reference to modules[1] relies on.
        /// </summary>
        public static readonly string[] Modules = { "Physics", "AI", "Audio", "Terrain", "UnityAnalytics", "PerformanceReporting", "UnityConnect", "CrashReporting", "VR" };
        public readonly string Dir = TempDirectory();

        /// <summary>
        /// Compiles in dependency order: core first, since every module type derives from its
        /// Object, then the modules in array order through ToArray, then the facade and game, which
        /// need the module paths.
        /// </summary>
        public EngineInputs()
        {
            var core = Compile(Dir, "UnityEngine.CoreModule", @"namespace UnityEngine { public class Object {} public class MonoBehaviour : Object {} public class ScriptableObject : Object {} }
namespace UnityEngine.Scripting { public class PreserveAttribute : System.Attribute {} public class RequiredByNativeCodeAttribute : System.Attribute {} }");
            // Each module gets one type, such as AIObject, with an internal call Call, two Native
            // overloads of which only the parameterless one has RequiredByNativeCode, an uncalled
            // Unused, and a marked field and property. Only AI adds a field of the Physics type,
            // so Physics is reached from AI code rather than from the asset.
            var modules = Modules.Select(m => Compile(Dir, "UnityEngine." + m + "Module", @"using System.Runtime.CompilerServices; using UnityEngine.Scripting;
namespace UnityEngine." + m + " { public class " + m + @"Object : UnityEngine.Object {
    [MethodImpl(MethodImplOptions.InternalCall)] public extern void Call();
    [RequiredByNativeCode] static void Native() {} static void Native(int x) {} public void Unused() {}
    [RequiredByNativeCode] int _nativeField; [RequiredByNativeCode] int NativeProperty { get; set; }" + (m == "AI" ? " public UnityEngine.Physics.PhysicsObject Body;" : "") + " } }",
                m == "AI" ? new[] { core, Path.Combine(Dir, "UnityEngine.PhysicsModule.dll") } : new[] { core })).ToArray();
            // The facade has no code, only one TypeForwardedTo per module, so it references all
            // nine; stripped modules must vanish from its references and exported types.
            Compile(Dir, "UnityEngine", string.Concat(Modules.Select(m => "[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(UnityEngine." + m + "." + m + "Object))]")), modules);
            Compile(Dir, "Game", "public class Player : UnityEngine.MonoBehaviour { void Start() { new UnityEngine.AI.AIObject().Call(); } }", core, modules[1]);
            File.WriteAllText(Path.Combine(Dir, "modules.asset"), Asset("AI", "Terrain"));
        }

        public const string Header = "%YAML 1.1\n%TAG !u! tag:unity3d.com,2011:\n--- !u!655991488 &1\n";

        /// <summary>
        /// The first entry lists Audio as a dependency and is strippable; the second has no
        /// dependencies key and is not strippable. Both names are parameters so tests can spell the
        /// AI entry differently.
        /// </summary>
        public static string Asset(string ai, string terrain)
        {
            return Header + "PlatformModuleSetup:\n  m_ObjectHideFlags: 0\n  modules:\n" +
                "  - name: " + ai + "\n    dependencies:\n    - Audio\n    strippable: 1\n    controlledByBuiltinPackage: 0\n" +
                "  - name: " + terrain + "\n    strippable: 0\n    controlledByBuiltinPackage: 0\n";
        }
    }

    public class EngineStrippingTests : IClassFixture<EngineInputs>
    {
        private readonly EngineInputs _inputs;

        public EngineStrippingTests(EngineInputs inputs)
        {
            _inputs = inputs;
        }

        /// <summary>
        /// Index 7 is the value of -o, which LinkGame returns, so adding anything before -o changes
        /// what counts as the output directory; extra options go after the fixed ones.
        /// </summary>
        private string[] Args(string[] options)
        {
            return new[] { "-a", Path.Combine(_inputs.Dir, "Game.dll"), "-d", _inputs.Dir, "-d", RuntimeDirectory, "-o", Path.Combine(TempDirectory(), "out"), "-u", "link", "--include-unity-engine" }.Concat(options).ToArray();
        }

        private string LinkGame(params string[] options)
        {
            var args = Args(options);
            var result = Link(args);
            Assert.True(result.ExitCode == 0, result.Output);
            return args[7];
        }

        private string LinkWithStripping(params string[] options)
        {
            return LinkGame(new[] { "--enable-engine-module-stripping", "--engine-modules-asset-file=" + Path.Combine(_inputs.Dir, "modules.asset") }.Concat(options).ToArray());
        }

        /// <summary>
        /// Returns the given module names whose dll was written, in the order given, so expected
        /// arrays follow argument order.
        /// </summary>
        private static string[] Written(string output, params string[] modules)
        {
            return modules.Where(m => File.Exists(Path.Combine(output, "UnityEngine." + m + "Module.dll"))).ToArray();
        }

        /// <summary>
        /// Sorted ordinally with duplicates kept: .ctor first, capitalised names next, get_ and
        /// set_ last, and two kept overloads show the name twice.
        /// </summary>
        private static string[] Methods(string output, string module)
        {
            return Type(Path.Combine(output, "UnityEngine." + module + "Module.dll"), "UnityEngine." + module + "." + module + "Object").Methods.Select(m => m.Name).OrderBy(n => n, System.StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void UsedModuleIsKeptAndUnusedOneIsRemovedFromTheFacade()
        {
            var output = LinkWithStripping();

            Assert.Equal(new[] { "AI" }, Written(output, "AI", "UnityAnalytics"));
            // AI keeps Call, which the game calls, one Native and the accessors through
            // RequiredByNativeCode; Unused goes.
            Assert.Equal(new[] { ".ctor", "Call", "Native", "get_NativeProperty", "set_NativeProperty" }, Methods(output, "AI"));
            var facade = Read(Path.Combine(output, "UnityEngine.dll")).MainModule;
            Assert.Contains(facade.AssemblyReferences, r => r.Name == "UnityEngine.AIModule");
            Assert.DoesNotContain(facade.AssemblyReferences, r => r.Name == "UnityEngine.UnityAnalyticsModule");
            Assert.Contains(facade.ExportedTypes, t => t.Name == "AIObject");
            Assert.DoesNotContain(facade.ExportedTypes, t => t.Name == "UnityAnalyticsObject");
        }

        [Fact]
        public void DependenciesOfAUsedModuleAreKept()
        {
            var output = LinkWithStripping();

            // Physics stays through AI's field and Audio through the asset's dependency list; VR
            // has neither link. Audio keeps its RequiredByNativeCode method though nothing calls
            // it.
            Assert.Equal(new[] { "Physics", "Audio" }, Written(output, "Physics", "Audio", "VR"));
            Assert.Contains("Native", Methods(output, "Audio"));
        }

        [Fact]
        public void NonStrippableModuleIsKept()
        {
            // Terrain is unused but marked strippable: 0.
            Assert.Equal(new[] { "Terrain" }, Written(LinkWithStripping(), "Terrain"));
        }

        [Theory]
        [InlineData("EnableAnalytics", "UnityAnalytics", "PerformanceReporting")]
        [InlineData("EnablePerformanceReporting", "PerformanceReporting")]
        [InlineData("EnableUnityConnect", "UnityConnect")]
        [InlineData("EnableCrashReporting", "CrashReporting")]
        [InlineData("EnableVR", "VR")]
        public void StrippingFlagKeepsItsSpecialModule(string flag, params string[] kept)
        {
            // EnableAnalytics keeps two modules; every other flag keeps only its own among the
            // five special ones.
            var output = LinkWithStripping("--engine-stripping-flag=" + flag);

            Assert.Equal(kept, Written(output, "UnityAnalytics", "PerformanceReporting", "UnityConnect", "CrashReporting", "VR"));
        }

        [Theory]
        [InlineData("--keep-overloads-of-required-by-native", new[] { ".ctor", "Call", "Native", "Native", "get_NativeProperty", "set_NativeProperty" }, true)]
        [InlineData("--disable-required-by-native-for-fields-and-properties", new[] { ".ctor", "Call", "Native" }, false)]
        public void RequiredByNativeOptions(string option, string[] methods, bool fieldKept)
        {
            // Keeping overloads leaves both Native methods; excluding fields and properties
            // removes the accessors and _nativeField.
            var output = LinkWithStripping(option);

            Assert.Equal(methods, Methods(output, "AI"));
            Assert.Equal(fieldKept, Type(Path.Combine(output, "UnityEngine.AIModule.dll"), "UnityEngine.AI.AIObject").Fields.Any(f => f.Name == "_nativeField"));
        }

        [Fact]
        public void WithoutStrippingEveryModuleIsKeptAndWithoutSupportNothingRuns()
        {
            var output = LinkGame();
            Assert.Equal(EngineInputs.Modules, Written(output, EngineInputs.Modules));
            Assert.Contains("Native", Methods(output, "VR"));

            // With module support disabled no asset is needed; only AI is written and it keeps
            // just what the game reaches.
            output = LinkGame("--enable-engine-module-stripping", "--disable-engine-module-support");
            Assert.Equal(new[] { "AI" }, Written(output, EngineInputs.Modules));
            Assert.Equal(new[] { ".ctor", "Call" }, Methods(output, "AI"));
        }

        [Theory]
        [InlineData(false, "Could not locate modules.asset file at : ")]
        [InlineData(true, "Invalid modules asset file")]
        public void BadModulesAssetStopsTheLink(bool exists, string message)
        {
            // When exists is false the file is never written, so the message ends with its path;
            // when true it holds only the header.
            var asset = Path.Combine(TempDirectory(), "modules.asset");
            if (exists)
                File.WriteAllText(asset, EngineInputs.Header);

            var result = Link(Args(new[] { "--enable-engine-module-stripping", "--engine-modules-asset-file=" + asset }));

            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains(exists ? message : message + asset, result.Output);
        }

        [Fact]
        public void ModuleWithoutDependenciesKeyHasNone()
        {
            var file = ModulesAssetFile.Read(EngineInputs.Asset("AI", "Terrain"));

            Assert.Equal(new[] { "Audio" }, file.Modules[0].Dependencies);
            // Terrain has no dependencies key and gets an empty list, not null, since Assert.Empty
            // would throw on null.
            Assert.Empty(file.Modules[1].Dependencies);
        }

        [Theory]
        [InlineData("AI")]
        [InlineData("UnityEngine.AI")]
        [InlineData("UnityEngine.AIModule")]
        public void ModuleNameFormsFindTheSameModule(string name)
        {
            // Audio is only listed as the AI entry's dependency, so its dll being written shows
            // the spelled name matched the AI module.
            var asset = Path.Combine(TempDirectory(), "modules.asset");
            File.WriteAllText(asset, EngineInputs.Asset(name, "Terrain"));

            var output = LinkGame("--enable-engine-module-stripping", "--engine-modules-asset-file=" + asset);

            Assert.Equal(new[] { "Audio" }, Written(output, "Audio"));
        }
    }
}
