/*
 * Runs each modification step over all methods of the linked assemblies, repeating it on a method
 * until the step reports nothing more to do. A step may return WaitingOnDependencies after calling
 * ReenqueueAfter; Run then processes those callees first and tries the method again, so
 * ReenqueueAfter must come before that result. Aborted edits end the method's turn; other failures
 * stop the link, or are logged when skipping is enabled. IsLinkableMethod decides, under the
 * current step's feature, which methods and callees take part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
    // Simplifies the bodies of the marked methods of linked assemblies, one step after another in
    // Feature order, each where its feature is enabled for the assembly's category.
    public class ModificationPass : IModificationPass, IStep
    {
        /// <summary>
        /// Steps run in this array order, each over all methods before the next starts.
        /// </summary>
        private readonly BaseMethodModificationStep[] _steps =
        {
            new EmptyScopeRemovalStep(),
            new InlineDeterminableCallsStep(),
            new InlineGettersStep(),
            new ConstantCompareReductionStep(),
            new CleanupStrandedUnusedStoresStep(),
            new CleanupEmptyBranchesStep(),
            new CleanupUnusedLocalsStep(),
        };

        private LinkContext _context;
        private BaseMethodModificationStep _step;
        /// <summary>
        /// Methods already begun under the current step; a new set per step.
        /// </summary>
        private HashSet<MethodDefinition> _started;
        /// <summary>
        /// foreach keeps iterating the list it started with, since a nested ReenqueueAfter assigns
        /// a new list instead of changing the old one.
        /// </summary>
        private List<MethodDefinition> _dependencies;

        public void Process(LinkContext context)
        {
            _context = context;
            var methods = context.GetAssemblies().Where(IsLinked)
                .SelectMany(a => a.Modules).SelectMany(m => m.GetTypes()).SelectMany(t => t.Methods).ToArray();
            foreach (var step in _steps)
            {
                _step = step;
                _started = new HashSet<MethodDefinition>();
                foreach (var method in methods)
                    Run(method);
            }
        }

        // Each method once per step: a callee already started (a cycle) is not waited for.
        private void Run(MethodDefinition method)
        {
            // Marking before running means a callee that calls back into this method returns at
            // once.
            if (!IsLinkableMethod(method) || !_started.Add(method))
                return;
            PassResult result;
            do
            {
                try
                {
                    result = _step.Run(method, this);
                }
                catch (AbortedEditException)
                {
                    // BodyEditor restores the body before aborting, so this method is finished for
                    // the step.
                    result = PassResult.NoneAvailable;
                }
                catch (Exception e)
                {
                    // With skipping on, the failure is logged and the method is left as the step
                    // left it.
                    if (!LinkerOptions.SkipModificationExceptions)
                        throw new InvalidOperationException($"{_step.GetType().Name} failed on {method.FullName}: {e.Message}", e);
                    _context.Logger.LogMessage(MessageImportance.High, "{0} skipped {1}: {2}", _step.GetType().Name, method.FullName, e.Message);
                    result = PassResult.NoneAvailable;
                }
                if (result == PassResult.WaitingOnDependencies)
                    foreach (var dependency in _dependencies)
                        Run(dependency);
            } while (result != PassResult.NoneAvailable);
        }

        public void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies)
        {
            _dependencies = dependencies.ToList();
        }

        public bool CouldBeProcessedFurther(MethodDefinition method)
        {
            // True while the method is linkable and the current step has not reached it yet.
            return IsLinkableMethod(method) && !_started.Contains(method);
        }

        public bool IsLinkableMethod(MethodDefinition method)
        {
            // Depends on the current step's feature, so the answer can differ between steps; needs
            // _context and _step, set only during Process.
            return method.HasBody && _context.Annotations.IsMarked(method) && IsLinked(method.Module.Assembly) && IsEnabled(method.Module.Assembly, _step.AssociatedFeature);
        }

        internal bool IsLinked(AssemblyDefinition assembly)
        {
            return _context.Annotations.GetAction(assembly) == AssemblyAction.Link;
        }

        private static bool IsEnabled(AssemblyDefinition assembly, Feature feature)
        {
            // Feature.All in a list turns every feature on for that group.
            bool In(List<Feature> features) => features != null && (features.Contains(feature) || features.Contains(Feature.All));
            return In(LinkerOptions.EnableFeature)
                || In(AssemblyUtils.IsCore(assembly.Name) ? LinkerOptions.EnableFeatureForCore : LinkerOptions.EnableFeatureForUser)
                || assembly.Name.Name.StartsWith("UnityEngine") && In(LinkerOptions.EnableFeatureForUnity);
        }
    }
}
