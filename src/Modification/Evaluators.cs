using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace AlreTro.Modification
{
    public class CallEvaluator
    {
        private readonly MethodBody _body;
        private readonly IModificationPass _pass;

        public CallEvaluator(MethodBody body, IModificationPass pass)
        {
            _body = body;
            _pass = pass;
        }

        // Calls to methods the pass may simplify too; a callvirt only when nothing can override its target.
        public IEnumerable<KnowableCallInstruction> AllNonEmptyKnowableCallsToOtherMethods()
        {
            foreach (var ins in _body.Instructions)
            {
                if (ins.OpCode.Code != Code.Call && ins.OpCode.Code != Code.Callvirt)
                    continue;
                var known = ((MethodReference)ins.Operand).Resolve();
                if (known != null && known != _body.Method && _pass.IsLinkableMethod(known) && known.Body.Instructions.Count > 0
                    && (ins.OpCode.Code == Code.Call || !known.IsVirtual || known.IsFinal || known.DeclaringType.IsSealed))
                    yield return new KnowableCallInstruction(ins, known);
            }
        }
    }

    public class BranchEvaluator
    {
        private readonly HashSet<Instruction> _entries;

        public BranchEvaluator(MethodBody body, BodyScan scan)
        {
            _entries = new HashSet<Instruction>(scan.Branches.SelectMany(b => b.Operand as Instruction[] ?? new[] { (Instruction)b.Operand }));
            _entries.UnionWith(body.ExceptionHandlers.SelectMany(h => new[] { h.TryStart, h.TryEnd, h.HandlerStart, h.HandlerEnd, h.FilterStart }).Where(i => i != null));
        }

        // Whether control can reach an instruction after first, up to last, other than from first.
        public bool AnyEnteredAfter(Instruction first, Instruction last)
        {
            for (var ins = first; ins != last;)
            {
                ins = ins.Next;
                if (_entries.Contains(ins))
                    return true;
            }
            return false;
        }
    }

    public class StaticConstructorAnalyzer
    {
        private readonly MethodDefinition _caller;

        public StaticConstructorAnalyzer(MethodDefinition caller)
        {
            _caller = caller;
        }

        // A static method, or any method of a value type, runs the precise (not beforefieldinit) static
        // constructor of its type first, unless the caller is in that type, which has run it already.
        public bool CallRunsStaticConstructor(KnowableCallInstruction call)
        {
            var type = call.Known.DeclaringType;
            return type.GetStaticConstructor() != null && !type.IsBeforeFieldInit && (call.Known.IsStatic || type.IsValueType) && type != _caller.DeclaringType;
        }
    }

    public class SideEffectEvaluator
    {
        private static readonly HashSet<string> Pure = new HashSet<string>("nop dup ldnull ldstr ldftn ldtoken sizeof add sub mul and or xor not neg shl shr shr.un ceq cgt cgt.un clt clt.un".Split(' '));

        // Anything that may throw, allocate, run a static constructor or write counts.
        public bool CouldHaveSideEffects(Instruction ins)
        {
            var name = ins.OpCode.Name;
            return !(Pure.Contains(name) || name.StartsWith("ldc.") || name.StartsWith("ldloc") || name.StartsWith("ldarg") || name.StartsWith("conv.") && !name.Contains("ovf"));
        }
    }
}
