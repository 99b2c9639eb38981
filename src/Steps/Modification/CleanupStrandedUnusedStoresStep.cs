/*
 * Deletes writes to a local or argument that nothing ever reads, when the stored value was
 * computed without side effects. For each store, the scanner's write and read sets for that slot
 * decide whether it is dead, and the stack evaluator traces back the instructions that produced
 * the stored value. That group is then removed through a shared editor, and all edits of the pass
 * are applied at the end.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
	// 025: Find instructions that store into a local, and that local is never read again,
	// and the store expression has no side effects (just a literal or load local or so)
    // This was encountered in conversion tests in System.Runtime.CompilerServices.Unsafe,
    // with a conversion from int* to void* : The cast op was removed because it doesn't
    // do anything for the IL2CPP runtime, but the local and store don't get deleted.
    // This step removes those.
    public class CleanupStrandedUnusedStoresStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupStrandedUnusedStores;

        protected override PassResult Process(Mono.Cecil.MethodDefinition method)
        {
            using (var pendingEdits = Edit())
            {
                foreach (var ins in method.Body.Instructions)
                {
                    if (ins.IsStoreLocal() || ins.IsStoreArg())
                    {
                        // Only a slot with exactly one write and no reads qualifies; if the
                        // scanner returns a null set, the comparison is false and the store stays.
                        if (Inspector.Scan.WritesFor(ins)?.Count == 1)
                        {
                            if (Inspector.Scan.ReadsFor(ins)?.Count == 0)
                            {
                                var result = Inspector.StackEvaluator.Evaluate(ins);
                                if (!result.Failed && !result.LoadCouldHaveSideEffects)
                                {
                                    // If a branch lands inside the producing sequence past its
                                    // first instruction, deleting that sequence would strand the
                                    // branch, so only the store is turned into a pop and the
                                    // computed value is simply discarded.
                                    if (result.InstructionOtherThanFirstIsTargeted)
                                    {
                                        // There might be a jump INTO the sequence of instructions that
                                        // implement the load. What do we do in that case? For now we just pop
                                        // the result of the operation (the value loaded/calculated and the store)
                                        pendingEdits.Replace(ins, OpCodes.Pop);
                                    }
                                    else
                                    {
                                        // With no inner jump target, e.g. ldc.i4.5 feeding a dead
                                        // stloc.1, the whole traced group for the stored value is
                                        // removed in one call.
                                        pendingEdits.RemoveInstructionCollection(result.StackItem.AllInstructions);
                                    }
                                }
                            }
                        }
                    }
                }

                return pendingEdits.Apply();
            }
        }
    }
}
