/*
 * Walks a run of instructions through their Next links and tests membership by body position,
 * using a position index handed in by the caller, such as BodyScan's.
 */
using System.Collections.Generic;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Branching
{
    // Start to End, both included, in body order.
    public class InstructionRange
    {
        private readonly IDictionary<Instruction, int> _index;

        public InstructionRange(Instruction start, Instruction end, IDictionary<Instruction, int> index)
        {
            Start = start;
            End = end;
            _index = index;
        }

        public Instruction Start { get; }
        public Instruction End { get; }

        public IEnumerable<Instruction> Sequence
        {
            get
            {
                // Start is always yielded, so a range is never empty; End must lie at or after
                // Start.
                for (var ins = Start; ; ins = ins.Next)
                {
                    yield return ins;
                    if (ins == End)
                        yield break;
                }
            }
        }

        public bool Contains(Instruction ins)
        {
            // An instruction missing from the index, such as one added after the scan, counts as
            // outside.
            return _index.TryGetValue(ins, out var at) && at >= _index[Start] && at <= _index[End];
        }
    }
}
