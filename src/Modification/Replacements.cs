/*
 * Models IL edits made with Mono.Cecil and decides comparisons between constants.
 * ReplacementInstruction holds an opcode and operand and builds fresh instructions from them.
 * ReplacementMethodCall pairs a method definition with such an instruction, and its field variant
 * also carries the resolved field and a flag for making it public. CallInstruction and
 * KnowableCallInstruction wrap a call instruction together with its resolved target. LdcComparison
 * compares the values pushed by two constant-load instructions. AbortedEditException carries only
 * a message.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class AbortedEditException : Exception
    {
        public AbortedEditException(string message) : base(message)
        {
        }
    }

    public class ReplacementInstruction
    {
        /// <summary>
        /// No check is made here that the operand fits the opcode; a mismatched pair is stored as
        /// given.
        /// </summary>
        public ReplacementInstruction(OpCode opCode, object operand)
        {
            OpCode = opCode;
            Operand = operand;
        }

        public OpCode OpCode { get; }
        public object Operand { get; }

        /// <summary>
        /// Starting from a nop and then overwriting OpCode and Operand avoids the typed
        /// Instruction.Create overloads, each of which demands one specific operand type. Each call
        /// returns a new Instruction, so one replacement can be inserted at several places.
        /// </summary>
        internal Instruction Create()
        {
            var instruction = Instruction.Create(OpCodes.Nop);
            instruction.OpCode = OpCode;
            instruction.Operand = Operand;
            return instruction;
        }
    }

    public class ReplacementMethodCall
    {
        /// <summary>
        /// Only the opcode and operand of calleeLoad are read, once, here; the instruction object
        /// itself is not kept.
        /// </summary>
        public ReplacementMethodCall(MethodDefinition callee, Instruction calleeLoad) : this(callee, new ReplacementInstruction(calleeLoad.OpCode, calleeLoad.Operand))
        {
        }

        protected ReplacementMethodCall(MethodDefinition callee, ReplacementInstruction replacementInstruction)
        {
            Method = callee;
            ReplacementInstruction = replacementInstruction;
        }

        public MethodDefinition Method { get; }
        public ReplacementInstruction ReplacementInstruction { get; }
    }

    public class ReplacementMethodCallForField : ReplacementMethodCall
    {
        /// <summary>
        /// The replacement instruction uses callerSideField, the reference as the caller writes it,
        /// while resolvedField keeps the definition that reference resolves to.
        /// </summary>
        public ReplacementMethodCallForField(MethodDefinition known, OpCode fieldOpCode, FieldDefinition resolvedField, FieldReference callerSideField, bool makePublic)
            : base(known, new ReplacementInstruction(fieldOpCode, callerSideField))
        {
            ResolvedFieldDefinition = resolvedField;
            MakePublic = makePublic;
        }

        public FieldDefinition ResolvedFieldDefinition { get; }
        public bool MakePublic { get; }
    }

    public class CallInstruction
    {
        public CallInstruction(Instruction instruction)
        {
            Instruction = instruction;
        }

        public Instruction Instruction { get; }
        /// <summary>
        /// The cast throws InvalidCastException when the wrapped instruction's operand is not a
        /// MethodReference.
        /// </summary>
        public MethodReference Method => (MethodReference)Instruction.Operand;
    }

    // A call whose target is known statically: a direct call, or a callvirt nothing can override.
    public class KnowableCallInstruction
    {
        public KnowableCallInstruction(Instruction instruction, MethodDefinition known)
        {
            CallInstruction = new CallInstruction(instruction);
            Known = known;
        }

        public CallInstruction CallInstruction { get; }
        public MethodReference Original => CallInstruction.Method;
        public MethodDefinition Known { get; }
    }

    public static class LdcComparison
    {
        /// <summary>
        /// Operand kinds do not matter, only values: ldc.i4.s 5 equals ldc.i4.5 because both reduce
        /// to the long 5.
        /// </summary>
        public static bool EvaluateEquals(Instruction left, Instruction right) => Value(left) == Value(right);
        public static bool EvaluateGreaterThan(Instruction left, Instruction right) => Value(left) > Value(right);
        /// <summary>
        /// For ldc.i4.m1 against ldc.i4.1, the signed test -1 &gt; 1 is false, while the unsigned
        /// one compares 4294967295 &gt; 1 and is true.
        /// </summary>
        public static bool EvaluateGreaterThanUnsigned(Instruction left, Instruction right) => Unsigned(left) > Unsigned(right);
        public static bool EvaluateLessThan(Instruction left, Instruction right) => Value(left) < Value(right);
        public static bool EvaluateLessThanUnsigned(Instruction left, Instruction right) => Unsigned(left) < Unsigned(right);

        private static long Value(Instruction ldc)
        {
            // An sbyte operand comes from ldc.i4.s, an int from ldc.i4 and a long from ldc.i8. The
            // short forms carry no operand and fall to default, where ldc.i4.3 gives 3 and
            // ldc.i4.m1, just before ldc.i4.0 in the Code enum, gives -1.
            switch (ldc.Operand)
            {
                case sbyte value:
                    return value;
                case int value:
                    return value;
                case long value:
                    return value;
                default:
                    return ldc.OpCode.Code - Code.Ldc_I4_0;
            }
        }

        // A 32-bit constant compares as uint, a 64-bit one as ulong.
        private static ulong Unsigned(Instruction ldc) => ldc.OpCode.Code == Code.Ldc_I8 ? (ulong)Value(ldc) : (uint)Value(ldc);
    }
}
