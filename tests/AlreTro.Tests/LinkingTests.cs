/*
 * Compiles small C# libraries and apps into temporary directories, runs the linker through its
 * command line with different options, and reads the written assemblies back with Mono.Cecil to
 * check which types, members, attributes, resources and files remain. Build gives the Lib and App
 * pair most tests use, where App only calls Used.Hello; LinkRules gives the Rules library whose
 * Lib.Api.Run touches one case of each marking rule. LinkTo adds the runtime and output
 * directories after the caller's arguments. The last test instead calls LinkerOptions.InitAndSetup
 * in process and reads its static results.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Mono.Cecil;
using Xunit;
using static AlreTro.Tests.TestBuilder;

namespace AlreTro.Tests
{
    public class LinkingTests
    {
        /// <summary>
        /// Only Used.Hello is reached from App, and Helper only through Hello; Unused, NotUsed and
        /// Hidden never are. PublicApi has one method per access level, N.D has debugger attributes
        /// naming Name, Count() and the proxy P, N.Api has one member of each kind an api.xml can
        /// list, and the security attributes on Used and Hello are what --strip-security must
        /// remove.
        /// </summary>
        const string LibSource = @"
[System.Security.SecurityCritical, System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
public class Used { [System.Security.SuppressUnmanagedCodeSecurity] public static string Hello() { return ""hello "" + Helper(); } static string Helper() { return ""lib""; } public void Unused() {} }
public class NotUsed { public void M() {} }
public class PublicApi { public void Pub() {} protected void Fam() {} internal void Intern() {} private void Priv() {} }
internal class Hidden {}
namespace N
{
    [System.Diagnostics.DebuggerDisplay(""{Name} has {Count()}""), System.Diagnostics.DebuggerTypeProxy(typeof(P))] public class D { public string Name => """"; public int Count() => 0; public void Other() {} }
    public class P { public P(D d) {} public int Items => 0; }
    public class Api { public class Inner {} public Api(string s) {} public void M(int i) {} public void M(string s) {} public int F; public int Prop { get; set; } public event System.Action E; }
}";

        /// <summary>
        /// App calls only Lib.Api.Run and UnityEngine.Native.Touch. Run constructs Derived, the
        /// struct Point, a List&lt;Item&gt;, an Item array and ComImpl of a ComImport interface,
        /// and carries a constructed attribute type, the unconstructed UnusedAttribute and two
        /// attribute types that are never constructed. Kept and KeptMember carry Preserve, and
        /// Native has two fields that are never read.
        /// </summary>
        const string RulesSource = @"
using System;
using System.Runtime.InteropServices;
[assembly: UnityEngine.UnityEngineModuleAssembly]
[assembly: Lib.Unused]
namespace UnityEngine.Scripting { public class PreserveAttribute : Attribute {} }
namespace Unity.IL2CPP.CompilerServices { public class Il2CppSetOptionAttribute : Attribute {} }
namespace UnityEngine { public class UnityEngineModuleAssembly : Attribute {} public class Native { IntPtr m_Ptr; int m_Other; public static void Touch() {} } }
namespace Lib
{
    public class UnusedAttribute : Attribute {}
    public class UsedAttribute : Attribute { public UsedAttribute(Type t) {} }
    public class MonoPInvokeCallbackAttribute : Attribute {}
    public class TypeArg {}
    [UnityEngine.Scripting.Preserve] public class Kept {}
    public class Members { [UnityEngine.Scripting.Preserve] public void KeptMember() {} public void Dropped() {} }
    public class Base { public virtual void V() {} }
    public class Derived : Base { public override void V() {} public void NotCalled() {} }
    public struct Point { public int X, Y; }
    public class Item {}
    [ComImport, Guid(""00000000-0000-0000-0000-000000000001"")] public interface IComThing { void A(); void B(); }
    public class ComImpl : IComThing { void IComThing.A() {} void IComThing.B() {} }
    public class Api
    {
        [ContextStatic] static int s_Counter;
        [Used(typeof(TypeArg)), Unused, MonoPInvokeCallback, Unity.IL2CPP.CompilerServices.Il2CppSetOption]
        public static object Run(int i) { Point p = default; s_Counter = (sbyte)i; new UsedAttribute(null); new ComImpl(); return new object[] { p, new System.Collections.Generic.List<Item>(), new Derived(), new Item[1, 1] }; }
    }
}";

        static string Build(out string lib, out string app)
        {
            var dir = TempDirectory();
            lib = Compile(dir, "Lib", LibSource);
            app = Compile(dir, "App", "class App { static void Main() { System.Console.WriteLine(Used.Hello()); } }", lib);
            return dir;
        }

        static (int ExitCode, string Output) LinkTo(string output, params string[] args)
        {
            return Link(args.Concat(new[] { "-d", RuntimeDirectory, "-o", output }).ToArray());
        }

        /// <summary>
        /// Methods and fields are merged and sorted ordinally, so '.' and '&lt;' come before
        /// capitals and capitals before lowercase: .ctor and backing fields lead, add_, get_ and
        /// set_ names come last.
        /// </summary>
        static string[] Names(TypeDefinition type) => type.Methods.Select(m => m.Name).Concat(type.Fields.Select(f => f.Name)).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        static string[] Attributes(ICustomAttributeProvider provider) => provider.CustomAttributes.Select(a => a.AttributeType.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        [Fact]
        public void LinksAppAndRemovesWhatLibDoesNotNeed()
        {
            var dir = Build(out _, out var app);
            var output = Path.Combine(dir, "out");
            var result = LinkTo(output, "-a", app);

            Assert.True(result.ExitCode == 0, result.Output);
            var linkedLib = Read(Path.Combine(output, "Lib.dll")).MainModule;
            // Only Used survives in Lib, with no constructor because App never creates one.
            Assert.Equal(new[] { "<Module>", "Used" }, linkedLib.Types.Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Hello", "Helper" }, Names(linkedLib.GetType("Used")));
            // The linked App.dll is run from the output folder, which needs the runtimeconfig that
            // sits next to the input App.
            File.Copy(Path.ChangeExtension(app, ".runtimeconfig.json"), Path.Combine(output, "App.runtimeconfig.json"));
            Assert.Equal("hello lib", Run(Path.Combine(output, "App.dll")).Trim());
        }

        [Fact]
        public void PublicRootsKeepPublicAndFamilyMembers()
        {
            var dir = Build(out var lib, out _);
            var output = Path.Combine(dir, "out");
            // Rooting Lib with -r keeps public and protected members: PublicApi keeps Pub and Fam
            // but not Intern or Priv, Used keeps Unused, and the internal Hidden goes.
            Assert.Equal(0, LinkTo(output, "-r", lib).ExitCode);
            var linked = Read(Path.Combine(output, "Lib.dll")).MainModule;
            Assert.Equal(new[] { ".ctor", "Fam", "Pub" }, Names(linked.GetType("PublicApi")));
            Assert.Equal(new[] { ".ctor", "Hello", "Helper", "Unused" }, Names(linked.GetType("Used")));
            Assert.Null(linked.GetType("Hidden"));
        }

        [Fact]
        public void IncludeDirectoryRootsEveryAssembly()
        {
            var dir = Build(out _, out _);
            var output = Path.Combine(dir, "out");
            // Every assembly in the directory is a root, so NotUsed keeps all its members and App
            // is written though no -a names it.
            Assert.Equal(0, LinkTo(output, "--include-directory=" + dir).ExitCode);
            Assert.Equal(new[] { ".ctor", "M" }, Names(Type(Path.Combine(output, "Lib.dll"), "NotUsed")));
            Assert.True(File.Exists(Path.Combine(output, "App.dll")));
        }

        [Fact]
        public void LinkXmlKeepsWhatItNames()
        {
            var dir = Build(out _, out var app);
            var output = Path.Combine(dir, "out");
            var descriptors = Directory.CreateDirectory(Path.Combine(dir, "descriptors")).FullName;
            // link.xml keeps NotUsed whole; its Hidden entry belongs to the com feature, which
            // --disable-preserve-feature=com turns off.
            File.WriteAllText(Path.Combine(dir, "link.xml"), "<linker><assembly fullname=\"Lib\"><type fullname=\"NotUsed\"/><type fullname=\"Hidden\" feature=\"com\"/></assembly></linker>");
            // Found through -f, this file keeps PublicApi with preserve="nothing" plus the one
            // listed method, so only Intern remains, without a constructor.
            File.WriteAllText(Path.Combine(descriptors, "more.xml"), "<linker><assembly fullname=\"Lib\"><type fullname=\"PublicApi\" preserve=\"nothing\"><method name=\"Intern\"/></type></assembly></linker>");

            Assert.Equal(0, LinkTo(output, "-a", app, "-x", Path.Combine(dir, "link.xml"), "-f", descriptors, "--disable-preserve-feature=com").ExitCode);
            var linked = Read(Path.Combine(output, "Lib.dll")).MainModule;
            Assert.Equal(new[] { ".ctor", "M" }, Names(linked.GetType("NotUsed")));
            Assert.Equal(new[] { "Intern" }, Names(linked.GetType("PublicApi")));
            Assert.Null(linked.GetType("Hidden"));
        }

        [Theory]
        [InlineData("skip")]
        [InlineData("copy")]
        [InlineData("link")]
        public void UserActionDecidesWhatIsWritten(string action)
        {
            var dir = Build(out var lib, out var app);
            var output = Path.Combine(dir, "out");
            Assert.Equal(0, LinkTo(output, "-a", app, "-u", action).ExitCode);
            var written = Path.Combine(output, "Lib.dll");
            // skip writes no Lib, copy writes it byte for byte, and link writes a file that
            // differs from the input.
            Assert.Equal(action != "skip", File.Exists(written));
            if (action != "skip")
                Assert.Equal(action == "copy", File.ReadAllBytes(written).SequenceEqual(File.ReadAllBytes(lib)));
        }
    

        [Fact]
        public void KeepOptions()
        {
            var dir = Build(out var lib, out var app);
            var output = Path.Combine(dir, "out");
            var api = Path.Combine(dir, "api.xml");
            // api.xml lists D with no members, a class that does not exist, and for Api one
            // overload of M, the string constructor, a field, a property, an event and the nested
            // Inner.
            File.WriteAllText(api, "<assemblies><assembly name='Lib'><namespaces><namespace name='N'><classes><class name='D'/><class name='Missing'/><class name='Api'><methods><method name='M(System.Int32)'/></methods><fields><field name='F'/></fields>"
                + "<constructors><constructor name='.ctor(System.String)'/></constructors><properties><property name='Prop'/></properties><events><event name='E'/></events><classes><class name='Inner'/></classes></class></classes></namespace></namespaces></assembly></assemblies>");
            File.Delete(Path.ChangeExtension(lib, ".pdb"));
            var assembly = Read(lib);
            // Lib is rewritten with an embedded Lib.xml whose linker rules keep NotUsed.
            assembly.MainModule.Resources.Add(new EmbeddedResource("Lib.xml", ManifestResourceAttributes.Public, System.Text.Encoding.UTF8.GetBytes("<linker><assembly fullname='Lib'><type fullname='NotUsed'/></assembly></linker>")));
            assembly.Write(lib);
            ModuleDefinition linked = null;
            // Reads linked at each call, so every reassignment below is what Kept inspects.
            string[] Kept(string type) => Names(linked.GetType("N." + type));

            var result = LinkTo(output, "-a", app, "-i", api, "--keep-debug-members");
            // The missing class is only reported; the exit code of this run is not checked.
            Assert.Contains("no class matches Missing", result.Output);
            linked = Read(Path.Combine(output, "Lib.dll")).MainModule;
            // Api keeps just the listed members: M(int) but not M(string), the property with its
            // backing field, the event with add, remove and its field.
            Assert.Equal(new[] { ".ctor", "<Prop>k__BackingField", "E", "F", "M", "add_E", "get_Prop", "remove_E", "set_Prop" }, Kept("Api"));
            Assert.NotNull(linked.GetType("N.Api/Inner"));
            // With --keep-debug-members, D keeps Count and Name's getter from its DebuggerDisplay
            // text, and its proxy P keeps its constructor and Items getter.
            Assert.Equal(new[] { "Count", "get_Name", ".ctor", "get_Items" }, Kept("D").Concat(Kept("P")));
            Assert.NotNull(linked.GetType("NotUsed"));
            // By default the embedded rules were applied, keeping NotUsed, and the resource itself
            // was stripped.
            Assert.Empty(linked.Resources);

            foreach (var option in new[] { "--disable-embedded-link-xml", "--disable-strip-resources" })
            {
                Assert.Equal(0, LinkTo(output, "-a", app, "-i", api, option).ExitCode);
                linked = Read(Path.Combine(output, "Lib.dll")).MainModule;
                // D and P still exist, since Names would throw on a null type, but without
                // --keep-debug-members they keep no member.
                Assert.Empty(Kept("D").Concat(Kept("P")));
                // Only --disable-strip-resources still applies the embedded rules; with either
                // option the resource stays.
                Assert.Equal(option == "--disable-strip-resources", linked.GetType("NotUsed") != null);
                Assert.Single(linked.Resources);
            }
        }

        [Fact]
        public void OutputHoldsOptions()
        {
            var dir = Build(out _, out var app);
            foreach (var name in new[] { "I18N", "I18N.West", "I18N.Rare" })
                Compile(dir, name, "class C {}");
            var output = Path.Combine(dir, "out");
            // --strip-security removes security data, -p copy,App copies App unchanged, -l west
            // leaves I18N.Rare unwritten, and --enable-report writes preservation-report.txt.
            Assert.Equal(0, LinkTo(output, "-a", app, "--strip-security", "--enable-report", "-p", "copy,App", "-l", "west").ExitCode);
            var used = Type(Path.Combine(output, "Lib.dll"), "Used");
            Assert.False(used.HasSecurity || used.HasSecurityDeclarations);
            // SecurityCritical on Used and SuppressUnmanagedCodeSecurity on Hello are gone too, so
            // neither the type nor its methods keep any attribute.
            Assert.Empty(Attributes(used).Concat(used.Methods.SelectMany(Attributes)));
            Assert.Equal(File.ReadAllBytes(app), File.ReadAllBytes(Path.Combine(output, "App.dll")));
            // Sorting by length puts I18N.dll (8 characters) before I18N.West.dll (13).
            Assert.Equal(new[] { "I18N.dll", "I18N.West.dll" }, Directory.GetFiles(output, "I18N*").Select(Path.GetFileName).OrderBy(n => n.Length));
            Assert.Contains("  System.String Used::Hello()", File.ReadAllLines(Path.Combine(output, "preservation-report.txt")).SkipWhile(l => l != "Lib"));

            Assert.Equal(0, LinkTo(output, "-a", app).ExitCode);
            // Relinking into the same folder without --strip-security overwrites Lib, so Used has
            // security again.
            Assert.True(Type(Path.Combine(output, "Lib.dll"), "Used").HasSecurity);
            foreach (var mistake in new[] { "-p,copy", "-p,bogus,Lib", "-l,bogus" })
            {
                // A count of 2 splits only at the first comma, so "-p,bogus,Lib" gives -p and
                // bogus,Lib; a missing assembly name, an unknown action and an unknown -l value
                // must each exit with 1 and name the option.
                var result = LinkTo(output, mistake.Split(',', 2).Prepend(app).Prepend("-a").ToArray());
                Assert.Equal(1, result.ExitCode);
                Assert.Contains(mistake.Substring(0, 2), result.Output);
            }
        }

        [Fact]
        public async Task RunOptions()
        {
            var dir = Build(out _, out var app);
            var output = Path.Combine(dir, "out");
            var steps = Compile(dir, "Steps", "public class S : Mono.Linker.Steps.IStep { public void Process(Mono.Linker.LinkContext c) { System.Console.WriteLine(\"[\" + c.GetParameter(\"k\") + c.GetParameter(\"x\") + \"] \" + c.Annotations.IsMarked(c.Resolve(new Mono.Cecil.AssemblyNameReference(\"Lib\", null)).MainModule.GetType(\"Used\"))); } }");
            // MarkStep:S,path inserts S from the Steps assembly after the mark step, and -m k,v
            // sets parameter k to v.
            var result = LinkTo(output, "-a", app, "-s", "MarkStep:S," + steps, "-m", "k,v", "--enable-profiling");
            // [v] shows k is v and the unset x adds nothing; True shows Used was already marked
            // when S ran.
            Assert.Contains("[v] True", result.Output);
            var profile = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "profile.json"))).RootElement.EnumerateArray().Select(e => e.GetProperty("step").GetString()).ToList();
            // S must come right after UnityMarkStep in profile.json's list of step entries.
            Assert.Equal("S", profile[profile.IndexOf("UnityMarkStep") + 1]);
            foreach (var missing in new[] { "Nope", "Bogus:S" })
            {
                // An unknown step type and an unknown step to insert after both fail with 1,
                // naming the text before any colon, Nope or Bogus.
                result = LinkTo(output, "-a", app, "-s", missing + "," + steps);
                Assert.Equal(1, result.ExitCode);
                Assert.Contains(missing.Split(':')[0], result.Output);
            }

            var resume = Path.Combine(output, "DeleteToResume.txt");
            // With --enable-pause the linker writes DeleteToResume.txt into the output and waits;
            // the test polls for it every 50 ms.
            var run = Task.Run(() => LinkTo(output, "-a", app, "--enable-pause"));
            while (!File.Exists(resume))
                await Task.Delay(50);
            // After 500 ms more the link must still be running; deleting the file lets it finish
            // with exit code 0.
            await Task.Delay(500);
            Assert.False(run.IsCompleted);
            File.Delete(resume);
            Assert.Equal(0, (await run).ExitCode);
        }

        static ModuleDefinition LinkRules(params string[] options)
        {
            var dir = TempDirectory();
            // Rules is compiled first because App is compiled against its path.
            var app = Compile(dir, "App", "class App { static void Main() { Lib.Api.Run(1); UnityEngine.Native.Touch(); } }", Compile(dir, "Rules", RulesSource));
            var output = Path.Combine(dir, "out");
            var result = LinkTo(output, options.Prepend(app).Prepend("-a").ToArray());
            Assert.True(result.ExitCode == 0, result.Output);
            return Read(Path.Combine(output, "Rules.dll")).MainModule;
        }

        [Fact]
        public void MarkerKeepsWhatKeptCodeNeedsAndUnityRulesApply()
        {
            var linked = LinkRules();
            // Derived keeps its constructor and the override V though nothing calls V, while
            // NotCalled goes.
            Assert.Equal(new[] { ".ctor", "V" }, Names(linked.GetType("Lib.Derived")));
            // Point keeps both fields although Run only makes a default value.
            Assert.Equal(new[] { "X", "Y" }, Names(linked.GetType("Lib.Point")));
            // Item is reached through List<Item> and the array, TypeArg through typeof in Run's
            // UsedAttribute.
            Assert.NotNull(linked.GetType("Lib.Item"));
            Assert.NotNull(linked.GetType("Lib.TypeArg"));
            // The ComImport interface keeps both methods though neither is called.
            Assert.Equal(new[] { "A", "B" }, Names(linked.GetType("Lib.IComThing")));
            // Kept survives through Preserve, but by default the Preserve attribute itself is
            // removed.
            Assert.Empty(Attributes(linked.GetType("Lib.Kept")));
            Assert.Equal(new[] { "KeptMember" }, Names(linked.GetType("Lib.Members")));
            // Native keeps Touch and m_Ptr but drops m_Other and its constructor, though neither
            // field is read.
            Assert.Equal(new[] { "Touch", "m_Ptr" }, Names(linked.GetType("UnityEngine.Native")));
            Assert.Contains("UnityEngineModuleAssembly", Attributes(linked.Assembly));
        }

        [Fact]
        public void UsedAttributesOnlyKeepsAttributesWhoseTypeIsUsed()
        {
            var linked = LinkRules("--used-attrs-only", "--keep-link-time-attributes");
            var run = linked.GetType("Lib.Api").Methods.Single(m => m.Name == "Run");
            // UsedAttribute is constructed in Run and stays; MonoPInvokeCallback and
            // Il2CppSetOption stay though never constructed, and Unused goes.
            Assert.Equal(new[] { "Il2CppSetOptionAttribute", "MonoPInvokeCallbackAttribute", "UsedAttribute" }, Attributes(run));
            // The ContextStatic attribute on s_Counter, Api's only field, is dropped.
            Assert.Empty(Attributes(linked.GetType("Lib.Api").Fields.Single()));
            // Preserve stays because of --keep-link-time-attributes, unlike the default run above.
            Assert.Equal(new[] { "PreserveAttribute" }, Attributes(linked.GetType("Lib.Kept")));
            Assert.DoesNotContain("UnusedAttribute", Attributes(linked.Assembly));
            Assert.Contains("UnityEngineModuleAssembly", Attributes(linked.Assembly));
        }

        [Theory]
        [InlineData("UltraConservative")]
        [InlineData("LessConservative")]
        public void UnityRootAssemblyKeepsMonoBehaviours(string strategy)
        {
            var dir = TempDirectory();
            var engine = Compile(dir, "Engine", "namespace UnityEngine { public class Object {} public class MonoBehaviour : Object {} public class ScriptableObject : Object {} }");
            // Player reaches Settings and Stats through fields; Helper is referenced by nothing.
            var game = Compile(dir, "Game", @"
[System.Serializable] public class Settings { public int Level; }
public struct Stats { public int Hp; }
public class Player : UnityEngine.MonoBehaviour { public Settings settings; public Stats[] stats; void Update() { System.Console.WriteLine(); } void Empty() {} }
public class Helper {}", engine);
            var output = Path.Combine(dir, "out");
            // Game is given only as a Unity root assembly, with no -a entry.
            Assert.Equal(0, LinkTo(output, "--include-unity-root-assembly=" + game, "--unity-root-strategy=" + strategy).ExitCode);
            var linked = Read(Path.Combine(output, "Game.dll")).MainModule;
            // UltraConservative keeps Helper and Player's empty method; LessConservative drops
            // both. Either way Player keeps Update and its fields, and Settings and Stats keep the
            // fields reached through them, with Settings' constructor left unchecked.
            var all = strategy == "UltraConservative";
            Assert.Equal(all, linked.GetType("Helper") != null);
            Assert.Equal(all ? new[] { ".ctor", "Empty", "Update", "settings", "stats" } : new[] { ".ctor", "Update", "settings", "stats" }, Names(linked.GetType("Player")));
            Assert.Equal(new[] { "Level" }, Names(linked.GetType("Settings")).Except(new[] { ".ctor" }));
            Assert.Equal(new[] { "Hp" }, Names(linked.GetType("Stats")));
        }

        [Fact]
        public void OutputOptions()
        {
            var dir = Build(out _, out var app);
            var mvid = Read(app).MainModule.Mvid;
            var output = Path.Combine(dir, "out");
            // --disable-regen-guid keeps the input Mvid, --link-symbols writes App.pdb, and
            // --dump-dependencies writes a gzip XML naming Used.Hello.
            Assert.Equal(0, LinkTo(output, "-a", app, "--dump-dependencies", "--link-symbols", "--disable-regen-guid").ExitCode);
            Assert.Equal(mvid, Read(Path.Combine(output, "App.dll")).MainModule.Mvid);
            Assert.True(File.Exists(Path.Combine(output, "App.pdb")));
            using (var dump = new StreamReader(new GZipStream(File.OpenRead(Path.Combine(output, "linker-dependencies.xml.gz")), CompressionMode.Decompress)))
                Assert.Contains("System.String Used::Hello()", dump.ReadToEnd());

            // Without --disable-regen-guid the Mvid changes, and --no-sweep leaves the unreached
            // NotUsed in Lib.
            Assert.Equal(0, LinkTo(output, "-a", app, "--no-sweep").ExitCode);
            Assert.NotEqual(mvid, Read(Path.Combine(output, "App.dll")).MainModule.Mvid);
            Assert.NotNull(Type(Path.Combine(output, "Lib.dll"), "NotUsed"));

            // Unused is referenced only from L.NotCalled, which App2 never calls, so by default
            // Unused.dll is not written.
            var unused = Compile(dir, "Unused", "public class Nothing {}");
            var lib2 = Compile(dir, "Lib2", "public class L { public static void Used() {} public static object NotCalled() { return new Nothing(); } }", unused);
            var withUnused = Compile(dir, "App2", "class App { static void Main() { L.Used(); } }", lib2);
            Assert.Equal(0, LinkTo(output, "-a", withUnused).ExitCode);
            Assert.False(File.Exists(Path.Combine(output, "Unused.dll")));
            Assert.Equal(0, LinkTo(output, "-a", withUnused, "--do-not-delete-assemblies").ExitCode);
            Assert.True(File.Exists(Path.Combine(output, "Unused.dll")));
        }

        [Fact]
        public void LoggingOptions()
        {
            var dir = Build(out _, out var app);
            var output = Path.Combine(dir, "out");
            // The Replace lets the step line match whether it names MarkStep or UnityMarkStep.
            Assert.Contains("Step: MarkStep", LinkTo(output, "-a", app).Output.Replace("UnityMarkStep", "MarkStep"));
            // --silent leaves no output; --reduced-tracing keeps Output: lines but drops Step:
            // lines.
            Assert.Equal("", LinkTo(output, "-a", app, "--silent").Output);
            var reduced = LinkTo(output, "-a", app, "--reduced-tracing").Output;
            Assert.Contains("Output:", reduced);
            Assert.DoesNotContain("Step:", reduced);

            var snapshots = Path.Combine(dir, "snapshots");
            // --enable-snapshot writes one folder under --snapshot-out with Messages.log, the
            // inputs under Inputs and the written assemblies under Output.
            Assert.Equal(0, LinkTo(output, "-a", app, "--enable-snapshot", "--snapshot-out=" + snapshots).ExitCode);
            var snapshot = Directory.GetDirectories(snapshots).Single();
            Assert.Contains("Output:", File.ReadAllText(Path.Combine(snapshot, "Messages.log")));
            Assert.True(File.Exists(Path.Combine(snapshot, "Inputs", "App.dll")));
            Assert.True(File.Exists(Path.Combine(snapshot, "Output", "Lib.dll")));
        }

        [Fact]
        public void ProfileOptionsAddProfileFolders()
        {
            // The descriptor folder for unityaot is created under the base directory so
            // --include-profile-descriptors has one to find.
            var descriptors = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "descriptors", "unityaot")).FullName;
            Assert.True(LinkerOptions.InitAndSetup(new[] { "--dotnetprofile=unityaot", "--include-profile-search-dirs", "--include-profile-descriptors" }));
            // The profile's search directory is profiles/unityaot under the base directory, and it
            // is the only one set.
            Assert.Equal(new[] { Path.Combine(AppContext.BaseDirectory, "profiles", "unityaot") }, LinkerOptions.SearchDirectory.Select(d => d.ToString()));
            Assert.Equal(new[] { descriptors }, LinkerOptions.DescriptorDirectory.Select(d => d.ToString()));
        }
    }
}
