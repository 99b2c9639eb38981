// Stand-in for Mono.Linker's step pipeline: runs each step in order over one context.
using System.Collections.Generic;

namespace Mono.Linker.Steps
{
    public interface IStep
    {
        void Process(LinkContext context);
    }

    public class Pipeline
    {
        private readonly List<IStep> _steps = new List<IStep>();

        public void AppendStep(IStep step)
        {
            _steps.Add(step);
        }

        public void Process(LinkContext context)
        {
            foreach (var step in _steps)
            {
                context.Logger.LogMessage(MessageImportance.Low, "Step: {0}", step.GetType().Name);
                step.Process(context);
            }
        }
    }
}
