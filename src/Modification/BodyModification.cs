/*
 * Shared contracts for the body modification pipeline. They cover an inspector that exposes a
 * method body with its scan and evaluators, a pass that can requeue a method behind the methods it
 * depends on, a hook for objects to reset when a body changes, and the three results a pass can
 * report.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.IL2CPP.Portability;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;
using AlreTro.Tracing;
using Instruction = Mono.Cecil.Cil.Instruction;

namespace AlreTro.Modification
{
    public interface IBodyInspector
    {
        MethodBody Body { get; }

        BodyScan Scan { get; }
        StackEvaluator StackEvaluator { get; }
        CallEvaluator CallEvaluator { get; }
        BranchEvaluator BranchEvaluator { get; }
        StaticConstructorAnalyzer StaticConstructorAnalyzer { get; }
        SideEffectEvaluator SideEffectEvaluator { get; }
    }

    public interface IModificationPass
    {
        void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies);
        bool CouldBeProcessedFurther(MethodDefinition method);
        bool IsLinkableMethod(MethodDefinition method);
    }

    public interface IResetOnBodyChanged
    {
        void ResetOnBodyChanged();
    }

    public enum PassResult
    {
        NoneAvailable,
        Modified,
        WaitingOnDependencies
    }
}
