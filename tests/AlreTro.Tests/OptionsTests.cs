/*
 * Tests the command-line front end. Help, unknown-argument, legacy-option and invalid-combination
 * checks go through TestBuilder.Link and inspect the exit code and printed text. The preset tests
 * call LinkerOptions.InitAndSetup directly and then read the static LinkerOptions properties it
 * filled in. Because that state is static, each assertion reads values right after the call that
 * set them, and TestBuilder's assembly attribute turns off parallel test runs.
 */
using System.Linq;
using Mono.Linker;
using Unity.IL2CPP.Common.Profiles;
using Xunit;

namespace AlreTro.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Both an empty argument list and --help must print help. That help must leave out
        /// --enable-feature and --disable-opt, which the modification tests still pass to the
        /// linker.
        /// </summary>
        [Theory]
        [InlineData]
        [InlineData("--help")]
        public void HelpListsVisibleOptions(params string[] args)
        {
            var (exitCode, output) = TestBuilder.Link(args);
            Assert.Equal(0, exitCode);
            Assert.Contains("--search-directory, -d", output);
            Assert.Contains("Disables generation of a new unique guid for each linked module", output);
            Assert.DoesNotContain("--enable-feature", output);
            Assert.DoesNotContain("--disable-opt", output);
        }

        [Fact]
        public void UnknownArgumentsAreListed()
        {
            // The stray value "x" must be listed along with the unknown option.
            var (exitCode, output) = TestBuilder.Link("--bogus", "x");
            Assert.NotEqual(0, exitCode);
            Assert.Contains("Unknown arguments :", output);
            Assert.Contains("--bogus", output);
            Assert.Contains("x", output);
        }

        /// <summary>
        /// Each old single-letter option given a bool value is rejected, and the message names its
        /// long replacement.
        /// </summary>
        [Theory]
        [InlineData("-g", "--disable-regen-guid")]
        [InlineData("-b", "--link-symbols")]
        [InlineData("-t", "--disable-keep-facades")]
        public void LegacyOptionsAreBlocked(string option, string replacement)
        {
            var (exitCode, output) = TestBuilder.Link(option, "true");
            Assert.NotEqual(0, exitCode);
            Assert.Contains("The " + option + " <bool> argument has changed.  Please use " + replacement, output);
        }

        /// <summary>
        /// Each row is an expected message fragment followed by the arguments. The second row
        /// supplies a profile but no runtime, so the runtime message is expected.
        /// </summary>
        [Theory]
        [InlineData("The --dotnetprofile is required when --use-editor-options is used", "--use-editor-options")]
        [InlineData("The --dotnetruntime is required when --use-editor-options is used", "--use-editor-options", "--dotnetprofile=unityaot")]
        [InlineData("cannot be used together", "--use-tiny-options", "--use-editor-options", "--dotnetprofile=unitytiny", "--dotnetruntime=il2cpp")]
        [InlineData("only supported value for --i18n is `none`", "--use-tiny-options", "--i18n=west")]
        [InlineData("legacy mono profile `net20`", "--rule-set=experimental", "--dotnetprofile=net20")]
        [InlineData("The --include-profile-descriptors can only be used when the --dotnetprofile option is used", "--include-profile-descriptors")]
        [InlineData("Invalid value `bogus` for option --rule-set", "--rule-set=bogus")]
        public void InvalidCombinationsAreRejected(string message, params string[] args)
        {
            var (exitCode, output) = TestBuilder.Link(args);
            Assert.NotEqual(0, exitCode);
            Assert.Contains(message, output);
        }

        [Fact]
        public void EditorOptionsPreset()
        {
            // "-d" is given twice, once with a comma list, and must yield the three directories a,
            // b, c in order.
            Assert.True(LinkerOptions.InitAndSetup(new[] { "--use-editor-options", "--dotnetprofile=unityaot", "--dotnetruntime=il2cpp", "--rule-set=experimental", "--platform=Android", "-d", "a,b", "-d", "c" }));
            Assert.Equal(AssemblyAction.Link, LinkerOptions.CoreAction);
            Assert.Equal("none", LinkerOptions.I18n);
            Assert.True(LinkerOptions.LinkSymbols && LinkerOptions.StripSecurity && LinkerOptions.DisableKeepFacades && LinkerOptions.UsedAttrsOnly);
            Assert.Equal(UnityRootResolutionStrategy.LessConservative, LinkerOptions.UnityRootStrategy);
            Assert.Equal(CodeOptimizations.BeforeFieldInitMarking, LinkerOptions.DisableOptimization);
            Assert.Contains(Feature.InlineGetters, LinkerOptions.EnableFeatureForCore);
            Assert.Equal(new[] { "remoting", "sre", "com" }, LinkerOptions.DisablePreserveFeature);
            Assert.Equal(new[] { "a", "b", "c" }, LinkerOptions.SearchDirectory.Select(d => d.ToString()));
        }

        [Fact]
        public void TinyAndPredictablePresets()
        {
            Assert.True(LinkerOptions.InitAndSetup(new[] { "--use-tiny-options", "--rule-set=experimental" }));
            Assert.Same(Profile.UnityTiny, LinkerOptions.Dotnetprofile);
            Assert.Equal(DotnetRuntime.Il2Cpp, LinkerOptions.Dotnetruntime);
            Assert.Equal(new[] { Feature.All }, LinkerOptions.EnableFeature);
            Assert.True(LinkerOptions.EnablePredictableOutput && LinkerOptions.DoNotDeleteAssemblies && LinkerOptions.UsedAttrsOnly);

            // A second call with --enable-predictable-output must turn on DoNotDeleteAssemblies
            // and LinkSymbols. DisableKeepFacades must read false even though
            // --disable-keep-facades is passed.
            Assert.True(LinkerOptions.InitAndSetup(new[] { "--enable-predictable-output", "--disable-keep-facades" }));
            Assert.True(LinkerOptions.DoNotDeleteAssemblies && LinkerOptions.LinkSymbols);
            Assert.False(LinkerOptions.DisableKeepFacades);
        }

        [Fact]
        public void VersionIsPrinted()
        {
            // -v must exit with 0 and print the tool name and version first.
            var (exitCode, output) = TestBuilder.Link("-v");
            Assert.Equal(0, exitCode);
            Assert.StartsWith("AlreTro 1.0.0", output);
        }
    }
}
