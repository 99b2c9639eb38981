/*
 * Extension helpers for the modification code: opcode tests by code or name prefix, mapping a load
 * or store to its local or parameter, the pop and push counts that BodyEditor's stack check uses,
 * and field visibility from a calling method. SmartILProcessor replaces a whole body with fresh
 * instructions.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.Cecil.Extensions;
using AlreTro.Modification.ExceptionHandlers;

namespace AlreTro.Modification.Extensions
{
    public static class InstructionExtensions
    {
        public static bool IsStoreLocal(this Instruction ins) => ins.OpCode.Name.StartsWith("stloc");
        public static bool IsStoreArg(this Instruction ins) => ins.OpCode.Name.StartsWith("starg");
        public static bool IsLeave(this Instruction ins) => ins.OpCode.Code == Code.Leave || ins.OpCode.Code == Code.Leave_S;
        public static bool IsNoOp(this Instruction ins) => ins.OpCode.Code == Code.Nop;
        public static bool IsReturn(this Instruction ins) => ins.OpCode.Code == Code.Ret;
        public static bool IsLdStr(this Instruction ins) => ins.OpCode.Code == Code.Ldstr;
        /// <summary>
        /// By name prefix, so every ldc.i4, ldc.i8, ldc.r4 and ldc.r8 form counts, short or long.
        /// </summary>
        public static bool IsLdcAny(this Instruction ins) => ins.OpCode.Name.StartsWith("ldc.");
        // Null (a value the evaluator could not pin down) is no constant.
        public static bool IsLdcIntAny(this Instruction ins) => ins != null && ins.OpCode.Name.StartsWith("ldc.i");
        public static bool IsDup(this Instruction ins) => ins != null && ins.OpCode.Code == Code.Dup;
        public static bool IsOutsideOf(this Instruction ins, TryBlock block) => !block.Contains(ins);

        public static bool IsForwardUnconditionalBranch(this Instruction ins)
        {
            // Forward means a higher IL offset than the branch; br and leave both count, as both
            // are Branch flow.
            return ins.OpCode.FlowControl == FlowControl.Branch && ins.Operand is Instruction target && target.Offset > ins.Offset;
        }

        public static bool Pops0Pushes1(this Instruction ins)
        {
            // Pops nothing and pushes exactly one value; Push1_push1 would be two.
            return ins != null && ins.OpCode.StackBehaviourPop == StackBehaviour.Pop0 && ins.OpCode.StackBehaviourPush != StackBehaviour.Push0 && ins.OpCode.StackBehaviourPush != StackBehaviour.Push1_push1;
        }

        public static IEnumerable<Instruction> Compares(this IEnumerable<Instruction> instructions)
        {
            // Relies on Ceq, Cgt, Cgt_Un, Clt and Clt_Un being consecutive codes.
            return instructions.Where(i => i.OpCode.Code >= Code.Ceq && i.OpCode.Code <= Code.Clt_Un);
        }

        public static OpCode ToOpCode(this bool value) => value ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0;

        public static SmartILProcessor GetSmartILProcessor(this MethodBody body) => new SmartILProcessor(body);

        public static bool IsVisibileTo(this FieldDefinition field, MethodDefinition caller)
        {
            var inside = false;
            // Walks out through the caller's enclosing types, since nested code sees the private
            // members of the types around it.
            for (var type = caller.DeclaringType; type != null; type = type.DeclaringType)
                inside |= type == field.DeclaringType;
            if (field.IsPrivate)
                return inside;
            var sameAssembly = field.Module.Assembly == caller.Module.Assembly;
            // Code inside the declaring type counts as family even without deriving from it.
            var family = inside || caller.DeclaringType.DerivesFrom(field.DeclaringType, false);
            if (field.IsAssembly)
                return sameAssembly;
            if (field.IsFamilyAndAssembly)
                return sameAssembly && family;
            if (field.IsFamilyOrAssembly)
                return sameAssembly || family;
            // What remains is family (protected) or public.
            return family || field.IsPublic;
        }

        internal static VariableDefinition GetLocal(this Instruction ins, MethodBody body)
        {
            var code = ins.OpCode.Code;
            // Relies on the short forms being consecutive codes; e.g. stloc.2 gives Variables[2].
            // Other forms carry the VariableDefinition as operand.
            if (code >= Code.Ldloc_0 && code <= Code.Ldloc_3)
                return body.Variables[code - Code.Ldloc_0];
            if (code >= Code.Stloc_0 && code <= Code.Stloc_3)
                return body.Variables[code - Code.Stloc_0];
            return ins.Operand as VariableDefinition;
        }

        internal static ParameterDefinition GetParameter(this Instruction ins, MethodBody body)
        {
            // Only ldarg.0 to ldarg.3 carry an implicit index; everything else carries its
            // ParameterDefinition as operand or gives null.
            var index = ins.OpCode.Code - Code.Ldarg_0;
            if (index < 0 || index > 3)
                return ins.Operand as ParameterDefinition;
            if (!body.Method.HasThis)
                return body.Method.Parameters[index];
            // With an implicit this, ldarg.0 is this and ldarg.2 is Parameters[1].
            return index == 0 ? body.ThisParameter : body.Method.Parameters[index - 1];
        }

        // -1 for the instructions that empty the stack (leave).
        internal static int PopCount(this Instruction ins, MethodDefinition method)
        {
            var op = ins.OpCode;
            if (op.Code == Code.Ret)
                return IsVoid(method.ReturnType) ? 0 : 1;
            if (op.StackBehaviourPop == StackBehaviour.Varpop)
            {
                var signature = (IMethodSignature)ins.Operand;
                // Arguments, plus this for an instance call (newobj creates it rather than popping
                // it, and an explicit this is already among the parameters), plus the function
                // pointer for calli; e.g. an instance call with two parameters pops 3.
                return signature.Parameters.Count + (signature.HasThis && !signature.ExplicitThis && op.Code != Code.Newobj ? 1 : 0) + (op.Code == Code.Calli ? 1 : 0);
            }
            var name = op.StackBehaviourPop.ToString();
            // Other behaviours are named by their popped parts, e.g. Pop1_pop1 splits into 2 and
            // Popi_popi_popi into 3.
            return name == "PopAll" ? -1 : name == "Pop0" ? 0 : name.Split('_').Length;
        }

        internal static int PushCount(this Instruction ins)
        {
            var push = ins.OpCode.StackBehaviourPush;
            if (push == StackBehaviour.Varpush)
                return IsVoid(((IMethodSignature)ins.Operand).ReturnType) ? 0 : 1;
            // Only Push1_push1 (dup) pushes two.
            return push == StackBehaviour.Push0 ? 0 : push == StackBehaviour.Push1_push1 ? 2 : 1;
        }

        private static bool IsVoid(TypeReference type)
        {
            // Strips modreq and modopt wrappers, so a modified void still counts as void.
            return type is IModifierType modified ? IsVoid(modified.ElementType) : type.MetadataType == MetadataType.Void;
        }
    }

    public class SmartILProcessor
    {
        private readonly MethodBody _body;

        internal SmartILProcessor(MethodBody body)
        {
            _body = body;
        }

        // The old handlers cannot describe the new instructions, so they go with them.
        public void ReplaceBody(ReplacementInstruction[] instructions)
        {
            _body.ExceptionHandlers.Clear();
            _body.GetILProcessor().Clear();
            foreach (var instruction in instructions)
                _body.Instructions.Add(instruction.Create());
            // Picks short forms for the new instructions.
            _body.OptimizeMacros();
        }
    }
}
