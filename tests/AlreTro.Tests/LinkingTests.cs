using System.IO;
using System.Linq;
using Xunit;
using static AlreTro.Tests.TestBuilder;

namespace AlreTro.Tests
{
    public class LinkingTests
    {
        const string LibSource = @"
public class Used { public static string Hello() { return ""hello "" + Helper(); } static string Helper() { return ""lib""; } public void Unused() {} }
public class NotUsed { public void M() {} }
public class PublicApi { public void Pub() {} protected void Fam() {} internal void Intern() {} private void Priv() {} }
internal class Hidden {}";

        [Fact]
        public void LinksAppAndRemovesWhatLibDoesNotNeed()
        {
            var dir = TempDirectory();
            var lib = Compile(dir, "Lib", LibSource);
            var app = Compile(dir, "App", "class App { static void Main() { System.Console.WriteLine(Used.Hello()); } }", lib);
            var output = Path.Combine(dir, "out");

            var result = Link("-a", app, "-d", RuntimeDirectory, "-o", output);

            Assert.True(result.ExitCode == 0, result.Output);
            var linkedLib = Read(Path.Combine(output, "Lib.dll")).MainModule;
            Assert.Equal(new[] { "<Module>", "Used" }, linkedLib.Types.Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Hello", "Helper" }, linkedLib.GetType("Used").Methods.Select(m => m.Name).OrderBy(n => n));
            File.Copy(Path.ChangeExtension(app, ".runtimeconfig.json"), Path.Combine(output, "App.runtimeconfig.json"));
            Assert.Equal("hello lib", Run(Path.Combine(output, "App.dll")).Trim());
        }
    }
}
