/*
 * Holds the linker's command-line settings as shared static fields that OptionsParser fills from
 * the arguments. InitAndSetup resets every field, shows help or rejects unknown arguments, then
 * runs the remaining steps in a fixed order: it rejects retired switches, validates the values the
 * user gave, and then applies the editor, tiny, profile and predictable-output presets. Each later
 * step may overwrite what an earlier one set. Other code must read these fields only after
 * InitAndSetup returns true. Calling it again discards the previous run's values.
 */
using Mono.Linker;
using NiceIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.IL2CPP.Common.Profiles;
using Unity.IL2CPP.Common;
using Unity.Options;

namespace AlreTro
{
    /// <summary>
    /// Fields below are written by OptionsParser.Prepare inside InitAndSetup and then adjusted by
    /// the preset methods, so their final values can differ from what was typed on the command
    /// line.
    /// </summary>
    [ProgramOptions]
    public static class LinkerOptions
    {
        [HelpDetails("Add a directory where the linker will look for assemblies")]
        [OptionAlias("d")]
        public static List<NPath> SearchDirectory;

        [HelpDetails("Add a directory where the linker will look for descriptor files")]
        [OptionAlias("f")]
        public static List<NPath> DescriptorDirectory;

        [HelpDetails("Specify the output directory, default to `output'")]
        [OptionAlias("o")]
        public static NPath Out;

        /// <summary>
        /// SetToDefaults starts this at Skip; both the editor and the tiny presets overwrite it
        /// with Link, replacing any value the user passed.
        /// </summary>
        [HelpDetails("Action on the core assemblies, skip, copy or link, default to skip")]
        [OptionAlias("c")]
        public static AssemblyAction CoreAction;

        [HelpDetails("Action on the user assemblies, skip, copy or link, default to link")]
        [OptionAlias("u")]
        public static AssemblyAction UserAction;

        [HelpDetails("Action per assembly")]
        [OptionAlias("p")]
        public static string[] AdditionalAction;

        [HelpDetails("Add a new step to the pipeline.")]
        [OptionAlias("s")]
        public static string[] CustomStep;

        /// <summary>
        /// Starts null; SetupOtherArgumentsBasedOnProfile replaces null with an empty list whenever
        /// a profile is set, so in that case readers get a list rather than null.
        /// </summary>
        [HelpDetails("Link from an XML descriptor")]
        [OptionAlias("x")]
        public static List<NPath> IncludeLinkXml;

        [HelpDetails("Link from a list of assemblies")]
        [OptionAlias("a")]
        public static NPath[] IncludeAssembly;

        [HelpDetails("Link public and family members from a list of assemblies")]
        [OptionAlias("r")]
        public static NPath[] IncludePublicAssembly;

        [HelpDetails("Assemblies in the directory will be processed for roots")]
        public static NPath[] IncludeDirectory;

        [HelpDetails("Link from an mono-api-info descriptor")]
        [OptionAlias("i")]
        public static string[] IncludeXApi;

        /// <summary>
        /// With UseTinyOptions only an empty value or `none` passes validation and the tiny preset
        /// then forces `none`; the editor preset writes `none` only when the user left it empty.
        /// </summary>
        [HelpDetails("List of i18n assemblies to copy to the output directory.  Separated with a comma: none,all,cjk,mideast,other,rare,west.  Default is all")]
        [OptionAlias("l")]
        public static string I18n;

        /// <summary>
        /// Defaults to Conservative; ValidateArguments checks it against the profile, and both the
        /// editor and tiny presets branch on it.
        /// </summary>
        [HelpDetails("How conservative or aggressive to be")]
        public static RuleSet RuleSet;

        [HideFromHelp]
        [OptionAlias("m")]
        public static string[] Parameter;

        [HelpDetails("Enables generation of debug symbols for each linked module")]
        public static bool LinkSymbols;

        [HelpDetails("Enables preservation of members used via debugging attributes such as DebuggerDisplayAttribute")]
        public static bool KeepDebugMembers;

        [HelpDetails("Disables generation of a new unique guid for each linked module")]
        public static bool DisableRegenGuid;

        [HelpDetails("Disables keeping facade assemblies")]
        public static bool DisableKeepFacades;

        [HelpDetails("Disable processing of link xml files embedded in the assemblies being processed")]
        public static bool DisableEmbeddedLinkXml;

        [HelpDetails("Print the version number")]
        [OptionAlias("v")]
        public static bool Version;

        /// <summary>
        /// Any non-empty value here, or in B or T below, makes BlockLegacyOptionsIfUsed throw an
        /// ArgumentException naming the option to use instead.
        /// </summary>
        [HideFromHelp]
        public static string G;

        [HideFromHelp]
        public static string B;

        [HideFromHelp]
        public static string T;

        [HelpDetails("Enables generation of a preservation report.")]
        public static bool EnableReport;

        [HelpDetails("Enables the reduced tracing feature.  This will result in less verbose tracing output")]
        public static bool ReducedTracing;

        [HelpDetails("Specify the dependencies file path, if unset the default path is used: <output directory>/linker-dependencies.xml.gz")]
        public static string DependenciesFile;

        [HideFromHelp]
        public static bool DumpDependencies;

        [HelpDetails("A copy of the inputs to and outputs of the linker will be copied into a unique directory under --snapshot-out")]
        public static bool EnableSnapshot;

        [HelpDetails("The directory where snapshots should be placed.  Defaults to %TEMP%\\AlreTro//Snapshots")]
        public static string SnapshotOut;

        [HelpDetails("AlreTro will pause at start up until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool EnablePause;

        [HelpDetails("AlreTro will pause before exiting until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool EnableExitPause;

        [HelpDetails("Attributes on types, methods, etc will be removed if the attribute type is not used")]
        public static bool UsedAttrsOnly;

        [HelpDetails("Enables performance profiling  A profile.json file will be generated in the output directory")]
        public static bool EnableProfiling;

        [HelpDetails("In linked assemblies, attributes on assemblies, types, and methods related to security will be removed")]
        public static bool StripSecurity;

        [HelpDetails("Disables stripping of embedded link xml resources after they have been processed")]
        public static bool DisableStripResources;

        [HideFromHelp]
        public static bool SkipUnresolved;

        [HelpDetails("The class library profile to link against")]
        public static RuntimeProfile Dotnetprofile;

        [HelpDetails("The runtime the code will be ran on.  `il2cpp` or `mono`")]
        public static DotnetRuntime Dotnetruntime;

        [HelpDetails("The target architecture")]
        public static Architecture Architecture;

        [HelpDetails("The platform being targeted")]
        public static RuntimePlatform Platform;

        [HelpDetails("Enables searching of the profile directories for assemblies")]
        public static bool IncludeProfileSearchDirs;

        [HelpDetails("Enables inclusion of linker descriptors for the specified dotnetprofile")]
        public static bool IncludeProfileDescriptors;

        [HelpDetails("Removes the default search directories of `.` and `bin`")]
        public static bool NoDefaultSearchDirs;

        [HelpDetails("Enables the same set of options that the unity editor would use")]
        public static bool UseEditorOptions;

        [HelpDetails("Enables the same set of options that are used by tiny")]
        public static bool UseTinyOptions;

        [HelpDetails("Disables output to stdout")]
        public static bool Silent;

        /// <summary>
        /// The Experimental editor preset appends `remoting`, `sre` and `com` here depending on
        /// runtime, profile and platform, keeping whatever the user already listed.
        /// </summary>
        [HelpDetails("Disables processing of elements in link xml files tagged with the specified `feature` attribute")]
        public static List<string> DisablePreserveFeature;

        /// <summary>
        /// The tiny preset with the Experimental rule set adds Feature.All here, after any
        /// user-given entries.
        /// </summary>
        [HideFromHelp]
        public static List<Feature> EnableFeature;

        /// <summary>
        /// The Experimental editor preset appends its fixed list of code-cleanup features here,
        /// after any user-given entries.
        /// </summary>
        [HideFromHelp]
        public static List<Feature> EnableFeatureForCore;

        [HideFromHelp]
        public static List<Feature> EnableFeatureForUser;

        [HideFromHelp]
        public static List<Feature> EnableFeatureForUnity;

        [HideFromHelp]
        public static bool SkipModificationExceptions;

        [HelpDetails("Allows visibility changes in order to make modifications")]
        public static bool AllowVisibilityChanges;

        /// <summary>
        /// A flags value; either AllowDebugging or Development turns KeepDebugMembers on whenever a
        /// preset calls SetupKeepDebugMembersIfAppropriate.
        /// </summary>
        [HelpDetails("Used to pass along bool settings from UnityEditor's `EditorUserBuildSettings`")]
        public static EditorSettingsFlags EditorSettingsFlag;

        [HelpDetails("Enables removal of entire unused UnityEngine modules")]
        public static bool EnableEngineModuleStripping;

        /// <summary>
        /// These three have no help text; the editor preset sets all three to true, and the tiny
        /// preset sets DisableEngineModuleSupport.
        /// </summary>
        public static bool DisableEngineModuleSupport;
        public static bool KeepOverloadsOfRequiredByNative;
        public static bool DisableRequiredByNativeForFieldsAndProperties;

        [HelpDetails("Enables special engine stripping behaviors")]
        public static List<EngineStripping.EngineStrippingFlags> EngineStrippingFlag;

        [HelpDetails("Path to the modules.asset file.  Required if engine module stripping is enabled")]
        public static NPath EngineModulesAssetFile;

        public static bool IncludeUnityEngine;

        [HelpDetails("Assemblies to process for roots, applying unity specific root resolution logic")]
        public static NPath[] IncludeUnityRootAssembly;

        /// <summary>
        /// Defaults to UltraConservative; the editor preset switches it to LessConservative for the
        /// Aggressive and Experimental rule sets.
        /// </summary>
        [HideFromHelp]
        public static UnityRootResolutionStrategy UnityRootStrategy;

        public static bool NoSweep;
        public static bool KeepLinkTimeAttributes;

        [HelpDetails("Ensures the output is predictable.  This will enable/disable options that would normally lead to assemblies being removed")]
        public static bool EnablePredictableOutput;

        /// <summary>
        /// Set to true by SetupOtherArgumentsForPredictableOutput.
        /// </summary>
        public static bool DoNotDeleteAssemblies;

        /// <summary>
        /// A flags value; the editor preset ORs BeforeFieldInitMarking into it instead of
        /// assigning, so optimizations the user disabled stay disabled.
        /// </summary>
        [HideFromHelp]
        [OptionAlias("disable-opt")]
        public static CodeOptimizations DisableOptimization;


        /// <summary>
        /// Resets every option so a repeated InitAndSetup does not inherit the previous run's
        /// values. List and array options go back to null rather than empty, which is why the
        /// preset methods create a list before appending to it.
        /// </summary>
        private static void SetToDefaults()
        {
            SearchDirectory = null;
            DescriptorDirectory = null;
            Out = null;
            CoreAction = AssemblyAction.Skip;
            UserAction = AssemblyAction.Link;
            AdditionalAction = null;
            CustomStep = null;
            IncludeLinkXml = null;
            IncludeAssembly = null;
            IncludePublicAssembly = null;
            IncludeDirectory = null;
            IncludeXApi = null;
            I18n = null;
            RuleSet = RuleSet.Conservative;
            Parameter = null;
            LinkSymbols = false;
            KeepDebugMembers = false;
            DisableRegenGuid = false;
            DisableKeepFacades = false;
            DisableEmbeddedLinkXml = false;
            Version = false;
            EnableReport = false;
            ReducedTracing = false;
            DependenciesFile = null;
            DumpDependencies = false;
            EnableSnapshot = false;
            SnapshotOut = null;
            EnablePause = false;
            EnableExitPause = false;
            UsedAttrsOnly = false;
            EnableProfiling = false;
            StripSecurity = false;
            SkipUnresolved = false;
            DisableStripResources = false;
            Dotnetprofile = null;
            Dotnetruntime = DotnetRuntime.Undefined;
            Architecture = null;
            Platform = null;
            IncludeProfileSearchDirs = false;
            IncludeProfileDescriptors = false;
            UseEditorOptions = false;
            UseTinyOptions = false;
            Silent = false;
            NoDefaultSearchDirs = false;
            DisablePreserveFeature = null;
            EnableFeature = null;
            EnableFeatureForCore = null;
            EnableFeatureForUser = null;
            EnableFeatureForUnity = null;
            SkipModificationExceptions = false;
            AllowVisibilityChanges = false;
            EditorSettingsFlag = EditorSettingsFlags.None;
            EnableEngineModuleStripping = false;
            DisableEngineModuleSupport = false;
            KeepOverloadsOfRequiredByNative = false;
            DisableRequiredByNativeForFieldsAndProperties = false;
            EngineStrippingFlag = null;
            EngineModulesAssetFile = null;
            IncludeUnityEngine = false;
            IncludeUnityRootAssembly = null;
            UnityRootStrategy = UnityRootResolutionStrategy.UltraConservative;
            NoSweep = false;
            KeepLinkTimeAttributes = false;
            EnablePredictableOutput = false;
            DoNotDeleteAssemblies = false;
            DisableOptimization = CodeOptimizations.None;
            G = null;
            B = null;
            T = null;
        }

        /// <summary>
        /// Returns false when help was displayed or an argument was unknown, and true once parsing
        /// and all presets are done. Invalid combinations are not reported through the return
        /// value; they throw ArgumentException or NotSupportedException.
        /// </summary>
        public static bool InitAndSetup(string[] args)
        {
            // Must run before parsing, because Prepare only writes the options that appear in
            // args.
            SetToDefaults();

            // Running with no arguments at all is treated like a request for help.
            if (OptionsParser.HelpRequested(args) || args.Length == 0)
            {
                OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
                return false;
            }

            // Prepare fills the fields and returns the arguments it could not match; any such
            // argument stops setup after they are printed to stdout.
            var unknownArgs = OptionsParser.Prepare(args, typeof(LinkerOptions).Assembly, false, Unity.IL2CPP.Common.OptionsHelpers.CommonCustomOptionParser).ToList();
            if (unknownArgs.Count > 0)
            {
                Console.WriteLine("Unknown arguments : ");
                foreach (var arg in unknownArgs)
                {
                    Console.WriteLine("\t {0}", arg);
                }

                return false;
            }

            // Validation sees only user-given values, because it runs before any preset fills
            // fields. For example, tiny options without a profile pass the
            // IncludeProfileSearchDirs check, and the tiny preset then sets UnityTiny so that the
            // profile step below still runs.
            BlockLegacyOptionsIfUsed();
            ValidateArguments();
            if (UseEditorOptions)
                SetupOtherArgumentsForUseEditorOptions();
            if (UseTinyOptions)
                SetupOtherArgumentsForUseTinyOptions();
            // Runs for every editor run (validation requires a profile) and every tiny run (the
            // preset sets one). The editor preset also turns on IncludeProfileDescriptors, so
            // profile descriptor directories get added here.
            if (Dotnetprofile != null)
                SetupOtherArgumentsBasedOnProfile();
            // Kept last so its values win: an Experimental editor run sets DisableKeepFacades to
            // true, but with EnablePredictableOutput it ends up false. The tiny preset sets
            // EnablePredictableOutput itself, so this step always follows it.
            if (EnablePredictableOutput)
                SetupOtherArgumentsForPredictableOutput();

            return true;
        }

        /// <summary>
        /// Maps a field name, usually passed via nameof, to that option's command-line spelling as
        /// OptionsParser defines it, so error messages stay correct if a field is renamed.
        /// </summary>
        public static string NameFor(string fieldName)
        {
            return OptionsParser.OptionNameFor(typeof(LinkerOptions), fieldName);
        }

        /// <summary>
        /// Produces the option name, an equals sign, then the value's string form, for example
        /// FormatArgument(nameof(RuleSet), RuleSet.Aggressive) gives NameFor("RuleSet") followed by
        /// "=Aggressive".
        /// </summary>
        public static string FormatArgument(string fieldName, object value)
        {
            return string.Format("{0}={1}", NameFor(fieldName), value);
        }

        /// <summary>
        /// Checks run in the order G, B, T, so only the first non-empty one is reported.
        /// </summary>
        private static void BlockLegacyOptionsIfUsed()
        {
            if (!string.IsNullOrEmpty(G))
                throw new ArgumentException("The -g <bool> argument has changed.  Please use " + NameFor(nameof(DisableRegenGuid)) + " to disable to the guid regeneration step");

            if (!string.IsNullOrEmpty(B))
                throw new ArgumentException("The -b <bool> argument has changed.  Please use " + NameFor(nameof(LinkSymbols)) + " to enable symbol linking");

            if (!string.IsNullOrEmpty(T))
                throw new ArgumentException("The -t <bool> argument has changed.  Please use " + NameFor(nameof(DisableKeepFacades)) + " to disable keeping facade assemblies");
        }

        /// <summary>
        /// Throws at the first failed rule and does not change any field.
        /// </summary>
        private static void ValidateArguments()
        {
            if (UseEditorOptions)
            {
                if (Dotnetprofile == null)
                    throw new ArgumentException("The " + NameFor(nameof(Dotnetprofile)) + " is required when " + NameFor(nameof(UseEditorOptions)) + " is used");
                if (Dotnetruntime == DotnetRuntime.Undefined)
                    throw new ArgumentException("The " + NameFor(nameof(Dotnetruntime)) + " is required when " + NameFor(nameof(UseEditorOptions)) + " is used");
                if (RuleSet == RuleSet.Experimental)
                {
                    // Architecture may be omitted only when Platform is Android. A null Platform
                    // is not an AndroidRuntimePlatform, so when both are missing the error names
                    // Architecture first.
                    if (Architecture == null && !(Platform is AndroidRuntimePlatform))
                        throw new ArgumentException(string.Format("The {0} is required when {1} and the value of {2} is {3}", NameFor(nameof(Architecture)), NameFor(nameof(UseEditorOptions)), NameFor(nameof(RuleSet)), RuleSet));
                    if (Platform == null)
                        throw new ArgumentException(string.Format("The {0} is required when {1} and the value of {2} is {3}", NameFor(nameof(Platform)), NameFor(nameof(UseEditorOptions)), NameFor(nameof(RuleSet)), RuleSet));
                }
            }

            if (UseTinyOptions)
            {
                // Null and empty are both accepted here, since the tiny preset writes `none`
                // afterwards.
                if (!string.IsNullOrEmpty(I18n) && I18n != "none")
                    throw new ArgumentException("When using tiny options the only supported value for " + NameFor(nameof(I18n)) + " is `none`");
                // Omitting the profile is allowed because the tiny preset later supplies
                // UnityTiny.
                if (Dotnetprofile != null && Dotnetprofile != Profile.UnityTiny)
                    throw new ArgumentException($"Invalid profile {Dotnetprofile}, Tiny options are only supported with the tiny profile");

                if (IncludeUnityRootAssembly != null && IncludeUnityRootAssembly.Any())
                    throw new ArgumentException(NameFor(nameof(IncludeUnityRootAssembly)) + " cannot be used with tiny options.  Use " + NameFor(nameof(IncludeAssembly)) + " instead");
            }

            if (UseTinyOptions && UseEditorOptions)
                throw new ArgumentException("The " + NameFor(nameof(UseTinyOptions)) + " and " + NameFor(nameof(UseEditorOptions)) + " cannot be used together");

            // A profile not meant for the newer Mono accepts only rule sets for which
            // SupportedWithOldMono returns true; this failure throws NotSupportedException rather
            // than ArgumentException.
            if (Dotnetprofile != null && !Dotnetprofile.IsProfileForNewMono && !RuleSet.SupportedWithOldMono())
            {
                throw new NotSupportedException($"`{RuleSet}` is not a supported value for the {NameFor(nameof(RuleSet))} option with the legacy mono profile `{Dotnetprofile}`");
            }

            // Tiny runs are exempt because their profile is filled in later;
            // IncludeProfileDescriptors gets no such exemption, and the next checks also reject it
            // with the tiny profile.
            if (Dotnetprofile == null && IncludeProfileSearchDirs && !UseTinyOptions)
                throw new ArgumentException("The " + NameFor(nameof(IncludeProfileSearchDirs)) + " can only be used when the " + NameFor(nameof(Dotnetprofile)) + " option is used");
            if (Dotnetprofile == null && IncludeProfileDescriptors)
                throw new ArgumentException("The " + NameFor(nameof(IncludeProfileDescriptors)) + " can only be used when the " + NameFor(nameof(Dotnetprofile)) + " option is used");
            if (Dotnetprofile == Profile.UnityTiny && IncludeProfileDescriptors)
                throw new ArgumentException("The " + NameFor(nameof(IncludeProfileDescriptors)) + " is not supported with profile `" + Profile.UnityTiny.Name + "`");
        }

        /// <summary>
        /// Runs after every other preset, so it overrides them: facades are kept and symbols are
        /// linked even if an earlier preset chose otherwise.
        /// </summary>
        private static void SetupOtherArgumentsForPredictableOutput()
        {
            DoNotDeleteAssemblies = true;
            DisableKeepFacades = false;
            LinkSymbols = true;
        }

        /// <summary>
        /// Called only when a profile is set, after the editor and tiny presets, so it sees the
        /// flags those presets turned on.
        /// </summary>
        private static void SetupOtherArgumentsBasedOnProfile()
        {
            if (IncludeProfileDescriptors)
            {
                if (DescriptorDirectory == null)
                    DescriptorDirectory = new List<NPath>();

                // Profile directories are appended after any the user passed, so user directories
                // come first in the list.
                DescriptorDirectory.AddRange(DescriptorDirectoryUtils.DirectoriesFor(Dotnetprofile, Dotnetruntime, RuleSet));
            }

            // Only guarantees a non-null list; nothing is added to it here.
            if (IncludeLinkXml == null)
                IncludeLinkXml = new List<NPath>();

            if (IncludeProfileSearchDirs)
            {
                if (SearchDirectory == null)
                    SearchDirectory = new List<NPath>();

                SearchDirectory.AddRange(Dotnetprofile.SearchDirectories);
            }
        }


        /// <summary>
        /// Most of these assignments ignore what the user passed; for example, a user-given core
        /// action of skip is replaced by Link.
        /// </summary>
        private static void SetupOtherArgumentsForUseEditorOptions()
        {
            // A user-given I18n value is kept; only an empty one becomes `none`.
            if (string.IsNullOrEmpty(I18n))
                I18n = "none";

            CoreAction = AssemblyAction.Link;
            IncludeProfileDescriptors = true;
            LinkSymbols = true;
            StripSecurity = true;
            SkipUnresolved = true;
            IncludeUnityEngine = true;
            KeepLinkTimeAttributes = true;
            KeepOverloadsOfRequiredByNative = true;
            DisableRequiredByNativeForFieldsAndProperties = true;
            DisableEngineModuleSupport = true;
            DisableOptimization |= CodeOptimizations.BeforeFieldInitMarking;

            // Conservative and Aggressive differ only in the root strategy; any rule set other
            // than these three throws NotSupportedException.
            if (RuleSet == RuleSet.Conservative)
            {
                SetupKeepDebugMembersIfAppropriate();
            }
            else if (RuleSet == RuleSet.Aggressive)
            {
                UnityRootStrategy = UnityRootResolutionStrategy.LessConservative;
                SetupKeepDebugMembersIfAppropriate();
            }
            else if (RuleSet == RuleSet.Experimental)
            {
                DisableKeepFacades = true;
                UsedAttrsOnly = true;
                UnityRootStrategy = UnityRootResolutionStrategy.LessConservative;
                if (EnableFeatureForCore == null)
                    EnableFeatureForCore = new List<Feature>();
                // Appended after any features the user already listed for core assemblies.
                EnableFeatureForCore.AddRange(new[] { Feature.EmptyNonReturningMethodRemoval, Feature.Inlining, Feature.InlineGetters, Feature.InlineSetters, Feature.ConstantCompareReduction, Feature.PlatformFixing, Feature.UnreachableBranchRemoval,
                    Feature.CleanupStrandedUnusedStores, Feature.CleanupEmptyBranches, Feature.EmptyScopeRemoval});

                if (DisablePreserveFeature == null)
                    DisablePreserveFeature = new List<string>();
                // `remoting` is added only for IL2CPP, while `sre` is added for IL2CPP or an AOT
                // profile; for example, the Mono runtime with a non-AOT profile adds neither.
                if (Dotnetruntime == DotnetRuntime.Il2Cpp)
                    DisablePreserveFeature.Add("remoting");
                if (Dotnetruntime == DotnetRuntime.Il2Cpp || Dotnetprofile is UnityAotProfile)
                    DisablePreserveFeature.Add("sre");
                // Platform is non-null here, because ValidateArguments requires it for editor
                // options with the Experimental rule set.
                if (!Platform.SupportsCom)
                    DisablePreserveFeature.Add("com");
            }
            else
                throw new NotSupportedException(string.Format("Unsupported {0} value of {1}", nameof(RuleSet), RuleSet));
        }

        /// <summary>
        /// Never runs together with the editor preset, because ValidateArguments rejects that
        /// combination.
        /// </summary>
        private static void SetupOtherArgumentsForUseTinyOptions()
        {
            // InitAndSetup checks EnablePredictableOutput after this method returns, so setting it
            // here makes the predictable-output step run too.
            EnablePredictableOutput = true;
            Dotnetruntime = DotnetRuntime.Il2Cpp;
            Dotnetprofile = Profile.UnityTiny;
            I18n = "none";
            CoreAction = AssemblyAction.Link;
            LinkSymbols = true;
            StripSecurity = true;
            UsedAttrsOnly = true;
            DisableEngineModuleSupport = true;
            // Experimental enables every feature; the other rule sets only decide on debug members
            // from the editor flags.
            if (RuleSet == RuleSet.Experimental)
            {
                if (EnableFeature == null)
                    EnableFeature = new List<Feature>();
                EnableFeature.Add(Feature.All);
            }
            else
                SetupKeepDebugMembersIfAppropriate();
        }

        /// <summary>
        /// Only ever sets KeepDebugMembers to true, so a value the user turned on is never cleared
        /// here.
        /// </summary>
        private static void SetupKeepDebugMembersIfAppropriate()
        {
            if (EditorSettingsFlag.HasFlag(EditorSettingsFlags.AllowDebugging) ||
                EditorSettingsFlag.HasFlag(EditorSettingsFlags.Development))
            {
                KeepDebugMembers = true;
            }
        }
    }
}
