/*
 * Prepares engine module stripping before marking. Unless module support is disabled, it can first
 * load UnityEngine with everything it references. It then gathers the engine assemblies that are
 * loaded and, if there are any, initializes the engine stripping context. If there are none it
 * returns early and leaves the context uninitialized, which makes the marking extension and module
 * removal skip their work. Modules that are not strippable, or whose assembly a stripping flag
 * asks for, are marked as used up front. Last, every type or member with
 * RequiredByNativeCodeAttribute is either registered against its module or marked straight away as
 * a root.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.EngineStripping;

namespace AlreTro.Steps
{
    public class SetupEngineStrippingStep : IStep
    {
        private const string RequiredByNativeCodeAttributeName = "UnityEngine.Scripting.RequiredByNativeCodeAttribute";

        public void Process(LinkContext linkContext)
        {
            var context = (UnityLinkContext)linkContext;
            if (context.DisableEngineModuleSupport)
                return;

            if (LinkerOptions.IncludeUnityEngine)
            {
                try
                {
                    // Both calls share one try, so if UnityEngine cannot be resolved, the
                    // references are not loaded either, and the step goes on with what is already
                    // loaded.
                    context.Resolve(new AssemblyNameReference("UnityEngine", null));
                    new LoadReferencesStep().Process(context);
                }
                catch (AssemblyResolutionException)
                {
                }
            }

            // This is queried after the optional load so that assemblies pulled in just above are
            // counted.
            var engineAssemblies = context.GetAssemblies().Where(IsEngineAssembly).ToList();
            if (engineAssemblies.Count == 0)
                return;

            // Gives null when only module assemblies are loaded and no assembly named UnityEngine
            // is among them.
            context.EngineStripping.Initialize(engineAssemblies.FirstOrDefault(a => a.Name.Name == "UnityEngine"));

            // A missing flag list counts as no flags. Each flag is turned into a module assembly
            // name to be compared below. For example, EnableAnalytics becomes
            // SpecialModules.AnalyticsAssemblyName.
            var flaggedModules = (LinkerOptions.EngineStrippingFlag ?? new List<EngineStrippingFlags>()).Select(SpecialModuleFor).ToList();
            foreach (var module in context.EngineStripping.GetModules())
            {
                // A module that is not strippable is marked whatever the flags say.
                if (!module.Strippable || flaggedModules.Contains(module.Assembly.Name.Name))
                    context.Annotations.EngineStripping.Mark(module);
            }

            // The modules asset file may have loaded more modules.
            foreach (var assembly in context.GetAssemblies().Where(IsEngineAssembly))
            {
                // Gives null for an engine assembly that is not a known module. Its attributed
                // members then fall through to MarkRoot below.
                var module = context.EngineStripping.Resolve(assembly);
                foreach (var type in assembly.MainModule.GetTypes())
                {
                    foreach (var provider in ResolveFromAssemblyStep.Members(type).Prepend(type).Where(m => m.CustomAttributes.Any(ca => ca.AttributeType.FullName == RequiredByNativeCodeAttributeName)))
                    {
                        // Registration needs both a module and the context's consent. Otherwise
                        // the member is marked at once.
                        if (module != null && context.EngineStripping.ShouldRegisterRequiredByNativeMarking)
                            context.Annotations.EngineStripping.RegisterRequiredByNative(module, provider);
                        else
                            MarkRoot(context, provider);
                    }
                }
            }
        }

        private static void MarkRoot(UnityLinkContext context, IMemberDefinition member)
        {
            context.Annotations.Mark(member);
            // A property is marked together with its existing getter and setter, so both accessors
            // are roots as well, not just the property.
            if (member is PropertyDefinition property)
            {
                foreach (var accessor in new[] { property.GetMethod, property.SetMethod }.Where(m => m != null))
                    context.Annotations.Mark(accessor);
            }
        }

        private static bool IsEngineAssembly(AssemblyDefinition assembly)
        {
            var name = assembly.Name.Name;
            // UnityEngine and UnityEngine.CoreModule are matched by name. Other modules are
            // recognized by AssemblyUtils.
            return name == "UnityEngine" || name == "UnityEngine.CoreModule" || AssemblyUtils.IsUnityEngineModule(assembly);
        }

        private static string SpecialModuleFor(EngineStrippingFlags flag)
        {
            // Each of the four named flags maps to its own module. Any other flag value falls to
            // the default and maps to the VR module name.
            return flag switch
            {
                EngineStrippingFlags.EnableAnalytics => SpecialModules.AnalyticsAssemblyName,
                EngineStrippingFlags.EnablePerformanceReporting => SpecialModules.PerformanceReportingAssemblyName,
                EngineStrippingFlags.EnableUnityConnect => SpecialModules.UnityConnectAssemblyName,
                EngineStrippingFlags.EnableCrashReporting => SpecialModules.CrashReportingAssemblyName,
                _ => SpecialModules.VRAssemblyName
            };
        }
    }
}
