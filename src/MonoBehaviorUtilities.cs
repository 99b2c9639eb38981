/*
 * Classifies Cecil types by walking their base-type chain and comparing full names with
 * UnityEngine.Object, MonoBehaviour and ScriptableObject. The name of each base reference is
 * checked before it is resolved, so a type whose direct base is listed needs no resolution. A base
 * that cannot be resolved throws StrippingResolutionBaseTypeException. FindMonoBehaviour looks the
 * MonoBehaviour definition up across the context's assemblies.
 */
using Mono.Cecil;
using Mono.Linker;
using System.Collections.Generic;
using System.Linq;

namespace AlreTro
{
    internal static class MonoBehaviorUtilities
    {
        public const string UnityObjectFullName = "UnityEngine.Object";
        public const string MonoBehaviourFullName = "UnityEngine.MonoBehaviour";
        public const string ScriptableObjectFullName = "UnityEngine.ScriptableObject";

        public static bool IsUnityObject(UnityLinkContext context, TypeDefinition type)
        {
            return IsOrDerivesFrom(context, type, UnityObjectFullName);
        }

        public static bool IsMonoBehaviourOrScriptableObject(UnityLinkContext context, TypeDefinition type)
        {
            return IsOrDerivesFrom(context, type, MonoBehaviourFullName) || IsOrDerivesFrom(context, type, ScriptableObjectFullName);
        }

        /// <summary>
        /// Matches the type itself as well, so IsUnityObject returns true for UnityEngine.Object.
        /// </summary>
        static bool IsOrDerivesFrom(UnityLinkContext context, TypeDefinition type, params string[] possibleBaseNames)
        {
            if (possibleBaseNames.Contains(type.FullName))
                return true;

            return DerivesFrom(context, type, possibleBaseNames);
        }

        static bool DerivesFrom(UnityLinkContext context, TypeDefinition type, params string[] possibleBaseNames)
        {
            if (type.BaseType == null)
                return false;

            // For class Foo : MonoBehaviour, IsMonoBehaviourOrScriptableObject returns true here
            // without resolving anything.
            if (possibleBaseNames.Contains(type.BaseType.FullName))
                return true;

            var baseTypeDefinition = type.BaseType.Resolve();
            if (baseTypeDefinition == null)
                throw new StrippingResolutionBaseTypeException(type.BaseType, type, context);

            return IsOrDerivesFrom(context, baseTypeDefinition, possibleBaseNames);
        }

        /// <summary>
        /// Checks only top-level types of each main module and returns the first match in
        /// GetAssemblies order, or null if no assembly defines it.
        /// </summary>
        public static TypeDefinition FindMonoBehaviour(UnityLinkContext context)
        {
            foreach (var assembly in context.GetAssemblies())
            {
                var monoBehaviour = assembly.MainModule.Types.FirstOrDefault(t => t.FullName == MonoBehaviourFullName);
                if (monoBehaviour != null)
                    return monoBehaviour;
            }

            return null;
        }
    }
}
