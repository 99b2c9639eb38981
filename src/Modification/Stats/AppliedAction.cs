/*
 * Records as plain strings what a modification action worked on: its name, the instructions it
 * saw, the replacement instructions it put in place, and the exception handlers. The
 * StatsExtensions methods turn Cecil instruction and handler collections and replacement arrays
 * into those strings.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal abstract class BaseAppliedAction
    {
        protected BaseAppliedAction(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    // What an action saw and put in place, as text.
    internal class AppliedAction : BaseAppliedAction
    {
        public AppliedAction(IModificationAction action, string[] instructions, string[] replacements, string[] handlers) : base(action.Name)
        {
            Instructions = instructions;
            Replacements = replacements;
            Handlers = handlers;
        }

        public string[] Instructions { get; }
        public string[] Replacements { get; }
        public string[] Handlers { get; }
    }

    internal static class StatsExtensions
    {
        public static IEnumerable<string> ToStats(this Collection<Instruction> instructions) => instructions.Select(i => i.ToString());
        /// <summary>
        /// Because the operand is joined by string concatenation, a null operand yields the opcode
        /// name followed by a single space.
        /// </summary>
        public static IEnumerable<string> ToStats(this ReplacementInstruction[] instructions) => instructions.Select(i => i.OpCode.Name + " " + i.Operand);
        /// <summary>
        /// Each handler is identified only by its type and its try and handler start instructions;
        /// the end instructions are not included.
        /// </summary>
        public static IEnumerable<string> ToStats(this Collection<ExceptionHandler> handlers) => handlers.Select(h => $"{h.HandlerType} {h.TryStart} {h.HandlerStart}");
    }
}
