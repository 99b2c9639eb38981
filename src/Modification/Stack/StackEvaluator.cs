using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    // A value on the stack with the instructions that computed it; no Producer when they are unknown.
    public class StackItem
    {
        internal static readonly StackItem Unknown = new StackItem(null, null, new List<Instruction>(), true);

        internal StackItem(Instruction producer, Instruction origin, List<Instruction> allInstructions, bool couldHaveSideEffects)
        {
            Producer = producer;
            Origin = origin;
            AllInstructions = allInstructions;
            CouldHaveSideEffects = couldHaveSideEffects;
        }

        public Instruction Producer { get; }
        // The value's source seen through dups.
        public Instruction Origin { get; }
        public List<Instruction> AllInstructions { get; }
        public bool CouldHaveSideEffects { get; }
    }

    public class EvaluationResult
    {
        public StackItem StackItem { get; init; }
        public bool Failed { get; init; }
        public bool LoadCouldHaveSideEffects { get; init; }
        public bool InstructionOtherThanFirstIsTargeted { get; init; }
    }

    public class LegacyValue
    {
        public Instruction ForCompare { get; init; }
        public Instruction ForRemove { get; init; }
    }

    // One entry per operand; a null ForCompare or ForRemove means it may be neither folded nor removed.
    public class LegacyEvaluation
    {
        public List<LegacyValue> Value1 { get; init; }
        public List<LegacyValue> Value2 { get; init; }
        public bool Unknown => Value1.Count == 0 || Value2.Count == 0;
        public bool HasMultipleValues => Value1.Count > 1 || Value2.Count > 1;
    }

    public class CallEvaluation
    {
        public Instruction CallInstructionItself { get; init; }
        public bool Failed { get; init; }
        public bool AnyParameterCouldHaveSideEffects { get; init; }
        public bool ThisCouldHaveSideEffects { get; init; }
        public bool AnyParameterDoesNotHaveInstruction { get; init; }
        public bool ThisHasNoInstruction { get; init; }
        public bool LoadInstructionOtherThanFirstIsTargeted { get; init; }
        public bool ParameterInstructionOtherThanFirstIsTargeted { get; init; }
        public IEnumerable<Instruction> AllLoadInstructions { get; init; }
        public IEnumerable<Instruction> AllThisInstructions { get; init; }
        public IEnumerable<Instruction> AllParameterInstructions { get; init; }
        // Prefixes (constrained., tail.) that belong to the call.
        public IEnumerable<Instruction> MetaInstructions { get; init; }
        public bool HasMetaInstructions => MetaInstructions.Any();
    }

    // Traces the operands of an instruction back along fall-through only: a value that reaches it some
    // other way is unknown, and a branch landing inside a traced span is reported, never walked through.
    public class StackEvaluator
    {
        private readonly IBodyInspector _inspector;

        public StackEvaluator(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        private MethodDefinition Method => _inspector.Body.Method;

        // The instruction as one tree with the values it consumes.
        public EvaluationResult Evaluate(Instruction ins)
        {
            var operands = Operands(ins, ins.PopCount(Method));
            var item = Combine(ins, operands);
            return new EvaluationResult
            {
                StackItem = item,
                Failed = item.Producer == null,
                LoadCouldHaveSideEffects = operands.Any(o => o.CouldHaveSideEffects),
                InstructionOtherThanFirstIsTargeted = item.Producer != null && EnteredAfterFirst(item.AllInstructions, ins),
            };
        }

        // The two operands of a comparison or branch. They fold only when they are exactly the
        // instructions before it, and are removable only when no branch lands among them.
        public LegacyEvaluation LegacyEvaluate(Instruction ins)
        {
            var operands = Operands(ins, 2);
            var all = operands.SelectMany(o => o.AllInstructions).ToList();
            var known = operands.All(o => o.Producer != null) && !EnteredAfterFirst(all, ins);
            var adjacent = known && all.Distinct().Count() == _inspector.Scan.IndexOf(ins) - all.Min(_inspector.Scan.IndexOf);
            var values = operands.Select(o => new List<LegacyValue> { new LegacyValue { ForCompare = adjacent ? o.Origin : null, ForRemove = known ? o.Producer : null } }).ToArray();
            return new LegacyEvaluation { Value1 = values[0], Value2 = values[1] };
        }

        public CallEvaluation EvaluateForCall(KnowableCallInstruction call)
        {
            var ins = call.CallInstruction.Instruction;
            var operands = Operands(ins, ins.PopCount(Method));
            var self = call.CallInstruction.Method.HasThis ? operands.Take(1).ToArray() : new StackItem[0];
            var parameters = operands.Skip(self.Length).ToArray();
            var loads = operands.SelectMany(o => o.AllInstructions).ToList();
            var parameterLoads = parameters.SelectMany(o => o.AllInstructions).ToList();
            var meta = new List<Instruction>();
            for (var p = ins.Previous; p != null && p.OpCode.OpCodeType == OpCodeType.Prefix; p = p.Previous)
                meta.Add(p);
            return new CallEvaluation
            {
                CallInstructionItself = ins,
                Failed = loads.Count != loads.Distinct().Count(),
                AnyParameterCouldHaveSideEffects = parameters.Any(p => p.CouldHaveSideEffects),
                ThisCouldHaveSideEffects = self.Any(s => s.CouldHaveSideEffects),
                AnyParameterDoesNotHaveInstruction = parameters.Any(p => p.Producer == null),
                ThisHasNoInstruction = self.Any(s => s.Producer == null),
                LoadInstructionOtherThanFirstIsTargeted = EnteredAfterFirst(loads, ins),
                ParameterInstructionOtherThanFirstIsTargeted = EnteredAfterFirst(parameterLoads, ins),
                AllLoadInstructions = loads,
                AllThisInstructions = self.SelectMany(s => s.AllInstructions).ToList(),
                AllParameterInstructions = parameterLoads,
                MetaInstructions = meta,
            };
        }

        private bool EnteredAfterFirst(List<Instruction> span, Instruction last)
        {
            return span.Count > 0 && _inspector.BranchEvaluator.AnyEnteredAfter(span.OrderBy(_inspector.Scan.IndexOf).First(), last);
        }

        // The values consumed by ins, deepest first. When both copies made by one dup are consumed
        // together, the lower one stands for the duplicated value itself and the upper one for the dup.
        private StackItem[] Operands(Instruction ins, int count)
        {
            var operands = new StackItem[count];
            for (var depth = 0; depth < count; depth++)
                operands[count - 1 - depth] = ItemAt(ins.Previous, depth);
            for (var i = 0; i + 1 < count; i++)
                if (operands[i].Producer.IsDup() && operands[i + 1].Producer == operands[i].Producer)
                    operands[i] = ItemAt(operands[i].Producer.Previous, 0);
            return operands;
        }

        // The value depth places below the top of the stack right after ins.
        private StackItem ItemAt(Instruction ins, int depth)
        {
            for (; ins != null; ins = ins.Previous)
            {
                var flow = ins.OpCode.FlowControl;
                if (flow == FlowControl.Branch || flow == FlowControl.Return || flow == FlowControl.Throw)
                    break;
                var pushes = ins.PushCount();
                if (depth < pushes)
                {
                    if (!ins.IsDup())
                        return Combine(ins, Operands(ins, ins.PopCount(Method)));
                    // Either copy of a dup alone: removing the dup removes that copy.
                    var duplicated = ItemAt(ins.Previous, 0);
                    return new StackItem(ins, duplicated.Origin, new List<Instruction> { ins }, false);
                }
                var pops = ins.PopCount(Method);
                if (pops < 0)
                    break;
                depth += pops - pushes;
            }
            return StackItem.Unknown;
        }

        private StackItem Combine(Instruction ins, StackItem[] operands)
        {
            if (operands.Any(o => o.Producer == null))
                return StackItem.Unknown;
            var all = operands.SelectMany(o => o.AllInstructions).Append(ins).ToList();
            if (all.Count != all.Distinct().Count())
                return StackItem.Unknown;
            return new StackItem(ins, ins, all, operands.Any(o => o.CouldHaveSideEffects) || _inspector.SideEffectEvaluator.CouldHaveSideEffects(ins));
        }
    }
}
