/*
 * Folds comparisons whose two operands are both integer constant loads into one constant result.
 * Each ceq, cgt, clt or unsigned variant is evaluated on the stack to find the instructions that
 * pushed its operands. Only when both sides are unambiguous integer loads is the result computed,
 * and the span from the first operand's load through the comparison is collapsed into a single
 * load of the boolean value.
 */
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
	// 005: Find Comparisons that are what we can statically evaluate
	public class ConstantCompareReductionStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.ConstantCompareReduction;
		
		protected override PassResult Process(Mono.Cecil.MethodDefinition method)
		{
			using (var pendingEdits = Edit())
			{
				foreach (var comparison in method.Body.Instructions.Compares())
				{
					var evaluated = Inspector.StackEvaluator.LegacyEvaluate(comparison);
					if (!evaluated.Unknown && !evaluated.HasMultipleValues)
					{
						// Any operand item that is not an integer constant load makes the
						// comparison impossible to evaluate statically, so it is skipped.
						if (evaluated.Value1.Any(item => !item.ForCompare.IsLdcIntAny())) 
							continue;
						if(evaluated.Value2.Any(item => !item.ForCompare.IsLdcIntAny())) 
							continue;
						
						bool? boolVal = null;
						
						switch (comparison.OpCode.Code)
						{
							case Code.Ceq:
								boolVal = LdcComparison.EvaluateEquals(evaluated.Value1[0].ForCompare, evaluated.Value2[0].ForCompare);
								break;
							case Code.Cgt:
								boolVal = LdcComparison.EvaluateGreaterThan(evaluated.Value1[0].ForCompare, evaluated.Value2[0].ForCompare);
								break;
							case Code.Cgt_Un:
								boolVal = LdcComparison.EvaluateGreaterThanUnsigned(evaluated.Value1[0].ForCompare, evaluated.Value2[0].ForCompare);
								break;
							case Code.Clt:
								boolVal = LdcComparison.EvaluateLessThan(evaluated.Value1[0].ForCompare, evaluated.Value2[0].ForCompare);
								break;
							case Code.Clt_Un:
								boolVal = LdcComparison.EvaluateLessThanUnsigned(evaluated.Value1[0].ForCompare, evaluated.Value2[0].ForCompare);
								break;
							default:
								throw new AbortedEditException($"Unhandled comparison op code : {comparison}");
						}
						
						// E.g. ldc.i4.3; ldc.i4.5; clt becomes one load of true via ToOpCode;
						// starting the range at the first operand's load takes both loads with it.
						pendingEdits.ReduceRange(
							evaluated.Value1[0].ForRemove, 
							comparison, 
							boolVal.Value.ToOpCode());
					}
				}
				return pendingEdits.Apply();
			}
		}
	}
}
