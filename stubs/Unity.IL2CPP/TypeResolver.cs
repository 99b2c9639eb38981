// Stand-in for Unity.IL2CPP's TypeResolver: puts the generic arguments of a closed type and method in place of their parameters.
using Mono.Cecil;

namespace Unity.IL2CPP.ILPreProcessor
{
    public class TypeResolver
    {
        private readonly GenericInstanceType _type;
        private readonly GenericInstanceMethod _method;

        private TypeResolver(GenericInstanceType type, GenericInstanceMethod method)
        {
            _type = type;
            _method = method;
        }

        public static TypeResolver For(TypeReference type, MethodReference method)
        {
            return new TypeResolver(type as GenericInstanceType, method as GenericInstanceMethod);
        }

        public TypeReference Resolve(TypeReference type)
        {
            switch (type)
            {
                case GenericParameter parameter:
                    var owner = parameter.Type == GenericParameterType.Type ? (IGenericInstance)_type : _method;
                    return owner == null ? parameter : owner.GenericArguments[parameter.Position];
                case GenericInstanceType instance:
                    var resolved = new GenericInstanceType(instance.ElementType);
                    foreach (var argument in instance.GenericArguments)
                        resolved.GenericArguments.Add(Resolve(argument));
                    return resolved;
                case ArrayType array:
                    return new ArrayType(Resolve(array.ElementType), array.Rank);
                case ByReferenceType byReference:
                    return new ByReferenceType(Resolve(byReference.ElementType));
                case PointerType pointer:
                    return new PointerType(Resolve(pointer.ElementType));
                default:
                    return type;
            }
        }
    }
}
