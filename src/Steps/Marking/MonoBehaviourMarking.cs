/*
 * Keeps the fields and methods of MonoBehaviour or ScriptableObject types once marking reaches
 * them. Each such type is handled once. Its fields, and the fields returned for each field's type,
 * are marked. Then its own methods are marked, except those with no body or an empty one, unless
 * the root strategy is UltraConservative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.Cecil.Tasks;
using Unity.Cecil.Visitor;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;
using UnityEngine;

namespace AlreTro.Steps.Marking
{
    public class MonoBehaviourMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Only qualifying types are added, so a type that fails the check is checked again each
        /// time it is processed.
        /// </summary>
        private readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public MonoBehaviourMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (_processed.Contains(type))
                return;
            if (!MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, type))
                return;
            _processed.Add(type);

            MarkNeededFields(type);
            MarkNeededMethods(type);
        }

        private void MarkNeededFields(TypeDefinition type)
        {
            foreach (var field in FieldsToMarkFor(type))
                MarkField(field);
        }

        private void MarkNeededMethods(TypeDefinition type)
        {
            foreach (var method in MethodsToMarkFor(type))
                MarkMethod(method);
        }

        private IEnumerable<FieldDefinition> FieldsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededFields(type)
                .Where(IsFieldNeeded)
            ;
        }

        private IEnumerable<MethodDefinition> MethodsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededMethods(type)
                .Where(IsMethodNeeded)
            ;
        }

        private bool IsFieldNeeded(FieldDefinition field)
        {
            // Every candidate field passes, so the candidate list alone decides what is kept.
            return true;
        }

        private bool IsMethodNeeded(MethodDefinition method)
        {
            if (Context.UnityRootStrategy == UnityRootResolutionStrategy.UltraConservative)
                return true;

            // Outside UltraConservative, a method with no body or an empty one is left for other
            // rules to decide.
            if (method.NoOrEmptyBody())
                return false;

            return true;
        }

        private IEnumerable<FieldDefinition> AllPossiblyNeededFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                // Each declared field comes first, followed by whatever
                // Utilities.AllFieldsOfPossibleNestedType returns for that field's type.
                yield return field;

                foreach (var nestedField in Utilities.AllFieldsOfPossibleNestedType(Context, field.FieldType))
                    yield return nestedField;
            }
        }

        private IEnumerable<MethodDefinition> AllPossiblyNeededMethods(TypeDefinition type)
        {
            // Only methods declared on this type are considered, not inherited ones.
            return type.Methods;
        }
    }
}
