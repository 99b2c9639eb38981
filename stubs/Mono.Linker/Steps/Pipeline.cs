// Stand-in for Mono.Linker's step pipeline: runs each step in order over one context and times it.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Mono.Linker.Steps
{
    public interface IStep
    {
        void Process(LinkContext context);
    }

    public class Pipeline
    {
        private readonly List<IStep> _steps = new List<IStep>();

        public List<(string Step, double Milliseconds)> Durations { get; } = new List<(string, double)>();

        public void AppendStep(IStep step)
        {
            _steps.Add(step);
        }

        // After the first step whose class, or one of its base classes, has that name.
        public void AddStepAfter(string name, IStep step)
        {
            var index = _steps.FindIndex(s =>
            {
                for (var type = s.GetType(); type != null; type = type.BaseType)
                {
                    if (type.Name == name)
                        return true;
                }
                return false;
            });
            if (index < 0)
                throw new InvalidOperationException("No step named " + name + " in the pipeline");
            _steps.Insert(index + 1, step);
        }

        public void Process(LinkContext context)
        {
            foreach (var step in _steps)
            {
                context.Logger.LogMessage(MessageImportance.Low, "Step: {0}", step.GetType().Name);
                var stopwatch = Stopwatch.StartNew();
                step.Process(context);
                Durations.Add((step.GetType().Name, stopwatch.Elapsed.TotalMilliseconds));
            }
        }
    }
}
