/*
 * Deletes exception-handling scopes that can no longer do anything: a try with no body but with
 * catch handlers, or a scope whose finally body is empty. The scanner supplies every try block,
 * and each candidate is judged against all the others, because leave instructions and nop targets
 * may be shared between nested or adjacent scopes. At most one block is edited per call; the
 * method returns right after that edit, since the scanned blocks no longer describe the changed
 * body.
 */
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
	// 018: Modify try/catch, try/finally, and try/fault blocks when the try is empty
	//		Also: Find Try/Catch catch blocks that only rethrow and no exceptions are thrown in the try block
	// Try/finally with an empty try can be fully removed including the finally (the finally only will
	// contain a leave to skip the finally part if there is an exception in the try block, but since there's
	// no way for an exception to happen in the try block, the finally will never run)
	// Try/catch with an empty try can also be fully removed including the catches since there will never be an exception
	// to catch
	// Try/catch with a catch that only rethrows and the try block cannot have an exception can be fully removed
	// Try/fault with no throws can be fully removed?
	// Some cases of empty try/catch for instance on generic.object==T occur when the calls wrapped in the exception
	// handling have been removed by an earlier pass, but the try/catch stubs remain as unneccesary.
	// Removing only try/catch pairs is not enough: there are cases where a try/finally or try/fault is to be removed.
	public class EmptyScopeRemovalStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.EmptyScopeRemoval;

		protected override PassResult Process(Mono.Cecil.MethodDefinition method)
		{
			var blocks = Inspector.Scan.TryBlocks;

			foreach (var tryBlock in blocks)
			{
				// The current block is excluded by reference; the shared-leave and nesting checks
				// compare it only against these other blocks.
				var others = blocks.Where(b => b != tryBlock).ToArray();
				// An empty try cannot throw, so its catch handlers can never run and the whole
				// scope can go.
				if (tryBlock.HasEmptyTry && tryBlock.HasCatches)
					return RemoveEmptyTryWithCatches(tryBlock, others);
				if (tryBlock.HasEmptyFinally)
					return RemoveEmptyFinally(tryBlock, others);

				// there are two conditions to check for, but once we've determined we need to modify the code, we can
				// just perform the modifications together, since they can't overlap. Also, the edit operations
				// essentially duplicate some work (which is cached) so it makes more sense to do the work once.
				if (tryBlock.RethrownOnlyCatches.Any() && RemoveUnnecessaryCatchAndRethrows(tryBlock, others))
					return PassResult.Modified;
			}

			// No block met any removal condition.
			return PassResult.NoneAvailable;
		}

		/// <summary>
		/// When the last catch ends on the same instruction as another block's try, that leave must
		/// survive. The scope is then removed only if its first instruction jumps to the same place
		/// as that shared end, keeping both the first instruction and the shared end. Without
		/// sharing, the entire range goes.
		/// </summary>
		private PassResult RemoveEmptyTryWithCatches(TryBlock tryBlock, TryBlock[] otherTryBlocks)
		{
			using (var pendingEdits = Edit())
			{
				if (CatchHasSharedLeave(tryBlock.Catches.Last(), otherTryBlocks))
				{
					// SEQUENCE is identified here as the range of instructions where exception could be thrown
					// the range has a start instruction (inclusive), and an end (exclusive)
					// the leave for it can only be removed if the end of the sequence was a leave too, and that leave is in
					// fact unique to end exactly at sequence.End. If not, is sequence.End == sequence.Start.Operand?
					// if so the leave is unnecessary
					if (tryBlock.EntireRange.Start.Operand == tryBlock.EntireRange.End.Operand)
						pendingEdits.RemoveRange(tryBlock.EntireRange.Start.Next, tryBlock.EntireRange.End);
					else
						throw new AbortedEditException("Don't know how to safely remove try/catch and leave the shared leave behind");
				}
				else
				{
					// otherwise, we can safely remove the whole section
					pendingEdits.RemoveRange(tryBlock.EntireRange);
				}

				return pendingEdits.Apply();
			}
		}

		/// <summary>
		/// Queues removal of the nop after the try's closing leave and of the nop before the try,
		/// then of the empty finally range. Leaves inside the try that now have no handler to run
		/// are turned into plain branches, and the try's own closing leave is dropped unless
		/// another block also uses it.
		/// </summary>
		private PassResult RemoveEmptyFinally(TryBlock tryBlock, TryBlock[] otherTryBlocks)
		{
			using (var pendingEdits = Edit())
			{
				// don't think the BetterExceptionHandler for finally is required to be the last onee.
				var finallyHandler = tryBlock.Finally;

				// check if we need a leading noop for later.
				// if so, it may be because the try/catch only is present because of the finally block
				// so we can remove the orphan noop
				CheckAndAddTrailingNoOpRemovalIfNecessary(pendingEdits, tryBlock);
				CheckAndAddLeadingNoOpRemovalIfNecessary(pendingEdits, tryBlock, otherTryBlocks);
				
				pendingEdits.RemoveRange(finallyHandler.Range);

				// for any leaves in the tryblock that don't go to outside of the tryblock
				// but are not part of this particular try block, we need to actually turn
				// the leave into a br, since there will be no finally block to run on leaving (the
				// finally block is an emptyblock and therefore erased)
				foreach (var otherLeave in tryBlock.TryRange.Sequence.Where(ins => ins.IsLeave()))
					if (otherLeave != tryBlock.TryRange.End)
						if (!tryBlock.InnerBlocks(otherTryBlocks).Any(b => b.Contains(otherLeave)))
							if (!tryBlock.OuterBlocks(otherTryBlocks).Any(b => b.Contains(otherLeave) && !b.Contains((Instruction)otherLeave.Operand)))
							{
								// A short leave maps to a short branch, so the operand size is
								// unchanged; e.g. leave.s L1 becomes br.s L1 with the same target.
								var desired = otherLeave.OpCode.Code == Code.Leave_S ? OpCodes.Br_S : OpCodes.Br;
								pendingEdits.Replace(otherLeave, new ReplacementInstruction(desired,otherLeave.Operand));
							}
				
				// With the finally gone the closing leave has nothing left to do, but it stays
				// when another block's catch or try also ends on that same instruction.
				if (tryBlock.TryEndsWithLeave && !TryRangeHasSharedLeave(tryBlock, otherTryBlocks))
					pendingEdits.Remove(tryBlock.TryRange.End);

				return pendingEdits.Apply();
			}
		}

		private bool RemoveUnnecessaryCatchAndRethrows(TryBlock tryBlock, TryBlock[] otherTryBlocks)
		{
			return false; // TryBlock.RethrownOnlyCatches with multiple catch blocks is not handled
		}

		/// <summary>
		/// Sharing here means another block's try range ends on the very instruction that ends this
		/// catch's range.
		/// </summary>
		private static bool CatchHasSharedLeave(BetterExceptionHandler handler, TryBlock[] otherBlocks)
		{
			return otherBlocks.Any(b => b.TryRange.End == handler.Range.End);
		}

		/// <summary>
		/// The closing leave counts as shared if another block's catch ends on it, or if some block
		/// that does not end with a leave is nested in or around this one and has the leave's
		/// target outside itself. With no other blocks, or when the try does not end in a leave,
		/// nothing is shared.
		/// </summary>
		private static bool TryRangeHasSharedLeave(TryBlock tryBlock, TryBlock[] otherBlocks)
		{
			if (otherBlocks.Length == 0)
				return false;

			var candidate = tryBlock.TryRange.End;

			if (!candidate.IsLeave())
				return false;

			// exact match of leave with something at least, that would be the
			// exact same leave
			if (otherBlocks.SelectMany(b => b.Catches).Where(h => h.Range.End == candidate).Any())
				return true;

			// but if another try block TARGETS the leave, we need to verify whether
			// that try block does NOT end with it
			// this is assuming none of these're the same try/catch blocks (which we should exclude)
			var others = otherBlocks.Where(b => !b.TryEndsWithLeave);

			var target = (Instruction)candidate.Operand;
			if (others.Where(b => target.IsOutsideOf(b) && b.InnerOrOuter(tryBlock)).Any())
				return true;

			return false;
		}
		
		/// <summary>
		/// The nop that the try's forward leave jumps to is deleted only if no branch outside this
		/// whole scope also targets it; e.g. a jump from code before the try to that nop keeps it.
		/// </summary>
		private void CheckAndAddTrailingNoOpRemovalIfNecessary(BodyEditor pendingEdits, TryBlock tryBlock)
		{
			if (tryBlock.TryRange.End.IsLeave() && tryBlock.TryRange.End.IsForwardUnconditionalBranch())
			{
				var beginLeave = (Instruction) tryBlock.TryRange.End.Operand;
				if (beginLeave.IsNoOp())
				{
					// verify it's not shared as a target with a suitable target (might be the finalized section)
					if (Inspector.Scan.TargetedBy(beginLeave).Where(branch => !tryBlock.EntireRange.Contains(branch)).Any())
						return;
					
					pendingEdits.Remove(beginLeave);
				}
			}
		}
		
		/// <summary>
		/// The nop just before the try is kept when some other block's try contains this try's
		/// start but not the nop, because the nop then lies outside that enclosing try while this
		/// try begins inside it.
		/// </summary>
		private static void CheckAndAddLeadingNoOpRemovalIfNecessary(BodyEditor pendingEdits, TryBlock tryBlock, TryBlock[] otherTryBlocks)
		{
			Instruction possibleNoopSharedByLeaveThatIsNoLongerNeeded = tryBlock.TryRange.Start.Previous;
			if (possibleNoopSharedByLeaveThatIsNoLongerNeeded != null
			    && possibleNoopSharedByLeaveThatIsNoLongerNeeded.IsNoOp())
			{
				if (otherTryBlocks.Where(b => b.TryRange.Contains(tryBlock.TryRange.Start))
					    .Where(b => !b.TryRange.Contains(possibleNoopSharedByLeaveThatIsNoLongerNeeded)).Any())
					return; // don't remove (this condition is for "Try_BranchToLastInstructionInTry")
				pendingEdits.Remove(possibleNoopSharedByLeaveThatIsNoLongerNeeded);
			}
		}
	}
}
