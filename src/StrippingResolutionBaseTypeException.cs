/*
 * Reports a type whose base type could not be resolved, with a message naming the full names of
 * both the base type and the type.
 */
using System;
using Mono.Cecil;

namespace AlreTro
{
    public class StrippingResolutionBaseTypeException : Exception
    {
        public StrippingResolutionBaseTypeException(TypeReference baseType, TypeDefinition type, UnityLinkContext context)
            : base(string.Format("Could not resolve the base type {0} of {1}", baseType.FullName, type.FullName))
        {
        }
    }
}
