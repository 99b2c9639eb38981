// Stand-in for Mono.Linker's MarkStep: marks, from the roots, everything that kept code uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    public class MarkStep : IStep
    {
        protected LinkContext _context;
        private readonly Queue<object> _queue = new Queue<object>();
        private readonly List<(CustomAttribute Attribute, ICustomAttributeProvider Provider)> _pendingAttributes = new List<(CustomAttribute, ICustomAttributeProvider)>();

        protected AnnotationStore Annotations => _context.Annotations;

        public virtual void Process(LinkContext context)
        {
            _context = context;
            foreach (var assembly in context.GetAssemblies())
            {
                var copied = Annotations.GetAction(assembly) == AssemblyAction.Copy;
                foreach (var type in assembly.MainModule.GetTypes())
                {
                    // A copied assembly is written whole, so all it uses is kept.
                    if (copied)
                        ResolveFromAssemblyStep.MarkTypeWithMembers(Annotations, type);
                    var members = new IMemberDefinition[] { type }.Concat(type.Methods).Concat(type.Fields).Concat(type.Properties).Concat(type.Events);
                    foreach (var member in members.Where(Annotations.IsMarked))
                    {
                        OnMarked(member);
                        _queue.Enqueue(member);
                    }
                }
            }

            do
            {
                while (_queue.Count > 0)
                    ProcessItem(_queue.Dequeue());
                foreach (var pending in _pendingAttributes.Where(p => Annotations.IsMarked(ResolveTypeDefinition(p.Attribute.AttributeType))).ToList())
                {
                    _pendingAttributes.Remove(pending);
                    MarkCustomAttribute(pending.Attribute);
                }
                MarkTopLevelCustomAttributes();
                DoAdditionalProcessing();
            }
            while (_queue.Count > 0);
        }

        private void MarkTopLevelCustomAttributes()
        {
            foreach (var assembly in _context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Link && a.MainModule.Types.Any(Annotations.IsMarked)))
            {
                foreach (var provider in new ICustomAttributeProvider[] { assembly, assembly.MainModule })
                {
                    foreach (var ca in provider.CustomAttributes.Where(ca => !Annotations.IsMarked(ca)))
                    {
                        if (ShouldMarkTopLevelCustomAttribute(ca, provider, ca.Constructor.Resolve()))
                            MarkCustomAttribute(ca);
                    }
                }
            }
        }

        private void Enqueue(IMetadataTokenProvider item)
        {
            if (!Annotations.Mark(item))
                return;
            OnMarked(item);
            _queue.Enqueue(item);
        }

        private void ProcessItem(object item)
        {
            var member = (IMemberDefinition)item;
            var type = member as TypeDefinition ?? member.DeclaringType;
            var action = Annotations.GetAction(type.Module.Assembly);
            if (action != AssemblyAction.Link && action != AssemblyAction.Copy)
                return;

            Annotations.Processed(item);
            using (EnterScope(item))
            {
                MarkType(member.DeclaringType);
                MarkCustomAttributes(member);
                if (_context.KeepMembersForDebugger)
                    MarkDebuggerAttributeMembers(member, type);
                switch (item)
                {
                    case TypeDefinition t:
                        ProcessType(t);
                        break;
                    case MethodDefinition m:
                        ProcessMethod(m);
                        break;
                    case FieldDefinition f:
                        MarkType(f.FieldType);
                        if (f.IsStatic && UsesBeforeFieldInitMarking(f.DeclaringType))
                            MarkMethodIfNotNull(f.DeclaringType.Methods.FirstOrDefault(x => x.IsConstructor && x.IsStatic));
                        DoAdditionalFieldProcessing(f);
                        break;
                    case PropertyDefinition p:
                        MarkType(p.PropertyType);
                        break;
                    case EventDefinition e:
                        MarkType(e.EventType);
                        MarkMethodIfNotNull(e.AddMethod);
                        MarkMethodIfNotNull(e.RemoveMethod);
                        break;
                }
            }
        }

        // [DebuggerDisplay] keeps the members its {expressions} name; [DebuggerTypeProxy] keeps the proxy with all its members.
        private void MarkDebuggerAttributeMembers(IMemberDefinition member, TypeDefinition type)
        {
            foreach (var ca in member.CustomAttributes)
            {
                if (ca.AttributeType.FullName == "System.Diagnostics.DebuggerTypeProxyAttribute" && ca.ConstructorArguments[0].Value is TypeReference proxyReference)
                {
                    MarkType(proxyReference);
                    var proxy = ResolveTypeDefinition(proxyReference);
                    if (proxy == null)
                        continue;
                    MarkMethods(proxy);
                    foreach (var field in proxy.Fields)
                        MarkField(field);
                }
                else if (ca.AttributeType.FullName == "System.Diagnostics.DebuggerDisplayAttribute")
                {
                    var texts = ca.ConstructorArguments.Concat(ca.Properties.Where(p => p.Name == "Name" || p.Name == "Type").Select(p => p.Argument)).Select(a => a.Value as string);
                    foreach (Match match in Regex.Matches(string.Join(" ", texts), @"\{\s*(\w+)"))
                    {
                        var name = match.Groups[1].Value;
                        foreach (var method in type.Methods.Where(m => m.Name == name || m.Name == "get_" + name))
                            MarkMethod(method);
                        foreach (var field in type.Fields.Where(f => f.Name == name))
                            MarkField(field);
                    }
                }
            }
        }

        private bool UsesBeforeFieldInitMarking(TypeDefinition type)
        {
            return type.IsBeforeFieldInit && (_context.DisabledOptimizations & CodeOptimizations.BeforeFieldInitMarking) == 0;
        }

        private void ProcessType(TypeDefinition type)
        {
            MarkType(type.BaseType);
            foreach (var implementation in type.Interfaces)
            {
                MarkType(implementation.InterfaceType);
                MarkCustomAttributes(implementation);
            }
            MarkGenericParameters(type);

            var isDelegate = type.BaseType != null && type.BaseType.FullName == "System.MulticastDelegate";
            foreach (var field in type.Fields.Where(f => type.IsEnum || !f.IsStatic && (type.IsValueType || !type.IsAutoLayout)))
                MarkField(field);
            foreach (var method in type.Methods.Where(m => m.IsVirtual || isDelegate || m.IsConstructor && m.IsStatic && !UsesBeforeFieldInitMarking(type)))
                MarkMethod(method);

            DoAdditionalTypeProcessing(type);
        }

        private void ProcessMethod(MethodDefinition method)
        {
            MarkCustomAttributes(method.MethodReturnType);
            MarkType(method.ReturnType);
            foreach (var parameter in method.Parameters)
            {
                MarkCustomAttributes(parameter);
                MarkType(parameter.ParameterType);
            }
            MarkGenericParameters(method);
            foreach (var overridden in method.Overrides)
                MarkMethod(overridden);

            if (method.SemanticsAttributes != MethodSemanticsAttributes.None)
            {
                foreach (var property in method.DeclaringType.Properties.Where(p => p.GetMethod == method || p.SetMethod == method))
                    MarkProperty(property);
                foreach (var evt in method.DeclaringType.Events.Where(e => e.AddMethod == method || e.RemoveMethod == method || e.InvokeMethod == method))
                    Enqueue(evt);
            }

            if (method.HasBody)
                MarkBody(method.Body);

            DoAdditionalMethodProcessing(method);
        }

        private void MarkBody(MethodBody body)
        {
            foreach (var variable in body.Variables)
                MarkType(variable.VariableType);
            foreach (var handler in body.ExceptionHandlers)
                MarkType(handler.CatchType);
            foreach (var instruction in body.Instructions)
            {
                switch (instruction.Operand)
                {
                    case TypeReference type:
                        MarkType(type);
                        break;
                    case MethodReference method:
                        MarkMethod(method);
                        break;
                    case FieldReference field:
                        MarkField(field);
                        break;
                    case CallSite site:
                        MarkType(site.ReturnType);
                        foreach (var parameter in site.Parameters)
                            MarkType(parameter.ParameterType);
                        break;
                }
            }
        }

        private void MarkGenericParameters(IGenericParameterProvider provider)
        {
            foreach (var parameter in provider.GenericParameters)
            {
                MarkCustomAttributes(parameter);
                foreach (var constraint in parameter.Constraints)
                {
                    MarkCustomAttributes(constraint);
                    MarkType(constraint.ConstraintType);
                }
            }
        }

        private void MarkCustomAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;
            foreach (var ca in provider.CustomAttributes)
            {
                if (ShouldMarkCustomAttribute(ca, provider))
                    MarkCustomAttribute(ca);
            }
        }

        public virtual void MarkCustomAttribute(CustomAttribute attribute)
        {
            if (!Annotations.Mark(attribute))
                return;
            MarkMethod(attribute.Constructor);
            foreach (var argument in attribute.ConstructorArguments)
                MarkCustomAttributeArgument(argument);
            var type = ResolveTypeDefinition(attribute.AttributeType);
            foreach (var named in attribute.Properties)
            {
                var property = type?.Properties.FirstOrDefault(p => p.Name == named.Name);
                if (property != null)
                {
                    MarkProperty(property);
                    MarkMethodIfNotNull(property.SetMethod);
                }
                MarkCustomAttributeArgument(named.Argument);
            }
            foreach (var named in attribute.Fields)
            {
                var field = type?.Fields.FirstOrDefault(f => f.Name == named.Name);
                if (field != null)
                    MarkField(field);
                MarkCustomAttributeArgument(named.Argument);
            }
        }

        private void MarkCustomAttributeArgument(CustomAttributeArgument argument)
        {
            MarkType(argument.Type);
            if (argument.Value is TypeReference type)
                MarkType(type);
            else if (argument.Value is CustomAttributeArgument boxed)
                MarkCustomAttributeArgument(boxed);
            else if (argument.Value is CustomAttributeArgument[] array)
            {
                foreach (var element in array)
                    MarkCustomAttributeArgument(element);
            }
        }

        public virtual void MarkType(TypeReference type)
        {
            switch (type)
            {
                case null:
                case GenericParameter _:
                    return;
                case GenericInstanceType instance:
                    MarkType(instance.ElementType);
                    foreach (var argument in instance.GenericArguments)
                        MarkType(argument);
                    return;
                case IModifierType modifier:
                    MarkType(modifier.ModifierType);
                    MarkType(modifier.ElementType);
                    return;
                case FunctionPointerType pointer:
                    MarkType(pointer.ReturnType);
                    foreach (var parameter in pointer.Parameters)
                        MarkType(parameter.ParameterType);
                    return;
                case TypeSpecification specification:
                    MarkType(specification.ElementType);
                    return;
            }

            var definition = ResolveTypeDefinition(type);
            if (definition == null)
                HandleUnresolvedType(type);
            else
                Enqueue(definition);
        }

        public virtual void MarkMethod(MethodReference method)
        {
            if (method == null)
                return;
            if (method is GenericInstanceMethod instance)
            {
                foreach (var argument in instance.GenericArguments)
                    MarkType(argument);
                method = instance.ElementMethod;
            }
            MarkType(method.DeclaringType);
            if (method.DeclaringType.IsArray)
                return;
            var definition = Resolve(method.Resolve);
            if (definition == null)
                HandleUnresolvedMethod(method);
            else
                Enqueue(definition);
        }

        public virtual void MarkField(FieldReference reference)
        {
            MarkType(reference.DeclaringType);
            var definition = Resolve(reference.Resolve);
            if (definition == null)
                throw new InvalidOperationException("Unresolved field " + reference.FullName);
            Enqueue(definition);
        }

        public virtual void MarkMethods(TypeDefinition type)
        {
            foreach (var method in type.Methods)
                MarkMethod(method);
        }

        public virtual void MarkProperty(PropertyDefinition prop)
        {
            Enqueue(prop);
        }

        public virtual void MarkDefaultConstructor(TypeDefinition type)
        {
            MarkMethodIfNotNull(type.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters));
        }

        public virtual void MarkMethodIfNotNull(MethodReference method)
        {
            if (method != null)
                MarkMethod(method);
        }

        /// <summary>
        /// This always throws here; the linker throws for an unresolved type only when its options
        /// do not say to ignore unresolved references.
        /// </summary>
        public virtual void HandleUnresolvedType(TypeReference reference)
        {
            throw new InvalidOperationException(string.Format("Unresolved type {0} (from {1})", reference.FullName, reference.Scope));
        }

        /// <summary>
        /// This always throws here as well, whereas the linker lets its options skip an unresolved
        /// method instead of failing the link.
        /// </summary>
        public virtual void HandleUnresolvedMethod(MethodReference reference)
        {
            throw new InvalidOperationException(string.Format("Unresolved method {0} (from {1})", reference.FullName, reference.DeclaringType.Scope));
        }

        public virtual TypeDefinition ResolveTypeDefinition(TypeReference type)
        {
            return Resolve(type.Resolve);
        }

        private static T Resolve<T>(Func<T> resolve) where T : class
        {
            try
            {
                return resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        protected virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider)
        {
            if (!_context.KeepUsedAttributeTypesOnly || Annotations.IsMarked(ResolveTypeDefinition(ca.AttributeType)))
                return true;
            _pendingAttributes.Add((ca, provider));
            return false;
        }

        protected virtual bool ShouldMarkTopLevelCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor)
        {
            return !_context.KeepUsedAttributeTypesOnly || Annotations.IsMarked(resolvedConstructor?.DeclaringType);
        }

        protected virtual void DoAdditionalTypeProcessing(TypeDefinition type) { }
        protected virtual void DoAdditionalMethodProcessing(MethodDefinition method) { }
        protected virtual void DoAdditionalFieldProcessing(FieldDefinition field) { }
        protected virtual void DoAdditionalProcessing() { }
        protected virtual IDisposable EnterScope(object item) { return null; }
        protected virtual void OnMarked(object item) { }
    }
}
