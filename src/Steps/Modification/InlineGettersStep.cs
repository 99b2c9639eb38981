/*
 * Replaces calls to trivial field getters with a direct field load. A callee qualifies only when
 * its body is ldsfld; ret or ldarg.0; ldfld; ret. IsModifiableCallCommon builds the field
 * reference as seen from the calling method, closing generic declaring types, and decides whether
 * the field must be made public. Process removes the argument or receiver loads the field load no
 * longer needs, swaps the call for the load and queues any visibility change; all edits are
 * applied together.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP;
using Unity.IL2CPP.ILPreProcessor;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
	// 013: Inline simple forwarding property gets
	//		A property get that forwards to a getter on an existing field
	public class InlineGettersStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.InlineGetters;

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
					if (IsModifiableCall(call, method, out var info))
					{
						var evalResult = Inspector.StackEvaluator.EvaluateForCall(call);
						if (!evalResult.Failed
						    && !evalResult.AnyParameterCouldHaveSideEffects
						    && !evalResult.AnyParameterDoesNotHaveInstruction)
						{
							// True for an instance field read by a static getter with one
							// parameter: its ldarg.0 is that argument, so the caller's argument
							// value stays on the stack for ldfld. E.g. static Get(Foo f) returning
							// f.x keeps f and loads x. In every other case argument loads are
							// removed instead.
							var replaceStaticField = !info.ResolvedFieldDefinition.IsStatic && info.Method.IsStatic && info.Method.Parameters.Count == 1;
							// With a static field behind an instance accessor, ldsfld needs no
							// receiver, so the loads that push the receiver are removed.
							var replacingFieldWithNonStaticAccessor = info.ResolvedFieldDefinition.IsStatic && !info.Method.IsStatic;
							var replacingWithStaticField = !replaceStaticField;
							
							// Each condition checks only the group this case will delete: that
							// group may not be the target of a branch past its first instruction.
							if ((!replacingFieldWithNonStaticAccessor || !evalResult.LoadInstructionOtherThanFirstIsTargeted)
								&& (!replacingWithStaticField || !evalResult.ParameterInstructionOtherThanFirstIsTargeted))
							{
								if (replacingFieldWithNonStaticAccessor)
								{
									// this or ldarg.0 may have side effects
									if (evalResult.ThisCouldHaveSideEffects || evalResult.ThisHasNoInstruction)
										continue;
									pendingEdits.RemoveInstructionCollection(evalResult.AllThisInstructions);
								}

								if (replacingWithStaticField)
								{
									pendingEdits.RemoveInstructionCollection(evalResult.AllParameterInstructions);
								}

								if (evalResult.HasMetaInstructions)
								{
									pendingEdits.RemoveInstructionCollection(evalResult.MetaInstructions);
								}

								// The call becomes the getter's own field opcode, ldsfld or ldfld,
								// applied to the caller-side field reference.
								pendingEdits.Replace(evalResult.CallInstructionItself, info.ReplacementInstruction);
								
								// since we removed the method reader that was the only accessing member.
								// the field reader might be private, so update to public.
								if (info.MakePublic)
								{
									pendingEdits.MakePublic(info.ResolvedFieldDefinition);
								}
							}
						}
					}
				}
				
				return pendingEdits.Apply();
			}
		}

		// example of IL:
		// https://www.tutorialsteacher.com/Content/images/articles/CIL-Opcodes-and-Operands-Cheat-Sheet.png
		private bool IsModifiableCall(KnowableCallInstruction call, Mono.Cecil.MethodDefinition caller, out ReplacementMethodCallForField info)
		{
			info = null;
			// Any getter body other than the two exact patterns leaves fieldInstruction null,
			// which the common check rejects.
			var instructions = call.Known.Body.Instructions;
			Instruction fieldInstruction = null;
			if (instructions.Count == 2
			    && instructions[0].OpCode == OpCodes.Ldsfld
			    && instructions[1].OpCode == OpCodes.Ret)
			{
				fieldInstruction = instructions[0];
			} else if (instructions.Count == 3
			           && instructions[0].OpCode == OpCodes.Ldarg_0
			           && instructions[1].OpCode == OpCodes.Ldfld
			           && instructions[2].OpCode == OpCodes.Ret)
			{
				fieldInstruction = instructions[1];
			}
			return IsModifiableCallCommon(call, caller, fieldInstruction, out info);
		}

		// this is somewhat common with property setters though, rather than anything else.
		internal static bool IsModifiableCallCommon(KnowableCallInstruction call, Mono.Cecil.MethodDefinition caller, Instruction fieldInstruction, out ReplacementMethodCallForField info)
		{
			info = null;

			if (fieldInstruction == null)
				return false;

			var backingFieldReference = (FieldReference) fieldInstruction.Operand;
			var backingFieldDefinition = backingFieldReference.Resolve();
			// A field that does not resolve to a definition is refused.
			if (backingFieldDefinition == null)
				return false;
			
			// resolve the field THROUGH the execution type (to .known),
			// then find the equivalent from caller, since where we're going
			// to use it
			FieldReference actual;
			// For a field on a generic instance, the callee must be the resolved declaring type of
			// the original call. The field's declaring type is closed using the call site's
			// generic arguments, then it and the field type are imported into the caller's module,
			// so the new reference fits the caller.
			if (backingFieldReference.DeclaringType.IsGenericInstance)
			{
				if (call.Known.DeclaringType != call.Original.DeclaringType.Resolve())
					return false;
				
				// resolve to the field based on the closed type of the call
				var resolver = TypeResolver.For(call.CallInstruction.Method.DeclaringType, call.Original);
				var resolvedOnDeclaringType = resolver.Resolve(backingFieldReference.DeclaringType);
				
				// now in the TypeReference on the caller there may be
				// variable references, so import it into the caller,
				// perform the same resolution on it based on caller,
				// which then gives the new actual TypeReference:
				var importedCallerDeclaringType = caller.Module.ImportReference(resolvedOnDeclaringType, caller);
				
				// then finally, as we pass it to ilpp, we remap it into
				// the imported type based field reference:
				actual = caller.Module.ImportReference(
					new FieldReference(
						backingFieldReference.Name,
						caller.Module.ImportReference(backingFieldReference.FieldType, importedCallerDeclaringType),
						resolvedOnDeclaringType
					), caller);
			}
			else
			{
				// just import 'as is', no resolution needed
				actual = caller.Module.ImportReference(backingFieldReference);
			}
			
			// private won't work (because the evaluator assumes the same member context, so we can
			// verify it is initialized, etc) so we need to make it public
			// only do if it's not visible though.
			bool changeToPublic = false;
			// Visibility is only checked off IL2CPP. A field that is neither public nor visible to
			// the caller is made public when visibility changes are allowed; otherwise the call is
			// not inlined.
			if (LinkerOptions.Dotnetruntime != DotnetRuntime.Il2Cpp)
			{
				if (!backingFieldDefinition.IsPublic && !backingFieldDefinition.IsVisibileTo(caller))
				{
					if (!LinkerOptions.AllowVisibilityChanges)
						return false;// cannot change visibility, although this is better assert than a message when trying to emit invalid IL code
					changeToPublic = true;
				}
			}
			info = new ReplacementMethodCallForField(call.Known, fieldInstruction.OpCode, backingFieldDefinition, actual, changeToPublic);
			return true;
		}
	}
}
