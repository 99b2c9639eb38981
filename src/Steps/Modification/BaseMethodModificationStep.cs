/*
 * Base for a step that rewrites one method body within a modification pass. Run stores the pass
 * and a fresh BodyInspector for the body, then calls Process, so Inspector, Edit and
 * EnqueueUnprocessedCalls only refer to the current method during that call.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
	public abstract class BaseMethodModificationStep
	{
		private IModificationPass _pass;
		private BodyInspector _inspector;

		public abstract Feature AssociatedFeature { get; }

		protected IBodyInspector Inspector => _inspector;

		internal PassResult Run(MethodDefinition method, ModificationPass pass)
		{
			_pass = pass;
			_inspector = new BodyInspector(method.Body, pass);
			return Process(method);
		}

		protected BodyEditor Edit()
		{
			return new BodyEditor(_inspector);
		}

		// True when some callee could still be simplified: the pass runs those first, then this method again.
		protected bool EnqueueUnprocessedCalls(MethodDefinition method, KnowableCallInstruction[] calls)
		{
			// Distinct makes a callee that is called several times count once. Only callees the
			// pass says it can still process are passed on.
			var pending = calls.Select(c => c.Known).Distinct().Where(_pass.CouldBeProcessedFurther).ToArray();
			if (pending.Length == 0)
				return false;
			_pass.ReenqueueAfter(method, pending);
			return true;
		}

		protected bool AllowedToRemoveCall(KnowableCallInstruction call)
		{
			// A call may be removed only if its callee is not NoInlining and the call does not run
			// a static constructor, since dropping it could change when that constructor runs.
			return !call.Known.NoInlining && !Inspector.StaticConstructorAnalyzer.CallRunsStaticConstructor(call);
		}

		// Removes the locals no instruction uses.
		protected virtual PassResult Process(MethodDefinition method)
		{
			var body = method.Body;
			var used = body.Instructions.Select(i => i.GetLocal(body)).ToList();
			var unused = body.Variables.Where(v => !used.Contains(v)).ToArray();
			if (unused.Length == 0)
				return PassResult.NoneAvailable;
			// SimplifyMacros rewrites short forms such as ldloc.0 to forms that name the variable,
			// so removing variables cannot shift the indices those short forms encode.
			// OptimizeMacros then shortens them again against the new list.
			body.SimplifyMacros();
			foreach (var variable in unused)
				body.Variables.Remove(variable);
			body.OptimizeMacros();
			return PassResult.Modified;
		}
	}
}
