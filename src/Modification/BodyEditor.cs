/*
 * Edits queued through the editor are applied together by Apply: it writes first replacements into
 * the existing instructions, maps every branch and handler boundary through a table of surviving
 * instructions, and checks stack depths over the new sequence. Only after that check do the
 * instruction and handler collections change. Before it, the body changes only through opcode and
 * operand writes and macro simplification, which the catch block undoes. After a successful Apply
 * the inspector's cached analyses are dropped, so later queries see the new body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
    // Queues edits and applies them all at once. A branch or handler boundary on a removed instruction
    // moves to the next instruction kept; a handler whose try or handler range is gone is dropped. An
    // edit that would leave the stack unbalanced is aborted with the body as it was.
    public class BodyEditor : IDisposable
    {
        private readonly BodyInspector _inspector;
        /// <summary>
        /// A set, so removing an instruction twice is harmless.
        /// </summary>
        private readonly HashSet<Instruction> _removed = new HashSet<Instruction>();
        /// <summary>
        /// Keyed by the instruction replaced; a later Replace of the same instruction overwrites
        /// the earlier one.
        /// </summary>
        private readonly Dictionary<Instruction, ReplacementInstruction[]> _replaced = new Dictionary<Instruction, ReplacementInstruction[]>();
        private readonly List<FieldDefinition> _madePublic = new List<FieldDefinition>();

        internal BodyEditor(BodyInspector inspector)
        {
            _inspector = inspector;
        }

        // The first opcode takes the instruction's place, so branches to it stay; the others follow it.
        public void Replace(Instruction ins, params OpCode[] opCodes)
        {
            _replaced[ins] = opCodes.Select(o => new ReplacementInstruction(o, null)).ToArray();
        }

        public void Replace(Instruction ins, ReplacementInstruction replacement)
        {
            _replaced[ins] = new[] { replacement };
        }

        public void Remove(Instruction ins)
        {
            _removed.Add(ins);
        }

        public void RemoveInstructionCollection(IEnumerable<Instruction> instructions)
        {
            _removed.UnionWith(instructions);
        }

        // From start up to, not including, end.
        public void RemoveRange(Instruction start, Instruction end)
        {
            // A null end removes everything from start to the end of the body.
            for (var ins = start; ins != end; ins = ins.Next)
                _removed.Add(ins);
        }

        public void RemoveRange(InstructionRange range)
        {
            _removed.UnionWith(range.Sequence);
        }

        // first..last becomes the single instruction opCode, in first's place.
        public void ReduceRange(Instruction first, Instruction last, OpCode opCode)
        {
            Replace(first, opCode);
            // This drops everything after first up to and including last; e.g. for a run a b c, b
            // and c are removed and a takes the new opcode.
            RemoveRange(first.Next, last.Next);
        }

        public void MakePublic(FieldDefinition field)
        {
            _madePublic.Add(field);
        }

        public void Dispose()
        {
        }

        public PassResult Apply()
        {
            // Nothing queued: the body is left untouched.
            if (_removed.Count == 0 && _replaced.Count == 0 && _madePublic.Count == 0)
                return PassResult.NoneAvailable;

            var body = _inspector.Body;
            // Checked before any change, so this abort needs no undo.
            if (_madePublic.Any(f => !_inspector.Pass.IsLinked(f.Module.Assembly)))
                throw new AbortedEditException("A field of an assembly that is not linked cannot be made public");
            var old = body.Instructions.ToArray();
            // Opcode and operand are the only instruction state changed before the stack check, so
            // this snapshot is enough to undo it.
            var saved = old.Select(i => (i.OpCode, i.Operand)).ToArray();
            var list = new List<Instruction>();
            Instruction[][] handlers;
            try
            {
                // Replacements of removed instructions are ignored. The first replacement goes
                // into the existing Instruction object, so branches and handlers pointing at it
                // stay valid.
                foreach (var pair in _replaced.Where(p => !_removed.Contains(p.Key)))
                {
                    pair.Key.OpCode = pair.Value[0].OpCode;
                    pair.Key.Operand = pair.Value[0].Operand;
                    // A prefix cannot stay in front of what is no longer a call.
                    for (var p = pair.Key.Previous; p != null && p.OpCode.OpCodeType == OpCodeType.Prefix && pair.Key.OpCode.FlowControl != FlowControl.Call; p = p.Previous)
                        _removed.Add(p);
                }
                // Turns short and macro forms into long ones, so branches whose distance changes
                // stay encodable; OptimizeMacros picks short forms again at the end.
                body.SimplifyMacros();

                var next = new Dictionary<Instruction, Instruction>();
                Instruction kept = null;
                for (var i = old.Length - 1; i >= 0; i--)
                    next[old[i]] = kept = _removed.Contains(old[i]) ? kept : old[i];
                // A null boundary, such as the FilterStart of a non-filter handler, stays null.
                Instruction Map(Instruction ins) => ins == null ? null : next[ins];
                // A branch whose target and everything after it are removed has nowhere to go, so
                // the whole edit aborts.
                Instruction Target(Instruction ins) => Map(ins) ?? throw new AbortedEditException("A branch of " + body.Method.FullName + " would lose its target");

                // The new order is the kept instructions in their old order, each replaced one
                // followed by instructions created from its remaining replacements.
                foreach (var ins in old.Where(i => !_removed.Contains(i)))
                {
                    list.Add(ins);
                    if (_replaced.TryGetValue(ins, out var replacements))
                        list.AddRange(replacements.Skip(1).Select(r => r.Create()));
                }
                foreach (var ins in list)
                {
                    if (ins.Operand is Instruction target)
                        ins.Operand = Target(target);
                    else if (ins.Operand is Instruction[] targets)
                        ins.Operand = targets.Select(Target).ToArray();
                }
                handlers = body.ExceptionHandlers.Select(h => new[] { Map(h.TryStart), Map(h.TryEnd), Map(h.HandlerStart), Map(h.HandlerEnd), Map(h.FilterStart) })
                    .Select(h => h[0] == h[1] || h[2] == h[3] || h[4] == h[2] ? null : h).ToArray();
                // handlers holds one entry per original handler, so index i still pairs each
                // bounds array with its handler's type.
                var live = body.ExceptionHandlers.Select((h, i) => (h.HandlerType, Bounds: handlers[i])).Where(h => h.Bounds != null);
                if (!IsBalanced(list, live, body.Method))
                    throw new AbortedEditException("An edit would unbalance the stack of " + body.Method.FullName);
            }
            catch
            {
                // The collections were not touched yet, so restoring opcodes and operands,
                // including those of removed prefixes, leaves the body as it was.
                for (var i = 0; i < old.Length; i++)
                    (old[i].OpCode, old[i].Operand) = saved[i];
                throw;
            }

            // Removing leaves the kept instructions in order; the walk then inserts each created
            // follow-up where the body differs from the list.
            foreach (var ins in old.Where(_removed.Contains))
                body.Instructions.Remove(ins);
            for (var i = 0; i < list.Count; i++)
                if (i == body.Instructions.Count || body.Instructions[i] != list[i])
                    body.Instructions.Insert(i, list[i]);
            // Backwards, so RemoveAt does not shift the handlers still to visit and handlers[i]
            // keeps pointing at its own handler.
            for (var i = handlers.Length - 1; i >= 0; i--)
            {
                var handler = body.ExceptionHandlers[i];
                if (handlers[i] == null)
                {
                    body.ExceptionHandlers.RemoveAt(i);
                    continue;
                }
                handler.TryStart = handlers[i][0];
                handler.TryEnd = handlers[i][1];
                handler.HandlerStart = handlers[i][2];
                handler.HandlerEnd = handlers[i][3];
                handler.FilterStart = handlers[i][4];
            }
            // Only reached once the edit passed, so an aborted edit leaves visibility unchanged.
            foreach (var field in _madePublic)
                field.IsPublic = true;
            body.OptimizeMacros();
            // The scan and evaluators describe the old body and must be rebuilt.
            _inspector.ResetOnBodyChanged();
            return PassResult.Modified;
        }

        // Depths must agree wherever paths meet, never drop below zero, and be zero at ret.
        private static bool IsBalanced(List<Instruction> list, IEnumerable<(ExceptionHandlerType Type, Instruction[] Bounds)> handlers, MethodDefinition method)
        {
            var index = new Dictionary<Instruction, int>();
            for (var i = 0; i < list.Count; i++)
                index[list[i]] = i;
            var depths = new int?[list.Count];
            var work = new Stack<(int At, int Depth)>();
            // Entry point, with an empty stack.
            work.Push((0, 0));
            foreach (var (type, bounds) in handlers)
            {
                // A catch or filter handler starts with the exception object on the stack, a
                // finally or fault with none.
                work.Push((index[bounds[2]], type == ExceptionHandlerType.Catch || type == ExceptionHandlerType.Filter ? 1 : 0));
                if (bounds[4] != null)
                    work.Push((index[bounds[4]], 1));
            }
            while (work.Count > 0)
            {
                var (at, depth) = work.Pop();
                // Falling off the end of the list fails.
                if (at >= list.Count)
                    return false;
                if (depths[at] != null)
                {
                    // Each instruction is walked once; a later path only has its depth compared.
                    if (depths[at] != depth)
                        return false;
                    continue;
                }
                depths[at] = depth;
                var ins = list[at];
                var pops = ins.PopCount(method);
                // PopAll instructions (PopCount -1) empty the stack; e.g. depth 2 before add pops
                // 2 to 0, then the push makes 1.
                depth = pops < 0 ? 0 : depth - pops;
                if (depth < 0 || ins.OpCode.Code == Code.Ret && depth != 0)
                    return false;
                depth += ins.PushCount();
                if (ins.Operand is Instruction target)
                    work.Push((index[target], depth));
                foreach (var branch in ins.Operand as Instruction[] ?? new Instruction[0])
                    work.Push((index[branch], depth));
                var flow = ins.OpCode.FlowControl;
                // Only these three flow kinds never go on to the next instruction.
                if (flow != FlowControl.Branch && flow != FlowControl.Return && flow != FlowControl.Throw)
                    work.Push((at + 1, depth));
            }
            return true;
        }
    }
}
