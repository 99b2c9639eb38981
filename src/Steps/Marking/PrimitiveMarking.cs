/*
 * Keeps primitive types that IL refers to only implicitly through opcodes. Processing the Boolean
 * type also marks SByte. Each method body is scanned so that every load, store or conversion
 * opcode with a fixed primitive target marks that primitive from the declaring module's type
 * system.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Tasks;
using Unity.Cecil.Visitor;

namespace AlreTro.Steps.Marking
{
    public class PrimitiveMarking : BaseMarkStepExtension
    {
        public PrimitiveMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // SByte is taken from the type system of the module that defines the Boolean type.
            if (type.MetadataType == MetadataType.Boolean)
                MarkType(type.Module.TypeSystem.SByte);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // Methods without a body have no IL to scan.
            if (!method.HasBody)
                return;

            var typeSystem = method.DeclaringType.Module.TypeSystem;

            foreach (var instruction in method.Body.Instructions)
            {
                // Every opcode handled below takes no operand, so any instruction with an operand
                // is skipped before the switch.
                if (instruction.OpCode.OperandType != OperandType.InlineNone)
                    continue;

                var typeUsed = TypeUsedInConvOpcode(typeSystem, instruction);
                if (typeUsed != null)
                    MarkType(typeUsed);
            }
        }

        /// <summary>
        /// Maps an opcode to the primitive it reads, writes or produces, or to null when it has no
        /// fixed primitive; for example conv.ovf.u2 gives UInt16 and stind.r8 gives Double.
        /// </summary>
        private TypeReference TypeUsedInConvOpcode(TypeSystem typeSystem, Instruction instruction)
        {
            // Keep primitive types that are used as target of the following instructions.
            var opCode = instruction.OpCode;
            switch (opCode.Code)
            {
                case Code.Ldind_I1:
                case Code.Stind_I1:
                case Code.Conv_I1:
                case Code.Conv_Ovf_I1_Un:
                case Code.Conv_Ovf_I1:
                    return typeSystem.SByte;
                case Code.Ldind_U1:
                case Code.Conv_Ovf_U1_Un:
                case Code.Conv_Ovf_U1:
                case Code.Conv_U1:
                    return typeSystem.Byte;
                case Code.Ldind_I2:
                case Code.Stind_I2:
                case Code.Conv_I2:
                case Code.Conv_Ovf_I2_Un:
                case Code.Conv_Ovf_I2:
                    return typeSystem.Int16;
                case Code.Ldind_U2:
                case Code.Conv_Ovf_U2_Un:
                case Code.Conv_Ovf_U2:
                case Code.Conv_U2:
                    return typeSystem.UInt16;
                case Code.Ldind_I4:
                case Code.Stind_I4:
                case Code.Conv_I4:
                case Code.Conv_Ovf_I4_Un:
                case Code.Conv_Ovf_I4:
                    return typeSystem.Int32;
                case Code.Ldind_U4:
                case Code.Conv_U4:
                case Code.Conv_Ovf_U4_Un:
                // ldlen is grouped with the unsigned 32-bit opcodes, so a method reading an array
                // length keeps UInt32.
                case Code.Ldlen:
                case Code.Conv_Ovf_U4:
                    return typeSystem.UInt32;
                case Code.Ldind_I8:
                case Code.Stind_I8:
                case Code.Conv_I8:
                case Code.Conv_Ovf_I8_Un:
                case Code.Conv_Ovf_I8:
                    return typeSystem.Int64;
                case Code.Conv_U8:
                case Code.Conv_Ovf_U8_Un:
                case Code.Conv_Ovf_U8:
                    return typeSystem.UInt64;
                case Code.Ldind_R4:
                case Code.Stind_R4:
                case Code.Conv_R4:
                    return typeSystem.Single;
                case Code.Ldind_R8:
                case Code.Stind_R8:
                case Code.Conv_R8:
                // conv.r.un is grouped with the 64-bit float opcodes and keeps Double.
                case Code.Conv_R_Un:
                    return typeSystem.Double;
                // Native-sized integer opcodes map to IntPtr, and their unsigned forms below map
                // to UIntPtr.
                case Code.Ldind_I:
                case Code.Conv_Ovf_I_Un:
                case Code.Conv_I:
                case Code.Conv_Ovf_I:
                    return typeSystem.IntPtr;
                case Code.Conv_Ovf_U_Un:
                case Code.Conv_Ovf_U:
                case Code.Conv_U:
                    return typeSystem.UIntPtr;
                // Any other operand-free opcode, such as add or ret, yields null and marks
                // nothing.
                default:
                    break;
            }
            return null;
        }
    }
}
