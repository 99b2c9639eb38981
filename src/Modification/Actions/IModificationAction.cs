/*
 * Contract for one change to a method body: a display name, a statistics snapshot, and the step
 * that applies it.
 */
using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal interface IModificationAction
    {
        string Name { get; }
        BaseAppliedAction CaptureAction();
        void Apply(MethodDefinition method);
    }
}
