/*
 * Records which item led to each other item being marked. A stack of scopes names the current
 * source, and Dependencies maps every target to the set of sources that reached it. Calls to
 * PushScoped and disposal of the returned Scope must nest like using blocks, since Dispose pops
 * whatever is on top rather than its own entry.
 */
using System;
using System.Collections.Generic;

namespace AlreTro.Tracing
{
    public class Tracer
    {
        private readonly Stack<object> _scopes = new Stack<object>();

        public Dictionary<object, HashSet<object>> Dependencies { get; } = new Dictionary<object, HashSet<object>>();

        public void AddDependency(object target, bool marked)
        {
            // With no scope open, the source is recorded as the string "Root".
            AddDirectDependency(_scopes.Count > 0 ? _scopes.Peek() : "Root", target);
        }

        public void AddDirectDependency(object source, object target)
        {
            // A target reached from several sources keeps all of them. A repeat of the same source
            // collapses in the set.
            if (!Dependencies.TryGetValue(target, out var sources))
                Dependencies[target] = sources = new HashSet<object>();
            sources.Add(source);
        }

        public IDisposable PushScoped(object scope)
        {
            _scopes.Push(scope);
            return new Scope(_scopes);
        }

        private class Scope : IDisposable
        {
            private readonly Stack<object> _scopes;

            public Scope(Stack<object> scopes)
            {
                _scopes = scopes;
            }

            public void Dispose()
            {
                _scopes.Pop();
            }
        }
    }
}
