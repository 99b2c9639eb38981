/*
 * Replaces a call to a method whose whole body is one constant load followed by a return with that
 * constant load itself. Candidate calls come from the call evaluator, and when
 * EnqueueUnprocessedCalls reports true the step returns WaitingOnDependencies without editing. For
 * the first call that qualifies, the stack evaluator finds the loads of its arguments and
 * receiver; those loads are removed, the call is replaced, and the edit is applied at once, so
 * each run changes at most one call.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
	// 014: Find methods that we know are certain values (e.g. IsEmpty just returns false or such)
	public class InlineDeterminableCallsStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.Inlining;

		protected override PassResult Process(Mono.Cecil.MethodDefinition method)
		{
			var calls = Inspector.CallEvaluator.AllNonEmptyKnowableCallsToOtherMethods().ToArray();
			if (calls.Length == 0)
				return PassResult.NoneAvailable;

			if (EnqueueUnprocessedCalls(method, calls))
				return PassResult.WaitingOnDependencies;
				
			using (var pendingEdits = Edit())
			{
				foreach (var call in calls)
				{
					if (AllowedToRemoveCall(call) && IsCallWithDeterminableValue(call, out var info))
					{
						var evalResult = Inspector.StackEvaluator.EvaluateForCall(call);
						// The argument and receiver loads are deleted along with the call, so each
						// must be free of side effects, traceable to real instructions and not a
						// branch target past its first instruction; e.g. Foo(ldloc.0), where Foo
						// only returns ldc.i4.1, becomes just ldc.i4.1.
						if (!evalResult.Failed
						    && !evalResult.AnyParameterCouldHaveSideEffects
						    && !evalResult.ThisCouldHaveSideEffects
						    && !evalResult.AnyParameterDoesNotHaveInstruction
						    && !evalResult.ThisHasNoInstruction
						    && !evalResult.LoadInstructionOtherThanFirstIsTargeted)
						{
							pendingEdits.RemoveInstructionCollection(evalResult.AllLoadInstructions);
							pendingEdits.Replace(evalResult.CallInstructionItself, info.ReplacementInstruction);
							return pendingEdits.Apply();
						}
					}
				}
				
				// nothing to do here
				return PassResult.NoneAvailable;
			}
		}
		
		/// <summary>
		/// Accepts only callees with exactly two instructions, a load and then ret. Numeric, bool
		/// and char returns need a constant load, strings need ldstr and enums need an integer
		/// constant load; every other type is rejected. The callee's own load instruction goes into
		/// info as the replacement.
		/// </summary>
		private bool IsCallWithDeterminableValue(KnowableCallInstruction  call, out ReplacementMethodCall info)
		{
			info = null;
			
			// no void (aka nullTypeDef)
			var returnTypeDef = call.Known.ReturnType.Resolve();
			if (returnTypeDef == null)
				return false;

			// only instructions is just this and a return, and ldlit to return is available?
			var instructions = call.Known.Body.Instructions;
			if (instructions.Count != 2)
				return false;
			if (!instructions[1].IsReturn())
				return false;
			
			switch (returnTypeDef.MetadataType)
			{
				case MetadataType.Boolean:
				case MetadataType.Char:
				case MetadataType.SByte:
				case MetadataType.Byte:
				case MetadataType.Int16:
				case MetadataType.UInt16:
				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.Int64:
				case MetadataType.UInt64:
				case MetadataType.Double:
				case MetadataType.Single:
					if (!instructions[0].IsLdcAny())
						return false;
					info = new ReplacementMethodCall(call.Known, instructions[0]);
					return true;
				case MetadataType.String:
					if (!instructions[0].IsLdStr())
						return false;
					info = new ReplacementMethodCall(call.Known, instructions[0]);
					return true;
			}

			if (returnTypeDef.IsEnum)
			{
				if (!instructions[0].IsLdcIntAny())
					return false;
				info = new ReplacementMethodCall(call.Known, instructions[0]);
				return true;
			}

			return false;
		}
	}
}
