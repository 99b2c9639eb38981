/*
 * Removes branches whose target is the very next instruction, since control reaches that
 * instruction either way. Every change is queued on one editor and applied together after the
 * scan, so the body is not altered while its branch list is being walked. Leave instructions are
 * kept because they also exit protected regions.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
	// 017: Find empty branches, and remove them from the method
	// One of the examples we have seen of this is a conversion from System.Object to some generic type.
	// The actual IL2CPP generated code is the branch is necessary, but in an empty method the unnecesary
	// branch is removed
	public class CleanupEmptyBranchesStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.CleanupEmptyBranches;
		
		protected override PassResult Process(Mono.Cecil.MethodDefinition method)
		{
			using (var pendingEdits = Edit())
			{
				foreach (var ins in Inspector.Scan.Branches)
				{
					if (ins.Operand == ins.Next)
					{
						switch (ins.OpCode.Code) {
							case Code.Leave:
							case Code.Leave_S:
								break; // leaves are not removed here
							case Code.Br_S:
							case Code.Br:
								pendingEdits.Remove(ins);
								break;
							case Code.Brfalse_S:
							case Code.Brtrue_S:
							case Code.Brfalse:
							case Code.Brtrue:
								// brtrue/brfalse still pop one value, so a pop keeps the stack
								// balanced; e.g. ldloc.0; brtrue next becomes ldloc.0; pop.
								pendingEdits.Replace(ins, OpCodes.Pop);
								break;
							default:
								// Two-operand branches such as beq or bgt pop two values; each
								// value whose producer is a simple load is deleted with it, and
								// every other value gets a pop in place of the branch.
								var operands = Inspector.StackEvaluator.LegacyEvaluate(ins);
								var newInstruction = new List<OpCode>();
								if (!operands.Unknown && !operands.HasMultipleValues)
								{
									if (IsRemovableLoad(operands.Value1[0].ForRemove))
										pendingEdits.Remove(operands.Value1[0].ForRemove);
									else
										newInstruction.Add(OpCodes.Pop);
									if (IsRemovableLoad(operands.Value2[0].ForRemove))
										pendingEdits.Remove(operands.Value2[0].ForRemove);
									else
										newInstruction.Add(OpCodes.Pop);
								}
								else
									newInstruction.AddRange(new[] { OpCodes.Pop, OpCodes.Pop });
				
								if (newInstruction.Count() > 0)
									pendingEdits.Replace(ins, newInstruction.ToArray());
								else
									pendingEdits.Remove(ins);
								break;
						}						
					}
				}
				return pendingEdits.Apply();
			}
		}

		/// <summary>
		/// A load that pops nothing and pushes one value, or a dup, only feeds the branch, so
		/// deleting it with the branch leaves the stack unchanged for all other code.
		/// </summary>
		private bool IsRemovableLoad(Instruction ins)
		{
			if (ins.Pops0Pushes1())
				return true;
			if (ins.IsDup())
				return true;
			return false;
		}
	}
}
