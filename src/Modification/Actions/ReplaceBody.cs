/*
 * An action that replaces a method's whole body with a prepared list of replacement instructions.
 * It keeps a body so that CaptureAction can record that body's instructions and exception handlers
 * alongside the replacement instructions. Instances are created only through Create.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal class ReplaceBody : IModificationAction
    {
        private readonly MethodBody _body;
        private readonly ReplacementInstruction[] _replacementInstructions;

        private ReplaceBody(MethodBody body, ReplacementInstruction[] replacementInstructions)
        {
            _body = body;
            _replacementInstructions = replacementInstructions;
        }

        public string Name
        {
            get { return "Replace Body"; }
        }

        public BaseAppliedAction CaptureAction()
        {
            // Reads the stored body's current instructions. If that body is the one Apply
            // rewrites, the capture must come first to record the code that was there before.
            return new AppliedAction(this, _body.Instructions.ToStats().ToArray(), _replacementInstructions.ToStats().ToArray(), _body.ExceptionHandlers.ToStats().ToArray());
        }

        public void Apply(MethodDefinition method)
        {
            // Works on the body of the method passed in, not on the body stored at creation.
            method.Body.GetSmartILProcessor().ReplaceBody(_replacementInstructions);
        }

        public static IModificationAction Create(MethodBody body, ReplacementInstruction[] replacementInstructions)
        {
            return new ReplaceBody(body, replacementInstructions);
        }
    }
}
