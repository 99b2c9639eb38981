/*
 * Gives the modification steps analyses of one method body and the pass it belongs to. BodyScan
 * indexes the body once: each instruction's position, its branches, which instructions read or
 * write each local or parameter, and which slots have their address taken. BodyEditor calls
 * ResetOnBodyChanged after applying an edit, so the next query rebuilds from the new instructions.
 * StaticConstructorAnalyzer and SideEffectEvaluator are created anew on each access.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    // Everything is worked out on first use and forgotten when the body changes.
    public class BodyInspector : IBodyInspector, IResetOnBodyChanged
    {
        private BodyScan _scan;
        private StackEvaluator _stackEvaluator;
        private CallEvaluator _callEvaluator;
        private BranchEvaluator _branchEvaluator;

        public BodyInspector(MethodBody body, ModificationPass pass)
        {
            Body = body;
            Pass = pass;
        }

        public MethodBody Body { get; }
        internal ModificationPass Pass { get; }
        public BodyScan Scan => _scan ??= new BodyScan(Body);
        public StackEvaluator StackEvaluator => _stackEvaluator ??= new StackEvaluator(this);
        public CallEvaluator CallEvaluator => _callEvaluator ??= new CallEvaluator(Body, Pass);
        /// <summary>
        /// BranchEvaluator is built on the same cached Scan.
        /// </summary>
        public BranchEvaluator BranchEvaluator => _branchEvaluator ??= new BranchEvaluator(Body, Scan);
        public StaticConstructorAnalyzer StaticConstructorAnalyzer => new StaticConstructorAnalyzer(Body.Method);
        public SideEffectEvaluator SideEffectEvaluator => new SideEffectEvaluator();

        /// <summary>
        /// Clearing all four makes the next access of each property build it from the current body.
        /// </summary>
        public void ResetOnBodyChanged()
        {
            _scan = null;
            _stackEvaluator = null;
            _callEvaluator = null;
            _branchEvaluator = null;
        }
    }

    public class BodyScan
    {
        private readonly MethodBody _body;
        /// <summary>
        /// Positions in body order, used for ordering and by InstructionRange.Contains.
        /// </summary>
        private readonly Dictionary<Instruction, int> _index = new Dictionary<Instruction, int>();
        private readonly List<Instruction> _branches = new List<Instruction>();
        /// <summary>
        /// Keys are the VariableDefinition or ParameterDefinition objects.
        /// </summary>
        private readonly Dictionary<object, List<Instruction>> _reads = new Dictionary<object, List<Instruction>>();
        private readonly Dictionary<object, List<Instruction>> _writes = new Dictionary<object, List<Instruction>>();
        private readonly HashSet<object> _addressTaken = new HashSet<object>();
        private TryBlock[] _tryBlocks;

        public BodyScan(MethodBody body)
        {
            _body = body;
            foreach (var ins in body.Instructions)
            {
                _index[ins] = _index.Count;
                // Includes leave, which Cecil classes as Branch, and switch, classed as
                // Cond_Branch.
                if (ins.OpCode.FlowControl == FlowControl.Branch || ins.OpCode.FlowControl == FlowControl.Cond_Branch)
                    _branches.Add(ins);
                // A local or else a parameter; instructions touching neither are only indexed.
                var slot = (object)ins.GetLocal(body) ?? ins.GetParameter(body);
                if (slot == null)
                    continue;
                var name = ins.OpCode.Name;
                // An address load marks the slot instead of counting as a read; of the rest, names
                // starting with st (stloc, starg) are writes and all others reads.
                if (name.StartsWith("ldloca") || name.StartsWith("ldarga"))
                    _addressTaken.Add(slot);
                else
                    Add(name.StartsWith("st") ? _writes : _reads, slot, ins);
            }
        }

        public IEnumerable<Instruction> Branches => _branches;
        public IEnumerable<TryBlock> TryBlocks => _tryBlocks ??= FindTryBlocks();

        // Null when the slot's address is taken: it may then be read or written through the address.
        public List<Instruction> WritesFor(Instruction ins) => Slot(_writes, ins);
        public List<Instruction> ReadsFor(Instruction ins) => Slot(_reads, ins);

        public IEnumerable<Instruction> TargetedBy(Instruction ins)
        {
            // Matches a single target or any entry of a switch table, scanning all branches on
            // each call.
            return _branches.Where(b => b.Operand == ins || b.Operand is Instruction[] targets && targets.Contains(ins));
        }

        internal int IndexOf(Instruction ins) => _index[ins];

        private List<Instruction> Slot(Dictionary<object, List<Instruction>> uses, Instruction ins)
        {
            var slot = (object)ins.GetLocal(_body) ?? ins.GetParameter(_body);
            if (slot == null || _addressTaken.Contains(slot))
                return null;
            // An unused slot gets a fresh empty list, so null means only an address-taken slot or
            // an instruction with no slot; a non-empty list is the one the scan keeps, not a copy.
            return uses.TryGetValue(slot, out var list) ? list : new List<Instruction>();
        }

        private static void Add(Dictionary<object, List<Instruction>> uses, object slot, Instruction ins)
        {
            if (!uses.TryGetValue(slot, out var list))
                uses[slot] = list = new List<Instruction>();
            list.Add(ins);
        }

        private TryBlock[] FindTryBlocks()
        {
            var last = _body.Instructions.LastOrDefault();
            // Cecil's ends are exclusive, so the range stops just before them; a null end runs to
            // the last instruction.
            InstructionRange Range(Instruction start, Instruction end) => new InstructionRange(start, end?.Previous ?? last, _index);
            // Handlers with the same TryStart and TryEnd form one TryBlock.
            return _body.ExceptionHandlers.GroupBy(h => (h.TryStart, h.TryEnd)).Select(g =>
            {
                var handlers = g.Select(h => new BetterExceptionHandler(h, Range(h.HandlerStart, h.HandlerEnd))).ToArray();
                // The whole scope ends at the handler end latest in body order; e.g. a catch
                // ending at index 20 and a finally at 30 give 30.
                var end = handlers.Select(h => h.Range.End).OrderBy(IndexOf).Last();
                return new TryBlock(Range(g.Key.TryStart, g.Key.TryEnd), new InstructionRange(g.Key.TryStart, end, _index), handlers, _body.ExceptionHandlers);
            }).ToArray();
        }
    }
}
