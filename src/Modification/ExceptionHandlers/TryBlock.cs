/*
 * Groups the exception handlers that share one try range, as BodyScan builds them, each paired
 * with its inclusive range, and answers questions about the group's shape: which handlers catch,
 * whether it has a finally, whether the try or the finally holds only nops, and how groups nest
 * inside each other.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.ExceptionHandlers
{
    public class BetterExceptionHandler
    {
        public BetterExceptionHandler(ExceptionHandler handler, InstructionRange range)
        {
            Handler = handler;
            Range = range;
        }

        public ExceptionHandler Handler { get; }
        public InstructionRange Range { get; }
    }

    // The handlers that share one try range.
    public class TryBlock
    {
        private readonly BetterExceptionHandler[] _handlers;
        private readonly bool _endsEnclosingTry;

        public TryBlock(InstructionRange tryRange, InstructionRange entireRange, BetterExceptionHandler[] handlers, IEnumerable<ExceptionHandler> allHandlers)
        {
            TryRange = tryRange;
            EntireRange = entireRange;
            _handlers = handlers;
            // True when some handler's try ends right after this scope, i.e. the scope is the last
            // thing in an enclosing try.
            _endsEnclosingTry = allHandlers.Any(h => h.TryEnd == entireRange.End.Next);
        }

        public InstructionRange TryRange { get; }
        public InstructionRange EntireRange { get; }

        /// <summary>
        /// Filter handlers count as catches.
        /// </summary>
        public IEnumerable<BetterExceptionHandler> Catches => _handlers.Where(h => h.Handler.HandlerType == ExceptionHandlerType.Catch || h.Handler.HandlerType == ExceptionHandlerType.Filter);
        public BetterExceptionHandler Finally => _handlers.FirstOrDefault(h => h.Handler.HandlerType == ExceptionHandlerType.Finally);
        /// <summary>
        /// Catches that hold only nop, pop and rethrow.
        /// </summary>
        public IEnumerable<BetterExceptionHandler> RethrownOnlyCatches => Catches.Where(c => c.Range.Sequence.All(i => i.IsNoOp() || i.OpCode.Code == Code.Pop || i.OpCode.Code == Code.Rethrow));

        public bool TryEndsWithLeave => TryRange.End.IsLeave();
        // Only catches, which an empty try never reaches; dropping the whole scope must land where the
        // closing leave did, unless the scope ends on the last leave of an enclosing try.
        public bool HasCatches => Catches.Count() == _handlers.Length;
        /// <summary>
        /// The try may hold nops and its closing leave; e.g. try { nop; leave L } with L right
        /// after the last handler qualifies.
        /// </summary>
        public bool HasEmptyTry => TryEndsWithLeave && TryRange.Sequence.All(i => i.IsNoOp() || i == TryRange.End) && (TryRange.End.Operand == EntireRange.End.Next || _endsEnclosingTry);
        public bool HasEmptyFinally => _handlers.Length == 1 && Finally != null && Finally.Range.Sequence.All(i => i.IsNoOp() || i.OpCode.Code == Code.Endfinally)
            && (!TryEndsWithLeave || TryRange.End.Operand == EntireRange.End.Next);

        public bool Contains(Instruction ins) => EntireRange.Contains(ins);
        /// <summary>
        /// Nesting is judged by containment of both the try start and the scope end, using the
        /// outer block's index.
        /// </summary>
        public IEnumerable<TryBlock> InnerBlocks(TryBlock[] blocks) => blocks.Where(b => b != this && Contains(b.TryRange.Start) && Contains(b.EntireRange.End));
        public IEnumerable<TryBlock> OuterBlocks(TryBlock[] blocks) => blocks.Where(b => b != this && b.Contains(TryRange.Start) && b.Contains(EntireRange.End));
        public bool InnerOrOuter(TryBlock block) => InnerBlocks(new[] { block }).Any() || OuterBlocks(new[] { block }).Any();
    }
}
